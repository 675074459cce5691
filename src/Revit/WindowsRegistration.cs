/*
 * Installs and removes the plugin's add-in manifest in the add-in folder of each supported
 * version, per user or machine-wide. Register reads an embedded manifest template once and, for
 * each version, fills in the assembly's informational version and the escaped DLL path, then
 * writes it under a fixed file name. Unregister deletes that file from the per-user folder and,
 * unless limited to the current user, also from the machine-wide folder. GetRevitDirectoryPath
 * supplies the folder for both, and GetTargetFramework maps a version to the framework its DLL
 * targets.
 */
using Eltador.FileSystem;
using Eltador.PluginRegistration.Logging;
using System;
using System.IO;
using System.Reflection;
using System.Security;

namespace Eltador.PluginRegistration.Revit;

public class WindowsRegistration : IPluginRegistration
{
    private static readonly int[] SupportedRevitVersions =
    [
        2023,
        2024,
        2025,
        2026,
        2027,
    ];

    /// <summary>
    /// The same file name is written on register and deleted on unregister, so both sides must
    /// agree on it.
    /// </summary>
    private const string RevitAddinFile = "0_Eltador.addin";

    private readonly IFileSystemProvider _fileSystemProvider;
    private readonly ILogger _logger;

    public WindowsRegistration(IFileSystemProvider fileSystemProvider, ILogger logger)
    {
        _fileSystemProvider = new FileSystemProviderLoggingProxy(fileSystemProvider, logger);
        _logger = logger;
    }

    public void Register(PluginRegistrationParameters parameters)
    {
        _logger.LogInformation($"Registering Revit... {(parameters.ShouldRegisterForAllUsers ? "<AllUsers>" : "<PerUser>")}");
        // If the embedded template cannot be read, nothing is written for any version.
        if (!ResourceManager.TryReadResourceText($"Revit.{RevitAddinFile}", out string? revitAddinContent, _logger))
        {
            return;
        }

        foreach (int version in SupportedRevitVersions)
        {
            string revitDirectoryPath = GetRevitDirectoryPath(parameters.ShouldRegisterForAllUsers, version);

            _logger.LogInformation($"Trying to register version {version} in '{revitDirectoryPath}'...");
            // Stays empty when the attribute is absent, so the placeholder is then replaced with
            // an empty string.
            string eltadorVersion = string.Empty;
            if (Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false) is [AssemblyInformationalVersionAttribute versionAttribute, ..])
            {
                eltadorVersion = versionAttribute.InformationalVersion;
                _logger.LogDebug($"Eltador Version: {eltadorVersion}.");
            }
            else
            {
                _logger.LogWarning("Eltador Version could not be determined.");
            }

            string revitDllName = $"Eltador.Revit.Plugin.{version}.dll";
            // Escaped because the path is spliced into the manifest text, so characters such as &
            // or < become entity references.
            string fullDllPath = SecurityElement.Escape(Path.Combine(parameters.PathResolver.GetRevitPluginFolder(version), revitDllName));
            _logger.LogDebug($"Revit DLL Path: '{fullDllPath}'.");

            string addinContentWithResolvedVariables = revitAddinContent
                .Replace("{EltadorVersion}", eltadorVersion)
                .Replace("{RevitPluginFullPath}", fullDllPath);

            // Creating the folder first lets the write succeed where the folder did not yet exist;
            // an existing manifest is overwritten.
            _fileSystemProvider.CreateDirectory(revitDirectoryPath);
            _fileSystemProvider.WriteAllText(Path.Combine(revitDirectoryPath, RevitAddinFile), addinContentWithResolvedVariables);

            _logger.LogInformation($"Registered version {version} in '{revitDirectoryPath}'.");
        }

        _logger.LogInformation("Registering Revit finished.");
    }

    public void Unregister(PluginUnregistrationParameters parameters)
    {
        _logger.LogInformation($"Unregistering Revit... {(parameters.UnregisterCurrentUserOnly ? "<PerUser>" : "<AllUsers>")}.");

        void UnregisterSpecificDirectory(string revitBaseDirectoryPath, int version)
        {
            _logger.LogInformation($"Trying to unregister version {version} in '{revitBaseDirectoryPath}'...");
            string revitAddinFilePath = Path.Combine(revitBaseDirectoryPath, RevitAddinFile);
            // Deleting only an existing file makes a repeated unregister do nothing.
            if (_fileSystemProvider.Exists(revitAddinFilePath))
            {
                _fileSystemProvider.Delete(revitAddinFilePath);
            }

            _logger.LogInformation($"Unregistered version {version} in '{revitBaseDirectoryPath}'.");
        }

        foreach (int version in SupportedRevitVersions)
        {
            string revitPerUserDirectoryPath = GetRevitDirectoryPath(false, version);
            UnregisterSpecificDirectory(revitPerUserDirectoryPath, version);
            // The per-user folder is always cleaned; the machine-wide one is cleaned only when the
            // request is not limited to the current user.
            if (!parameters.UnregisterCurrentUserOnly)
            {
                string revitMachineWideDirectoryPath = GetRevitDirectoryPath(true, version);
                UnregisterSpecificDirectory(revitMachineWideDirectoryPath, version);
            }
        }

        _logger.LogInformation("Unregistering Revit finished.");
    }

    public static string GetRevitDirectoryPath(bool shouldRegisterForAllUsers, int version)
    {
        // Machine-wide folders move to Program Files from 2027 on, so 2026 resolves under the
        // common application-data folder and 2027 under Program Files; per-user always uses the
        // roaming application-data folder.
        string basePath = Environment.GetFolderPath(shouldRegisterForAllUsers ?
                (version >= 2027 ? Environment.SpecialFolder.ProgramFiles : Environment.SpecialFolder.CommonApplicationData) :
                Environment.SpecialFolder.ApplicationData); // per user
        string[] revitDirectoryParts = [basePath, "Autodesk", "Revit", "Addins", version.ToString()];
        return Path.Combine(revitDirectoryParts);
    }

    /// <summary>
    /// 2024 maps to Net48, 2025 and 2026 map to Net8Windows10, and 2027 and later map to
    /// Net10Windows10; the three arms together cover every int.
    /// </summary>
    public static TargetFramework GetTargetFramework(int version) => version switch
    {
        < 2025 => TargetFramework.Net48,
        2025 or 2026 => TargetFramework.Net8Windows10,
        >= 2027 => TargetFramework.Net10Windows10,
    };
}
