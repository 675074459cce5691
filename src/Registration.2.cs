/*
 * Installs and removes the SketchUp plugin loader files for every supported SketchUp major
 * version, whether or not that version is present. Register resolves the native host path through
 * the IPathResolver and bakes it into the loader.rb template resource. For each version it then
 * writes the bootstrapper to the Plugins folder, and the signature, an empty file and the rendered
 * loader to an eltador subfolder. Unregister deletes the bootstrapper and that subfolder, and all
 * file access goes through a logging proxy.
 */
using Eltador.FileSystem;
using Eltador.PluginRegistration.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;

namespace Eltador.PluginRegistration;

public static partial class Sketchup
{
    public class Registration : IPluginRegistration
    {
        private const string FolderName = "eltador";
        private const string BootstrapperFile = "eltador.rb";
        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly ILogger _logger;


        public Registration(IFileSystemProvider fileSystemProvider, ILogger logger)
        {
            // Wrapping the provider here means every later file operation in this class is logged.
            _fileSystemProvider = new FileSystemProviderLoggingProxy(fileSystemProvider, logger);
            _logger = logger;
        }


        /// <summary>
        /// Windows gets nine versions, 2016 to 2024, and other platforms get only the four from
        /// 2021 on.
        /// </summary>
        private static IEnumerable<string> GetSupportedSketchupVersions()
        {
            if (OperatingSystem.IsWindows())
            {
                yield return "2016";
                yield return "2017";
                yield return "2018";
                yield return "2019";
                yield return "2020";
            }

            yield return "2021";
            yield return "2022";
            yield return "2023";
            yield return "2024";
        }


        public void Register(PluginRegistrationParameters parameters)
        {
            _logger.LogInformation($"Registering SketchUp... {(parameters.ShouldRegisterForAllUsers ? "<AllUsers>" : "<PerUser>")}");

            var nativeHost = FindNativePluginHost(parameters.PathResolver);
            _logger.LogDebug($"Plugin Path: '{nativeHost}'.");

            // The template is rendered once, outside the loop, because the host path is the same
            // for every version.
            var readSketchupTemplateFile = ResourceManager
                .ReadResourceText($"SketchUp.{SketchupTemplateFile}")
                .Replace("{SketchupPluginHostFile}", PathToRubyStringLiteral(nativeHost));
            // No per-version error handling: an exception from any write stops the loop and leaves
            // later versions untouched.
            foreach (var sketchupMajor in GetSupportedSketchupVersions())
            {
                var sketchupPath = GetSketchupDirectoryPath(parameters, sketchupMajor);
                _logger.LogInformation($"Trying to register version {sketchupMajor} in '{sketchupPath}'...");

                var subFolder = Path.Combine(sketchupPath, FolderName);
                _fileSystemProvider.CreateDirectory(subFolder);

                // Destinations are relative to the Plugins folder, so the bootstrapper lands at
                // its root and the signature inside the eltador subfolder created above.
                foreach (var (source, destination) in SketchupCopiedFiles)
                {
                    var content = ResourceManager.ReadResourceBytes($"SketchUp.{source}");
                    _fileSystemProvider.WriteAllBytes(Path.Combine(sketchupPath, destination), content);
                }

                _fileSystemProvider.WriteAllBytes(Path.Combine(sketchupPath, FolderName, EmptyFile), Array.Empty<byte>());
                _fileSystemProvider.WriteAllText(Path.Combine(sketchupPath, FolderName, SketchupTemplateFile), readSketchupTemplateFile);

                _logger.LogInformation($"Registered version {sketchupMajor} in '{sketchupPath}'.");
            }

            _logger.LogInformation("Registering SketchUp finished.");
        }


        public void Unregister(PluginRegistrationParameters parameters)
        {
            _logger.LogInformation($"Unregistering SketchUp... {(parameters.ShouldRegisterForAllUsers ? "<AllUsers>" : "<PerUser>")}");

            foreach (var sketchupMajor in GetSupportedSketchupVersions())
            {
                var sketchupPath = GetSketchupDirectoryPath(parameters, sketchupMajor);
                _logger.LogInformation($"Trying to unregister version {sketchupMajor} in '{sketchupPath}'...");

                var bootstrapperFilePath = Path.Combine(sketchupPath, BootstrapperFile);
                // The existence checks let versions that were never registered pass without error.
                if (_fileSystemProvider.Exists(bootstrapperFilePath))
                {
                    _fileSystemProvider.Delete(bootstrapperFilePath);
                }

                var subFolder = Path.Combine(sketchupPath, FolderName);
                if (_fileSystemProvider.DirectoryExists(subFolder))
                {
                    // The recursive delete also removes the signature, empty file and loader
                    // written by Register.
                    _fileSystemProvider.DeleteDirectory(subFolder, true);
                }

                _logger.LogInformation($"Unregistered version {sketchupMajor} in '{sketchupPath}'.");
            }

            _logger.LogInformation("Unregistering SketchUp finished.");
        }


        /// <summary>
        /// With version "2023" on Windows per user, this gives the ApplicationData folder plus
        /// SketchUp\SketchUp 2023\SketchUp\Plugins. On other platforms for all users it gives
        /// /Library/Application Support/SketchUp 2023/SketchUp/Plugins, and per user the same path
        /// under the home folder.
        /// </summary>
        public static string GetSketchupDirectoryPath(PluginRegistrationParameters parameters, string version)
        {
            var versionFolder = Path.Combine($"SketchUp {version}", "SketchUp", "Plugins");

            if (OperatingSystem.IsWindows())
            {
                var folderPath = parameters.ShouldRegisterForAllUsers
                    ? Environment.SpecialFolder.CommonApplicationData
                    : Environment.SpecialFolder.ApplicationData;
                var basePath = Environment.GetFolderPath(folderPath);
                return Path.Combine(basePath, "SketchUp", versionFolder);
            }
            else
            {
                var basePath = Path.Combine(
                    parameters.ShouldRegisterForAllUsers ? @"/" : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Library", "Application Support");
                return Path.Combine(basePath, versionFolder);
            }
        }


        // Helper
        private static string PathToRubyStringLiteral(string path)
        {
            // Quotes are added before escaping, so a path C:\a\b becomes "C:\\a\\b" and a single
            // quote becomes \'.
            return $"\"{path}\""
                .Replace(@"\", @"\\")
                .Replace("'", @"\'");
        }


        /// <summary>
        /// The file name is .so on Windows and .bundle elsewhere, joined to the folder the resolver
        /// reports for SketchUp.
        /// </summary>
        private string FindNativePluginHost(IPathResolver pathResolver)
        {
            var file = OperatingSystem.IsWindows()
                ? "EltadorSketchupPluginHost.so"
                : "EltadorSketchupPluginHost.bundle";
            return Path.Combine(pathResolver.GetSketchupPluginFolder(), file);
        }


        /// <summary>
        /// Only consts are referenced here, so this initializer does not depend on the static
        /// fields declared after it.
        /// </summary>
        private static readonly List<(string Source, string Destination)> SketchupCopiedFiles = new()
        {
            (BootstrapperFile, BootstrapperFile),
            ("eltador.susig", Path.Combine(FolderName, "eltador.susig")),
        };
        private static readonly string SketchupTemplateFile = "loader.rb";
        private static readonly string EmptyFile = "empty.txt";
    }
}
