/*
 * Installs and removes the plugin's loader files in SketchUp's per-version Plugins folders.
 * Register reads a loader template from embedded resources and fills in the path of the native
 * plugin host. It then writes the template, the copied resource files and an empty marker into the
 * folder for each listed version. Unregister deletes the bootstrapper file and the plugin folder
 * from the same locations. Both get their folders from GetSketchupDirectoryPath and the shared
 * version list, so installed files and removed files line up. Every file operation goes through a
 * logging proxy around the injected provider.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Eltador.FileSystem;
using Eltador.PluginRegistration.Logging;

namespace Eltador.PluginRegistration;

public static partial class Sketchup
{
    public class Registration : IPluginRegistration
    {
        /// <summary>
        /// Pairs of an embedded resource name, without its "SketchUp." prefix, and a target path
        /// relative to the Plugins folder. The first target lands in the Plugins root. The second
        /// lands inside the plugin subfolder, which must already exist.
        /// </summary>
        private static readonly List<(string Source, string Target)> SketchupCopiedFiles = new()
        {
            ("eltador.rb", "eltador.rb"),
            ("eltador.susig", Path.Combine("eltador", "eltador.susig")),
        };

        private static readonly string SketchupTemplateFile = "loader.rb";

        /// <summary>
        /// Zero-byte file written into the plugin subfolder on every registration.
        /// </summary>
        private static readonly string EmptyFile = "empty.txt";
        private const string FolderName = "eltador";
        /// <summary>
        /// Matches the first copied target, so Unregister removes the file that Register writes in
        /// the Plugins root.
        /// </summary>
        private const string BootstrapperFile = "eltador.rb";
        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly ILogger _logger;

        public Registration(IFileSystemProvider fileSystemProvider, ILogger logger)
        {
            // Wrapping the provider means every create, write and delete below is logged.
            _fileSystemProvider = new FileSystemProviderLoggingProxy(fileSystemProvider, logger);
            _logger = logger;
        }



        /// <summary>
        /// Both Register and Unregister iterate this fixed list, so a version added here is
        /// installed to and cleaned from its folder.
        /// </summary>
        private static IEnumerable<string> GetSupportedSketchupVersions()
        {
            yield return "2024";
            yield return "2025";
            yield return "2026";
        }

        public void Register(PluginRegistrationParameters parameters)
        {
            _logger.LogInformation("Registering SketchUp... " + (parameters.ShouldRegisterForAllUsers ? "<AllUsers>" : "<PerUser>"));

            var pluginPath = FindNativePluginHost(parameters.PathResolver);
            _logger.LogDebug($"Plugin Path: '{pluginPath}'.");

            // A missing template returns before any folder is touched, so no version is left
            // half-written.
            if (!ResourceManager.TryReadResourceText($"SketchUp.{SketchupTemplateFile}", out var template, _logger))
            {
                return;
            }

            // The escaped path is built once and reused for every version.
            var content = template.Replace("{SketchupPluginHostFile}", PathToRubyStringLiteral(pluginPath));
            foreach (var version in GetSupportedSketchupVersions())
            {
                var sketchupDirectoryPath = GetSketchupDirectoryPath(parameters.ShouldRegisterForAllUsers, version);
                _logger.LogInformation($"Trying to register version {version} in '{sketchupDirectoryPath}'...");

                var folderPath = Path.Combine(sketchupDirectoryPath, FolderName);

                // Created first so that the eltador/eltador.susig target has a parent directory.
                _fileSystemProvider.CreateDirectory(folderPath);

                foreach ((string sourceFileName, string targetFileName) in SketchupCopiedFiles)
                {
                    var resourceFileName = $"SketchUp.{sourceFileName}";
                    if (!ResourceManager.TryReadResourceBytes(resourceFileName, out var bytes, _logger))
                    {
                        // A missing resource skips only that file; the rest of this version is
                        // still written.
                        continue;
                    }
                    _fileSystemProvider.WriteAllBytes(Path.Combine(sketchupDirectoryPath, targetFileName), bytes);
                }

                _fileSystemProvider.WriteAllBytes(Path.Combine(sketchupDirectoryPath, FolderName, EmptyFile), Array.Empty<byte>());

                // The filled-in loader goes inside the plugin subfolder, not the Plugins root.
                _fileSystemProvider.WriteAllText(Path.Combine(sketchupDirectoryPath, FolderName, SketchupTemplateFile), content);

                _logger.LogInformation($"Registered version {version} in '{sketchupDirectoryPath}'.");
            }
            _logger.LogInformation("Registering SketchUp finished.");
        }

        public void Unregister(PluginUnregistrationParameters parameters)
        {
            // Each target is checked before deletion, so absent pieces are skipped rather than
            // deleted. The recursive folder delete also removes the loader, the marker and the
            // copied signature file.
            void DeleteFiles(string sketchupBaseDirectoryPath)
            {
                // Delete eltador.rb file from SketchUp Plugins folder
                var regFilePath = Path.Combine(sketchupBaseDirectoryPath, BootstrapperFile);
                if (_fileSystemProvider.Exists(regFilePath))
                {
                    _fileSystemProvider.Delete(regFilePath);
                }

                // Delete eltador folder from SketchUp Plugins folder
                var eltadorFolder = Path.Combine(sketchupBaseDirectoryPath, FolderName);
                if (_fileSystemProvider.DirectoryExists(eltadorFolder))
                {
                    _fileSystemProvider.DeleteDirectory(eltadorFolder, recursive: true);
                }
            }

            //Current User
            var shouldUnregisterForAllUsers = !parameters.UnregisterCurrentUserOnly;
            var unregisterMode = shouldUnregisterForAllUsers ? "<AllUsers>" : "<PerUser>";
            _logger.LogInformation($"Unregistering SketchUp... {unregisterMode}.");
            foreach (var version in GetSupportedSketchupVersions())
            {
                // The per-user folder is cleaned for every version, whatever the flag says.
                var sketchupDirectoryPath = GetSketchupDirectoryPath(false, version);

                _logger.LogInformation($"Trying to unregister version {version} in '{sketchupDirectoryPath}'...");
                DeleteFiles(sketchupDirectoryPath);
                _logger.LogInformation($"Unregistered version {version} in '{sketchupDirectoryPath}'.");

                //Skip all users if not required
                if (parameters.UnregisterCurrentUserOnly)
                {
                    // In current-user-only mode, the machine-wide folder for this version is left
                    // untouched.
                    continue;
                }

                //All Users
                var allUsersSketchupDirectoryPath = GetSketchupDirectoryPath(true, version);

                _logger.LogInformation($"Trying to unregister version {version} in '{allUsersSketchupDirectoryPath}'...");
                DeleteFiles(allUsersSketchupDirectoryPath);
                _logger.LogInformation($"Unregistered version {version} in '{allUsersSketchupDirectoryPath}'.");
            }

            _logger.LogInformation("Unregistering SketchUp finished.");
        }

        /// <summary>
        /// On Windows, per-user "2025" maps to ApplicationData\SketchUp\SketchUp
        /// 2025\SketchUp\Plugins, and all-users maps to CommonApplicationData instead. On macOS,
        /// all-users maps to /Library/Application Support/SketchUp 2025/SketchUp/Plugins, without
        /// the extra SketchUp base folder.
        /// </summary>
        public static string GetSketchupDirectoryPath(bool shouldRegisterForAllUsers, string version)
        {
            var sketchupSubDir = Path.Combine($"SketchUp {version}", "SketchUp", "Plugins");
            string basePath;

            if (OperatingSystem.IsWindows())
            {
                basePath = Path.Combine(
                    Environment.GetFolderPath(shouldRegisterForAllUsers ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.ApplicationData),
                    "SketchUp");
            }
            else
            {
                basePath = Path.Combine(
                    shouldRegisterForAllUsers ? "/" : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Library", "Application Support");
            }

            return Path.Combine(basePath, sketchupSubDir);
        }

        private static string PathToRubyStringLiteral(string path)
        {
            // Wraps the path in double quotes, then doubles backslashes and escapes single quotes.
            // For example, C:\a\b becomes "C:\\a\\b".
            return $"\"{path}\"".Replace(@"\", @"\\").Replace("'", @"\'");
        }

        private string FindNativePluginHost(IPathResolver pathResolver)
        {
            // The Windows host uses the .so name and macOS uses .bundle; either is joined onto the
            // resolver's SketchUp plugin folder.
            var pseudoNative = OperatingSystem.IsWindows() ? "EltadorSketchupPluginHost.so" : "EltadorSketchupPluginHost.bundle";
            var sketchupPluginPath = pathResolver.GetSketchupPluginFolder();

            return Path.Combine(sketchupPluginPath, pseudoNative);
        }
    }

}
