/*
 * Installs the plugin into an Archicad Add-Ons folder for a process that is not elevated: the same
 * steps as the C# strategy are queued as cmd commands and run elevated through
 * WindowsCommandRunner, which asks the user for consent once per call.
 */
using System.Runtime.Versioning;

namespace Eltador.PluginRegistration;

[SupportedOSPlatform(PlatformNames.Win)]
public class ArchicadGlobalInstallCliStrategy : IArchicadGlobalInstallStrategy
{
	private readonly ILogger _logger;

	public ArchicadGlobalInstallCliStrategy(ILogger logger)
	{
		_logger = logger;
	}

	public bool InstallToAddonFolder(string eltadorAddonFolderPath, string eltadorNativeFilesDirectoryPath, string managedPluginPath, string[] eltadorNativeFiles)
	{
		var commands = new Queue<string>();
		commands.Enqueue($"if not exist \"{eltadorAddonFolderPath}\" mkdir \"{eltadorAddonFolderPath}\"");
		foreach (string nativeFile in eltadorNativeFiles)
		{
			commands.Enqueue($"copy /Y \"{Path.Combine(eltadorNativeFilesDirectoryPath, nativeFile)}\" \"{eltadorAddonFolderPath}\"");
		}

		commands.Enqueue($"xcopy \"{managedPluginPath}\" \"{eltadorAddonFolderPath}\" /E /I /Y");

		try
		{
			new WindowsCommandRunner(commands, logger: _logger).Run();
			return true;
		}
		catch (Exception exception)
		{
			_logger.LogException(exception, $"Failed to install Eltador into '{eltadorAddonFolderPath}'.");
			return false;
		}
	}

	public void RemoveEltadorFromAddonFolder(string eltadorAddonFolderPath, string[] eltadorNativeFiles)
	{
		var commands = new Queue<string>();
		foreach (string nativeFile in eltadorNativeFiles)
		{
			commands.Enqueue($"del /F /Q \"{Path.Combine(eltadorAddonFolderPath, nativeFile)}\"");
		}

		commands.Enqueue($"rmdir /S /Q \"{eltadorAddonFolderPath}\"");
		new WindowsCommandRunner(commands, logger: _logger).Run();
	}
}
