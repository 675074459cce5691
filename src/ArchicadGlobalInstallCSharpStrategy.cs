/*
 * Installs the plugin into an Archicad Add-Ons folder with System.IO, for a process that is
 * already elevated: the Eltador folder gets the named native files and every file of the managed
 * plugin folder, subfolders included.
 */
using System.Runtime.Versioning;

namespace Eltador.PluginRegistration;

[SupportedOSPlatform(PlatformNames.Win)]
public class ArchicadGlobalInstallCSharpStrategy : IArchicadGlobalInstallStrategy
{
	private readonly ILogger _logger;

	public ArchicadGlobalInstallCSharpStrategy(ILogger logger)
	{
		_logger = logger;
	}

	public bool InstallToAddonFolder(string eltadorAddonFolderPath, string eltadorNativeFilesDirectoryPath, string managedPluginPath, string[] eltadorNativeFiles)
	{
		try
		{
			Directory.CreateDirectory(eltadorAddonFolderPath);
			foreach (string nativeFile in eltadorNativeFiles)
			{
				File.Copy(Path.Combine(eltadorNativeFilesDirectoryPath, nativeFile), Path.Combine(eltadorAddonFolderPath, nativeFile), true);
			}

			foreach (string managedFile in Directory.GetFiles(managedPluginPath, "*", SearchOption.AllDirectories))
			{
				string targetFile = Path.Combine(eltadorAddonFolderPath, Path.GetRelativePath(managedPluginPath, managedFile));
				Directory.CreateDirectory(Path.GetDirectoryName(targetFile)!);
				File.Copy(managedFile, targetFile, true);
			}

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
		foreach (string nativeFile in eltadorNativeFiles)
		{
			File.Delete(Path.Combine(eltadorAddonFolderPath, nativeFile));
		}

		Directory.Delete(eltadorAddonFolderPath, true);
	}
}
