/*
 * Windows-only operations for putting the plugin's native and managed files into an Archicad
 * add-on folder and removing them. Installation returns a success flag.
 */
using System.Runtime.Versioning;

namespace Eltador.PluginRegistration;

[SupportedOSPlatform("windows")]
public interface IArchicadGlobalInstallStrategy
{
    void RemoveEltadorFromAddonFolder(string eltadorAddonFolderPath, string[] eltadorNativeFiles);
    bool InstallToAddonFolder(string eltadorAddonFolderPath, string eltadorNativeFilesDirectoryPath, string managedPluginPath, string[] eltadorNativeFiles);
}
