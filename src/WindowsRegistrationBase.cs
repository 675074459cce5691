/*
 * Registers and unregisters the plugin for Windows Archicad installations in two ways. One is
 * entries in the per-user Add-On Manager\Include registry keys. The other is a Eltador folder
 * placed in each installation's Add-Ons folder by an install strategy chosen from the elevation
 * check. Register always clears earlier entries through Unregister before adding new ones, then
 * picks the folder route when elevated or for future users and the registry route otherwise.
 * Detection is created lazily and shared by both folder passes, and successfully registered
 * versions accumulate for the closing log.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;
using Eltador.Registry;
using Eltador.PluginRegistration.Logging;

namespace Eltador.PluginRegistration;

public static partial class Archicad
{
	[SupportedOSPlatform(PlatformNames.Win)]
	public class WindowsRegistrationBase<TElevationCheck> : IPluginRegistration
		where TElevationCheck : IApplicationPrivilegeElevationCheck, new()
	{
		public readonly record struct ArchicadPluginRegistrationArgs
		{
			public const string EltadorArchicadBaseName = "Eltador.Archicad.Plugin.Host";

			public int MajorVersion { get; }

			public string NativePluginPath { get; }

			public string ManagedPluginPath { get; }

			/// <summary>
			/// Both folders are resolved for the given major version. GetNativeFiles names the
			/// single host file, for example Eltador.Archicad.Plugin.Host28.apx for 28.
			/// </summary>
			public ArchicadPluginRegistrationArgs(IPathResolver pathResolver, int majorVersion)
			{
				MajorVersion = majorVersion;
				NativePluginPath = pathResolver.GetArchicadNativeFolder(majorVersion)!;
				ManagedPluginPath = pathResolver.GetArchicadPluginFolder(majorVersion)!;
			}

			public string[] GetNativeFiles() =>
				[$"{EltadorArchicadBaseName}{MajorVersion}.apx"];
		}

		private const string ArchicadBaseKeyName = @"Software\GRAPHISOFT\ARCHICAD";

		public static int[] SupportedVersions { get; } = [27, 28, 29];

		public bool RunningAsAdmin { get; } = PrivilegeElevationCheck.IsAdmin;
		private static readonly IApplicationPrivilegeElevationCheck PrivilegeElevationCheck = new TElevationCheck();

		private WindowsDetection _detection;
		private readonly IRegistryProvider _registryProvider;
		private readonly ILogger _logger;
		private readonly IArchicadGlobalInstallStrategy _globalInstallStrategy;

		private readonly List<ArchicadVersionParser.ArchicadVersion> _successfulRegistrations = new();

		public WindowsRegistrationBase(IRegistryProvider registryProvider, WindowsDetection detection, ILogger logger) : this(registryProvider, logger)
		{
			// Runs after the chained constructor, so a supplied detection fills the field that the
			// folder passes would otherwise create on first use.
			_detection = detection;
		}

		public WindowsRegistrationBase(IRegistryProvider registryProvider, ILogger logger)
		{
			_registryProvider = registryProvider;
			_logger = logger;
			// RunningAsAdmin is already set here because property initializers run before the
			// constructor body. A non-elevated process gets the CLI strategy and an elevated one
			// the C# strategy.
			_globalInstallStrategy = !RunningAsAdmin ? new ArchicadGlobalInstallCliStrategy(_logger) :
				new ArchicadGlobalInstallCSharpStrategy(_logger);
		}

		public void ResetRegistrationState() => _successfulRegistrations.Clear();

		public void Register(PluginRegistrationParameters parameters)
		{
			_logger.LogInformation("Registering Archicad... " +
				(parameters.ShouldRegisterForAllUsers ? "<AllUsers>" : "<PerUser>"));

			/*
			 * Previously, we relied on a previous registration being detected and updated; however, it seems
			 * that the Archicad installers don't bother to check whether it's already in the list, so we
			 * start getting duplicates; in order to avoid that, we unregister any plugins we may have registered previously.
			 */
			Unregister(new(parameters.PathResolver, false));

			if (parameters.ShouldRegisterForAllUsers)
			{
				AllUsersRegister(parameters.PathResolver, parameters.RegisterForFutureUsers);
			}
			else
			{
				RegisterArchicadPluginsForUser(_registryProvider.GetCurrentUser(), parameters.PathResolver);
			}
			// Register never clears this list, so repeated calls on one instance also report
			// earlier versions until ResetRegistrationState runs.
			_logger.LogInformation("Registering Archicad finished." +
				$"\n\nRegistered Eltador for Archicad versions {string.Join(", ", _successfulRegistrations.Select(v => v.FullVersion))}\n");
		}

		private void AllUsersRegister(IPathResolver pathResolver, bool registerForFutureUsers)
		{
			// The installation's Add-Ons folder serves every user of that installation, so it is
			// used when elevated or when users created later must also get the plugin. Otherwise
			// each existing user's registry hive is edited.
			if (RunningAsAdmin || registerForFutureUsers)
			{
				RegisterAsAddOn(pathResolver);
			}
			else
			{
				RegisterPerUser(pathResolver);
			}
		}

		private void RegisterAsAddOn(IPathResolver pathResolver)
		{
			if (_detection == null)
			{
				_detection = new WindowsDetection(_registryProvider, _logger);
			}
			var installations = _detection.GetOrInitArchicadInstallations();
			if (installations == null)
			{
				_logger.LogDebug("No Archicad installations found.");
				return;
			}
			foreach (var installation in installations)
			{
				// Detection maps a missing major to 0, which is never supported, so detected
				// installations always carry a major and this throw is not reached for them.
				var args = new ArchicadPluginRegistrationArgs(pathResolver, installation.Version.Major ?? throw new InvalidOperationException("Archicad major version is null"));
				if (RegisterEltadorAsArchicadAddon(installation.AddOnPath.Path, args))
				{
					_logger.LogInformation($"Registered Eltador Archicad {installation.Version.FullVersion} as an All-User Addon");
					_successfulRegistrations.Add(installation.Version);
				}
			}
		}

		private void RegisterPerUser(IPathResolver pathResolver)
		{
			var users = _registryProvider.GetUsers();
			bool anySuccess = false;

			// A user counts as a success once its key opens and the version walk finishes, even if
			// no Archicad key was present. Only open or write errors mark a failure.
			foreach (string userName in users.GetSubKeyNames())
				if (RegisterRegistryKeyForUser(pathResolver, users, userName))
					anySuccess = true;

			// We only want to throw an exception if we've failed to register for every user. It's fine if
			// some fail; that would mean they just don't have Archicad installed.
			if (!anySuccess)
				throw new FailedAllUserRegistrationException(
					"Failed Archicad registration for any user.");
		}

		private bool RegisterRegistryKeyForUser(IPathResolver pathResolver, IRegistryKey usersRoot, string userName)
		{
			try
			{
				if (!usersRoot.TryOpenSubKey(userName, out var userKey))
					return false;
				using (userKey!)
				{
					RegisterArchicadPluginsForUser(userKey, pathResolver);
				}
			}
			catch (Exception e)
			{
				var failure = new FailedUserRegistrationException(
					$"Failed Archicad registration for {userName}", e, userName);

				_logger.LogException(failure);

				try
				{
					// Only a failure for the account running the process is rethrown, found by
					// comparing the subkey name with the current identity's security identifier
					// string. That rethrow is not a SecurityException, so it leaves the inner
					// catch and propagates. Only a failure to read the identity is logged here.
					string? userOrGroupName = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value;
					if (userName.Equals(userOrGroupName, StringComparison.InvariantCultureIgnoreCase))
						throw failure;
				}
				catch (System.Security.SecurityException ex)
				{
					_logger.LogException(ex);
				}

				return false;
			}

			return true;
		}

		private void RegisterArchicadPluginsForUser(IRegistryKey userKey, IPathResolver pathResolver)
		{
			foreach (int version in SupportedVersions)
			{
				_logger.LogInformation($"Trying to register version {version} in '{userKey.GetPath()}'...");

				if (!userKey.TryOpenSubKey(GetArchicadBaseName(version), out var archicadBaseKey))
					continue;

				using (archicadBaseKey)
				{
					foreach (string keyName in archicadBaseKey!.GetSubKeyNames())
					{
						// For versions 27 to 29 the base key is Software\GRAPHISOFT\ARCHICAD and
						// the prefix for 28 is "Archicad 28.", so "Archicad 28.0.0 INT" matches
						// and "Archicad 28 INT" does not. Versions up to 22 use the ARCHICAD-64
						// base and prefix, and versions 23 to 25 use "ARCHICAD {version}.".
						string prefix = GetArchicadPrefix(version);
						if (!keyName.StartsWith(prefix))
						{
							_logger.LogDebug($"{keyName} sub key skipped, it does not start with {prefix} in '{archicadBaseKey.GetPath()}'.");
							continue;
						}
						

						// Opened writable because RegisterArchicadPlugin creates subkeys and sets
						// values under it. A key that cannot be opened is skipped.
						if (!archicadBaseKey.TryOpenSubKey(keyName,
							RegistryKeyPermissionCheck.ReadWriteSubTree,
							out var archicadKey))
							continue;

						using (archicadKey)
						{
							if (RegisterArchicadPlugin(version, archicadKey!, pathResolver))
							{
								var name = Path.GetFileName(archicadKey!.GetPath());
								// The key's last path segment is parsed only for reporting. A name
								// that does not parse is still recorded, as the bare major version
								// marked unrecognized.
								if (new ArchicadVersionParser(_logger).TryParse(name, out var archicadVersion))
								{
									_logger.LogInformation($"Registered Eltador for Archicad {archicadVersion.FullVersion} in registry.");
									_successfulRegistrations.Add(archicadVersion);
								}
								else
								{
									_logger.LogInformation($"Registered Eltador for Archicad {name} in registry.");
									_successfulRegistrations.Add(new(string.Empty, [version], string.Empty, version + " (unrecognized)"));
								}
							}
						}
					}
				}

				_logger.LogInformation($"Registered version {version} in '{userKey.GetPath()}'.");
			}
		}

		private static bool RegisterArchicadPlugin(int version, IRegistryKey archicadKey, IPathResolver pathResolver)
		{
			string hostFileName = $"{ArchicadPluginRegistrationArgs.EltadorArchicadBaseName}{version}.apx";
			string hostFilePath = Path.Combine(
				pathResolver.GetArchicadNativeFolder(version)!, hostFileName);

			// Missing Add-On Manager and Include keys are created. Failing to create either one
			// reports this Archicad key as not registered.
			if (!archicadKey.TryCreateSubKey(ArchicadConstants.AddonManagerKeyName, out var addOnManagerKey))
				return false;

			using (addOnManagerKey)
			{
				if (!addOnManagerKey!.TryCreateSubKey(ArchicadConstants.IncludeKeyName, out var includeKey))
					return false;

				using (includeKey)
				{
					// Both values are written only when absent, so settings already chosen for
					// this Archicad key are kept.
					if (addOnManagerKey.GetValue(ArchicadConstants.DefaultLocationKeyName) == null)
						addOnManagerKey.SetValue(ArchicadConstants.DefaultLocationKeyName, ArchicadConstants.DefaultLocationDefaultValue, RegistryValueKind.String);
					if (addOnManagerKey.GetValue(ArchicadConstants.UseDefaultLocationName) == null)
						addOnManagerKey.SetValue(ArchicadConstants.UseDefaultLocationName, 1, RegistryValueKind.DWord);


					var existingIds = ArchicadAddon.GetIds(includeKey!.GetValueNames());
					// Picks the smallest positive id not in use, so ids 1 and 3 give 2. A free id
					// always exists because there is one more candidate than there are ids.
					int addonId = Enumerable.Range(1, existingIds.Count + 1).First(x => !existingIds.Contains(x));

					var value = "lan.flat:///" + hostFilePath.Replace(Path.DirectorySeparatorChar, '/');
					includeKey.SetValue($"#{addonId}.", value, RegistryValueKind.String);

					existingIds.Add(addonId);
					int includeCount = existingIds.Max();

					// Include Number is stored as a string holding the highest id, for example "3"
					// after ids 1, 2 and 3.
					includeKey.SetValue(ArchicadConstants.NumberOfAddonsValueName, includeCount.ToString(), RegistryValueKind.String);
				}
			}

			return true;
		}

		public bool RegisterEltadorAsArchicadAddon(string? addOnFolderPath, ArchicadPluginRegistrationArgs args)
		{
			// Any missing folder returns false before the strategy runs, so nothing is installed
			// unless the add-on folder and both plugin folders exist.
			if (string.IsNullOrEmpty(addOnFolderPath) || !Path.Exists(addOnFolderPath))
			{
				_logger.LogWarning($"Add-On folder path '{addOnFolderPath}' is empty or not accessible.");
				return false;
			}
			if (!Path.Exists(args.NativePluginPath))
			{
				_logger.LogWarning($"Managed plugin path {args.NativePluginPath} is not accessible.");
				return false;
			}
			if (!Path.Exists(args.ManagedPluginPath))
			{
				_logger.LogWarning($"Native plugin path {args.ManagedPluginPath} is not accessible.");
				return false;
			}

			var outputPath = Path.Combine(addOnFolderPath, "Eltador");
			// The strategy receives the Add-Ons\Eltador target, both source folders and the host
			// file names. Its result decides whether this version counts as registered.
			return _globalInstallStrategy.InstallToAddonFolder(outputPath, args.NativePluginPath, args.ManagedPluginPath, args.GetNativeFiles());
		}

		public void Unregister(PluginUnregistrationParameters parameters)
		{
			_logger.LogInformation("Unregistering Archicad... " +
				(parameters.UnregisterCurrentUserOnly ? "<PerUser>" : "<AllUsers>") + ".");

			_logger.LogInformation("Unregistering Archicad from the registry in current user directory.");
			var current = _registryProvider.GetCurrentUser();
			// The current user's registry entries are removed whatever scope was requested.
			UnregisterArchicadPluginsForUser(current);

			if (RunningAsAdmin)
			{
				// Folder installs are removed only when elevated. For each detected installation,
				// the Add-Ons\Eltador folder is handed to the strategy.
				UnregisterAllVersionsFromPluginFolder(parameters);
			}

			_logger.LogInformation("Unregistering Archicad for current user finished.");

			// In current-user mode no other user's hive is touched.
			if (parameters.UnregisterCurrentUserOnly)
				return;

			_logger.LogInformation("Unregistering Archicad for all users.");
			AllUsersUnregister();

			_logger.LogInformation("Unregistering Archicad for all users finished.");
		}

		private void UnregisterAllVersionsFromPluginFolder(PluginUnregistrationParameters parameters)
		{

			if (_detection == null)
			{
				_detection = new WindowsDetection(_registryProvider, _logger);
			}
			var installations = _detection.GetOrInitArchicadInstallations();
			if (installations == null)
			{
				return;
			}
			foreach (var installation in installations)
			{
				// Detection already dropped entries without a supported major, so this throw is
				// not reached for detected installations.
				var args = new ArchicadPluginRegistrationArgs(parameters.PathResolver, installation.Version.Major ?? throw new InvalidOperationException("Archicad major version is null"));
				_logger.LogInformation($"Unregistering Enscpe from Archicad {installation.Version.Major} Plugin folder.");
				UnregisterFromPluginFolder(installation.AddOnPath.Path, args, _logger);
			}
		}

		private void UnregisterFromPluginFolder(string? addOnFolderPath, ArchicadPluginRegistrationArgs args, ILogger logger)
		{
			// The same folder checks as in registration run first, so an unreachable plugin folder
			// also skips the removal.
			if (string.IsNullOrEmpty(addOnFolderPath) || !Path.Exists(addOnFolderPath))
			{
				logger.LogWarning($"Add-On folder path '{addOnFolderPath}' is empty or not accessible.");
				return;
			}
			if (!Path.Exists(args.NativePluginPath))
			{
				logger.LogWarning($"Managed plugin path {args.NativePluginPath} is not accessible.");
				return;
			}
			if (!Path.Exists(args.ManagedPluginPath))
			{
				logger.LogWarning($"Native plugin path {args.ManagedPluginPath} is not accessible.");
				return;
			}

			var eltadorAddonFolderPath = Path.Combine(addOnFolderPath, "Eltador");
			if (!Path.Exists(eltadorAddonFolderPath))
				return;
			_globalInstallStrategy.RemoveEltadorFromAddonFolder(eltadorAddonFolderPath, args.GetNativeFiles());

		}


		private void AllUsersUnregister()
		{
			var users = _registryProvider.GetUsers();
			bool anySuccess = false;

			// One successful user is enough, and an exception is thrown only when every user key
			// failed.
			foreach (string userName in users.GetSubKeyNames())
				if (UnregisterRegistryKeyForUser(users, userName))
					anySuccess = true;

			// We only want to throw an exception if we've failed to register for every user. It's fine if
			// some fail; that would mean they just don't have Archicad installed.
			if (!anySuccess)
				throw new FailedAllUserRegistrationException(
					"Failed Archicad unregistration for any user.");
		}

		private bool UnregisterRegistryKeyForUser(IRegistryKey usersRoot, string userName)
		{
			try
			{
				if (!usersRoot.TryOpenSubKey(userName, out var userKey))
					return false;
				using (userKey!)
				{
					UnregisterArchicadPluginsForUser(userKey);
				}
			}
			catch (Exception e)
			{
				var failure = new FailedUserRegistrationException(
					$"Failed Archicad unregistration for {userName}", e, userName);

				_logger.LogException(failure);

				try
				{
					// Only a failure for the account whose security identifier matches the subkey
					// name is rethrown. Failures for other users are logged and counted as failed.
					string? userOrGroupName = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value;
					if (userName.Equals(userOrGroupName, StringComparison.InvariantCultureIgnoreCase))
						throw failure;
				}
				catch (System.Security.SecurityException ex)
				{
					_logger.LogException(ex);
				}

				return false;
			}

			return true;
		}

		private void UnregisterArchicadPluginsForUser(IRegistryKey userKey)
		{
			foreach (int version in SupportedVersions)
			{
				_logger.LogDebug($"Trying to unregister version {version} in '{userKey.GetPath()}'...");

				if (!userKey.TryOpenSubKey(GetArchicadBaseName(version), out var archicadBaseKey))
					continue;

				using (archicadBaseKey)
				{
					foreach (string keyName in archicadBaseKey!.GetSubKeyNames())
					{
						string prefix = GetArchicadPrefix(version);
						if (!keyName.StartsWith(prefix))
						{
							continue;
						}

						// Opens the Include key in one step. Unlike registration nothing is
						// created, so Archicad keys without it are skipped.
						string includePath = $"{keyName}\\{ArchicadConstants.AddonManagerKeyName}\\{ArchicadConstants.IncludeKeyName}";
						if (!archicadBaseKey.TryOpenSubKey(includePath,
							RegistryKeyPermissionCheck.ReadWriteSubTree,
							out var includeKey))
							continue;

						using (includeKey)
						{
							UnregisterArchicadPlugin(includeKey!);
						}
					}
				}

				_logger.LogInformation($"Unregistered version {version} in '{userKey.GetPath()}'.");
			}
		}

		private void UnregisterArchicadPlugin(IRegistryKey includeKey)
		{
			// Holds the highest id among values that stay. Value names without an id are left in
			// place and do not count.
			int maxAddonId = 0;

			foreach (string valueName in includeKey.GetValueNames())
			{
				var addonId = ArchicadAddon.GetId(valueName);
				if (addonId == null)
				{
					_logger.LogWarning($"No addonId found for {valueName} in '{includeKey.GetPath()}'.");
					continue;
				}

				var value = (string?)includeKey.GetValue(valueName);

				// Matching ignores case, so every entry whose path contains the plugin marker is
				// removed, whatever its prefix or version.
				if (value != null && value.Contains("eltador.archicad.plugin", StringComparison.InvariantCultureIgnoreCase))
					includeKey.DeleteValue(valueName);
				else
				{
					maxAddonId = Math.Max(maxAddonId, addonId.Value);
					if (value != null)
						_logger.LogWarning($"{valueName} value does not contain eltador.archicad.plugin string in '{includeKey.GetPath()}'.");
				}
			}
			// Example: with #1 another add-on, #2 ours and #4 another, #2 is deleted and Include
			// Number becomes "4". When only our entries were present, it becomes "0".
			includeKey.SetValue(ArchicadConstants.NumberOfAddonsValueName, maxAddonId.ToString(), RegistryValueKind.String);
		}


		private static string GetArchicadBaseName(int version) => version <= 22 ? @"Software\GRAPHISOFT\ARCHICAD-64" : ArchicadBaseKeyName;

		private static string GetArchicadPrefix(int version) => version switch
		{
			<= 22 => $"ARCHICAD-64 {version}.",
			<= 25 => $"ARCHICAD {version}.",
			_ => $"Archicad {version}."
		};
	}
}
