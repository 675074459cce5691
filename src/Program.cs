/*
 * Parses the command line into a RegistrationArgs and hands it to a PluginRegistrar, which owns
 * the logger and file system provider for the whole run. The registrar builds the host plugin list
 * for the current OS, unregisters each plugin and, unless unregister-only was requested, registers
 * it again. It collects exceptions per plugin, so one failing host does not stop the others. Main
 * returns 0 only when nothing threw, and 1 on a parse failure or any exception. Disposing the
 * registrar at the end of Main gives a remote logger up to one second for the reading process to
 * take the buffered lines.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Eltador.Core;
using Eltador.FileSystem;
using Eltador.Registry;
using Rhino = Eltador.PluginRegistration.Rhino;

namespace Eltador.PluginRegistration;

public static class Program
{
	#region Public Methods
	public static int Main(string[] args)
	{
		// No parsed options exist here, so the error always goes to a new console logger even when
		// --remote-logger was passed, and the raw arguments are echoed to show what failed.
		if (!RegistrationArgs.TryParse(args, out var config))
		{
			new ConsoleLogger().LogError($"Parsing of registration arguments ({string.Join(' ', args)}) failed.");
			return 1;
		}

		// The using declaration makes Dispose run after the registrations and before Main returns,
		// which is when the remote pipe is given time to drain.
		using var registrar = new PluginRegistrar(config);
		return registrar.DoPluginRegistrations() ? 0 : 1;
	}
	#endregion

	private class PluginRegistrar : Disposable
	{
		#region Private Fields
		private readonly RegistrationArgs _registrationArgs;
		private readonly ILogger _logger;
		private readonly IFileSystemProvider _fileSystem;
		#endregion

		#region Public Constructors
		public PluginRegistrar(RegistrationArgs registrationArgs)
		{
			this._registrationArgs = registrationArgs;
			// When a remote logger name is present, we create a logger that forwards the logs to the remote endpoint
			// rather than to the console.
			this._logger = registrationArgs.RemoteLoggerName is null
				? new ConsoleLogger()
				: new RemoteLoggerWriter(registrationArgs.RemoteLoggerName);
			this._fileSystem = new NativeFileSystemProvider(this._logger);
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Sketchup.Registration is the only entry added on both platforms. On any other OS the
		/// list stays empty, and DoPluginRegistrations then logs success and returns true.
		/// </summary>
		private List<IPluginRegistration> GetPlugins()
		{
			var plugins = new List<IPluginRegistration>();

			if (OperatingSystem.IsWindows())
			{
				// One registry provider instance is shared by the Archicad, Rhino and Vectorworks
				// registrations.
				var registry = new NativeRegistryProvider();
				plugins.Add(new Archicad.WindowsRegistration(registry, this._logger));
				plugins.Add(new Revit.WindowsRegistration(this._fileSystem, this._logger));
				plugins.Add(new Rhino.WindowsRegistration(registry, this._logger));
				plugins.Add(new Sketchup.Registration(this._fileSystem, this._logger));
				plugins.Add(new Vectorworks.WindowsRegistration(this._fileSystem, registry, this._logger));
			}

			if (OperatingSystem.IsMacOS())
			{
				plugins.Add(new Archicad.MacRegistration(this._fileSystem, this._logger));
				plugins.Add(new Rhino.MacRegistration(this._fileSystem, this._logger));
				plugins.Add(new Sketchup.Registration(this._fileSystem, this._logger));
				plugins.Add(new Vectorworks.MacRegistration(this._fileSystem, this._logger, new Vectorworks.MacDetection(this._logger)));
			}

			return plugins;
		}
		#endregion

		#region Public Methods
		/// <summary>
		///     Does the plugin registrations.
		/// </summary>
		public bool DoPluginRegistrations()
		{
			// Both parameter objects are built once and reused for every plugin in the loop below.
			var registrationParameters = new PluginRegistrationParameters(this._registrationArgs.Resolver, this._registrationArgs.AllUsers, false);
			var unregistrationParameters = new PluginUnregistrationParameters(this._registrationArgs.Resolver, false);
			this._logger.LogInformation(
				$"{this._registrationArgs} plugins {(this._registrationArgs.AllUsers ? "all-user" : "per-user")} at {this._registrationArgs.BaseDirectory}");

			var exceptions = new List<Exception>();
			foreach (var plugin in this.GetPlugins())
			{
				try
				{
					// Unregister runs on every pass, including when Register follows, so each
					// registration starts from an unregistered state.
					plugin.Unregister(unregistrationParameters);
					if (!this._registrationArgs.UnregisterOnly)
					{
						plugin.Register(registrationParameters);
					}
				}
				catch (Exception exception)
				{
					this._logger.LogException(exception);
					// Each exception is logged once here as it happens and again in the summary
					// written by LogResult.
					exceptions.Add(exception);
				}
			}

			this.LogResult(exceptions);
			return exceptions.Count ==0;
		}
		#endregion

		#region Logger
		private void LogResult(List<Exception> exceptions)
		{
			if (exceptions.Count == 0)
			{
				// The verb gets "ed" appended, giving "unregistered" or "registered".
				var action = this._registrationArgs.UnregisterOnly ? "unregister" : "register";
				this._logger.LogInformation($"All plugins have been {action}ed successfully.");
				return;
			}

			this._logger.LogError("Registration failed with one or more errors:");
			foreach (var exception in exceptions)
			{
				this._logger.LogException(exception);
			}
		}
		#endregion

		#region Destructors
		protected override void Dispose(bool disposing)
		{
			// Wait for remote logger commands before exiting
			if (this._logger is RemoteLoggerWriter remoteLogger)
				remoteLogger.WaitUntilAllRead(TimeSpan.FromMilliseconds(1000));
		}
		#endregion
	}
}
