/*
 * Registers the plugin for versions 2015 through 2025 by writing a manifest named 0_Eltador.addin
 * into each version's Addins folder, and unregisters it by deleting that file. The manifest text
 * comes from an embedded resource whose placeholder is replaced with the escaped dll path for that
 * version. The folder lies under common application data for all users and under roaming
 * application data for the current user. GetTargetFramework maps a version number to the framework
 * build it needs.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Security;
using Eltador.FileSystem;
using Eltador.PluginRegistration.Logging;

namespace Eltador.PluginRegistration;

public static partial class Revit
{
    public class WindowsRegistration : IPluginRegistration
    {
        /// <summary>
        /// Every version folder uses this one name, so each holds at most one manifest from this
        /// code.
        /// </summary>
        private const string RevitAddinFile = "0_Eltador.addin";
        /// <summary>
        /// A folder is written for each listed version whether or not that version is installed.
        /// </summary>
        private static readonly int[] SupportedVersions = [2015, 2016, 2017, 2018, 2019, 2020, 2021, 2022, 2023, 2024, 2025];

        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly ILogger _logger;

        public WindowsRegistration(
            IFileSystemProvider fileSystemProvider,
            ILogger logger)
        {
            _fileSystemProvider = new FileSystemProviderLoggingProxy(
                fileSystemProvider,
                logger
            );
            _logger = logger;
        }
        
        public void Register(PluginRegistrationParameters parameters)
        {
            _logger.LogInformation("Registering Revit... " + (parameters.ShouldRegisterForAllUsers ? "<AllUsers>" : "<PerUser>"));

            foreach (var version in SupportedVersions)
            {
                string targetPath = GetRevitDirectoryPath(parameters, version);

                _logger.LogInformation($"Trying to register version {version} in '{targetPath}'...");

                string addinFileName = $"Eltador.Revit.Plugin.{version}.dll";

                // The path is XML-escaped because it is put into the manifest text, e.g. an '&' in
                // a folder name becomes "&amp;".
                string addinFilePath = SecurityElement.Escape(Path.Combine(parameters.PathResolver.GetRevitPluginFolder(version), addinFileName));

                _logger.LogDebug($"Revit DLL Path: '{addinFilePath}'.");

                // Reads the resource "Revit.0_Eltador.addin" and replaces every
                // "{RevitPluginFullPath}" in it.
                string addinFileContents = ResourceManager.ReadResourceText($"Revit.{RevitAddinFile}")
                    .Replace("{RevitPluginFullPath}", addinFilePath);

                // The folder is created first because it may not exist for a version that was
                // never installed.
                _fileSystemProvider.CreateDirectory(targetPath);
                _fileSystemProvider.WriteAllText(Path.Combine(targetPath, RevitAddinFile), addinFileContents);

                _logger.LogInformation($"Registered version {version} in '{targetPath}'.");
            }

            _logger.LogInformation("Registering Revit finished.");
        }

        public void Unregister(PluginRegistrationParameters parameters)
        {
            _logger.LogInformation("Unregistering Revit... " + (parameters.ShouldRegisterForAllUsers ? "<AllUsers>" : "<PerUser>"));

            foreach (var version in SupportedVersions)
            {
                string targetPath = GetRevitDirectoryPath(parameters, version);

                _logger.LogInformation($"Trying to unregister version {version} in '{targetPath}'...");

                var addinFilePath = Path.Combine(targetPath, RevitAddinFile);

                // The existence check makes unregistering a no-op for a version that has no
                // manifest.
                if (_fileSystemProvider.Exists(addinFilePath))
                    _fileSystemProvider.Delete(addinFilePath);
                
                _logger.LogInformation($"Unregistered version {version} in '{targetPath}'.");
            }

            _logger.LogInformation("Unregistering Revit finished.");
        }
        
        public static string GetRevitDirectoryPath(PluginRegistrationParameters parameters, int version)
        {
            // This is the path where Revit searches for '.addin' files on Windows
            string path = Environment.GetFolderPath(parameters.ShouldRegisterForAllUsers
                ? Environment.SpecialFolder.CommonApplicationData
                : Environment.SpecialFolder.ApplicationData);
            // Per user, version 2024 gives "<ApplicationData>\Autodesk\Revit\Addins\2024".
            return Path.Combine(path, "Autodesk", "Revit", "Addins", version.ToString());
        }

        public static TargetFramework GetTargetFramework(int version)
        {
            // Every number below 2025 maps to Net48, including numbers outside SupportedVersions;
            // 2025 and every later number map to Net8Windows7.
            if (version < 2025)
                return TargetFramework.Net48;
            return TargetFramework.Net8Windows7;
        }
    }
}
