/*
 * Registers and unregisters the plugin on macOS in two ways: version 7 through per-user preference
 * plists, and version 8 through a directory symbolic link in a per-user MacPlugIns folder.
 * ApplyToAllConfigs walks each selected home directory and, for each plist that exists, parses it,
 * lets a callback change the dictionary, and writes it back as XML. For the plugins folder it only
 * computes the path and hands it to a second callback. Register's callbacks remove before they
 * add, so a repeated run replaces the earlier registration, while Unregister passes only the
 * removal steps.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using Claunia.PropertyList;
using Eltador.FileSystem;
using Eltador.PluginRegistration.Logging;

namespace Eltador.PluginRegistration;

public static partial class Rhino
{
    public class MacRegistration : IPluginRegistration
    {
        /// <summary>
        /// Versions listed here are handled by editing their plist under Library/Preferences.
        /// </summary>
        private static readonly List<int> SupportedVersionsUsingPreferences = [7];
        /// <summary>
        /// Versions listed here are handled by a link in their MacPlugIns folder instead of a
        /// plist.
        /// </summary>
        private static readonly List<int> SupportedVersionsUsingPluginsDirectory = [8];
        /// <summary>
        /// Builds the plist keys and also identifies them for removal, because any key containing
        /// this text counts as part of the registration.
        /// </summary>
        private const string PluginId = "ad538828-dfb1-46da-8ace-55e7208ecdcd";

        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly ILogger _logger;
        
        public MacRegistration(
            IFileSystemProvider fileSystemProvider,
            ILogger logger)
        {
            // Every file-system call goes through the logging proxy, so each read, write, create
            // and delete is logged as well.
            _fileSystemProvider = new FileSystemProviderLoggingProxy(
                fileSystemProvider,
                logger
            );
            _logger = logger;
        }

        public void Register(PluginRegistrationParameters parameters)
        {
            _logger.LogInformation("Registering Rhino... " + (parameters.ShouldRegisterForAllUsers ? "<AllUsers>" : "<PerUser>"));

            ApplyToAllConfigs(
                parameters,
                (version, path, config) =>
                {
                    // Removing first clears every key left by an earlier registration, including
                    // keys the current code no longer writes, before the current set is added.
                    UnregisterRhinoInPreferences(version, path, config);
                    RegisterRhinoInPreferences(version, path, config, parameters.PathResolver);
                },
                (version, path) =>
                {
                    // Deleting the existing .rhp entry first lets the link be created again at the
                    // same path.
                    UnregisterRhinoInPluginsDirectory(version, path);
                    RegisterRhinoInPluginsDirectory(version, path, parameters.PathResolver);
                }
            );
            
            _logger.LogInformation("Registering Rhino finished.");
        }

        public void Unregister(PluginRegistrationParameters parameters)
        {
            _logger.LogInformation("Unregistering Rhino... " + (parameters.ShouldRegisterForAllUsers ? "<AllUsers>" : "<PerUser>"));

            ApplyToAllConfigs(
                parameters,
                UnregisterRhinoInPreferences,
                UnregisterRhinoInPluginsDirectory
            );
            
            _logger.LogInformation("Unregistering Rhino finished.");
        }

        private void RegisterRhinoInPreferences(int version, string path, NSDictionary rootDictionary, IPathResolver pathResolver)
        {
            _logger.LogInformation($"Trying to register version {version} in '{path}'...");

            // Registering the add-in
            rootDictionary[$"User.PlugInRegistry.6.{PluginId}.PlugIn.FileName"] = (NSString)Path.Combine(pathResolver.GetRhinoPluginFolder(version), $"Eltador.Rhino{version}.Plugin.dll");
            // Keys are single flat strings with dot-separated segments, not nested dictionaries,
            // and the ".6." segment is the same for every version handled here.
            rootDictionary[$"User.PlugInRegistry.6.{PluginId}.Name"] = (NSString)"Eltador.Rhino.Plugin";
            rootDictionary[$"User.PlugInRegistry.6.{PluginId}.LoadMode"] = (NSNumber)1; // 1 -> Automatic, 2 -> Manual
            rootDictionary[$"User.PlugInRegistry.6.{PluginId}.Type"] = (NSNumber)16; // 16 -> Rhino, 64 -> Grasshopper
            
            _logger.LogInformation($"Registered {version} in '{path}'.");
        }

        private void UnregisterRhinoInPreferences(int version, string path, NSDictionary rootDictionary)
        {
            _logger.LogInformation($"Trying to unregister version {version} in '{path}'...");

            // The matching keys are copied into an array first, so removing them does not change
            // the collection being enumerated.
            foreach (var matchingKey in rootDictionary.Keys.Where(x => x.Contains(PluginId)).ToArray())
            {
                bool removed = rootDictionary.Remove(matchingKey);
                _logger.LogDebug(removed ? $"{matchingKey} key removed from rootDictionary." : $"{matchingKey} key not found in rootDictionary.");
            }

            _logger.LogInformation($"Unregistered version {version} in '{path}'.");
        }

        private void RegisterRhinoInPluginsDirectory(int version, string path, IPathResolver pathResolver)
        {
            _logger.LogInformation($"Trying to register version {version} in '{path}'...");

            // For version 8 this yields ".../8.0/MacPlugIns/Eltador.Rhino8.Plugin.rhp", linked
            // with "Eltador.Rhino8.Plugin.dll" in the resolved plugin folder.
            string mapName = $"Eltador.Rhino{version}.Plugin";
            string targetPath = Path.Combine(path, mapName + ".rhp");
            string linkPath = Path.Combine(pathResolver.GetRhinoPluginFolder(version), mapName + ".dll");
                
            // The folder is created first because the link is placed inside it.
            _fileSystemProvider.CreateDirectory(path);
            _fileSystemProvider.CreateDirectorySymbolicLink(targetPath, linkPath);

            _logger.LogInformation($"Registered version {version} in '{path}'.");
        }

        private void UnregisterRhinoInPluginsDirectory(int version, string path)
        {
            _logger.LogInformation($"Trying to unregister version {version} in '{path}'...");

            string mapName = $"Eltador.Rhino{version}.Plugin";
            string targetPath = Path.Combine(path, mapName + ".rhp");

            // The existence check makes unregistering a no-op when no link is present.
            if (_fileSystemProvider.Exists(targetPath))
                _fileSystemProvider.Delete(targetPath);

            _logger.LogInformation($"Unregistered version {version} in '{path}'.");
        }

        private void ApplyToAllConfigs(
            PluginRegistrationParameters parameters,
            Action<int, string, NSDictionary> configModification,
            Action<int, string> pluginsDirectoryModification)
        {
            foreach (string userHomePath in GetUserProfileDirs(parameters.ShouldRegisterForAllUsers))
            {
                string preferencesPath = Path.Combine(userHomePath, "Library", "Preferences");

                // A home directory without Library/Preferences skips the plist step but still goes
                // through the plugins-folder step below.
                if (_fileSystemProvider.DirectoryExists(preferencesPath))
                {
                    foreach (int version in SupportedVersionsUsingPreferences)
                    {
                        string filePath = Path.Combine(preferencesPath, $"com.mcneel.rhinoceros.{version}.plist");

                        // Only plists that already exist are edited; no plist is created for an
                        // absent version.
                        if (_fileSystemProvider.Exists(filePath))
                        {
                            // The parsed root is cast to NSDictionary, so a plist with any other
                            // root type throws here before anything is written.
                            var rootDictionary = (NSDictionary)PropertyListParser.Parse(_fileSystemProvider.ReadAllBytes(filePath));
                            configModification(version, filePath, rootDictionary);
                            using (var stream = _fileSystemProvider.OpenWrite(filePath))
                            {
                                PropertyListParser.SaveAsXml(rootDictionary, stream);
                                // OpenWrite does not truncate the file, so the length is cut at
                                // the end of the new XML; otherwise a shorter document would leave
                                // the old file's tail behind.
                                stream.SetLength(stream.Position);
                            }
                        }
                    }
                }

                string pluginPath = Path.Combine(userHomePath,
                    "Library", "Application Support", "McNeel", "Rhinoceros");

                // This step runs without checking that the folder exists; registration creates it,
                // and removal checks the file first.
                foreach (int version in SupportedVersionsUsingPluginsDirectory)
                {
                    string pluginsDirectoryPath = Path.Combine(pluginPath, $"{version}.0", "MacPlugIns");
                    _logger.LogDebug($"Modifying plugins directory for version {version} in '{pluginsDirectoryPath}'...");
                    pluginsDirectoryModification(version, pluginsDirectoryPath);
                    _logger.LogDebug($"Modifying plugins directory finished for version {version} in '{pluginsDirectoryPath}'.");
                }
            }
        }

        private IEnumerable<string> GetUserProfileDirs(bool allUsers)
        {
            // For all users the home directories come from MacTools.GetAllUsers; otherwise only
            // the current profile path is used, and DoNotVerify returns it even if it is missing.
            // The Where below drops every path that is not an existing directory.
            IEnumerable<string> userProfileDirs = allUsers
                ? MacTools.GetAllUsers().Select(u => u.HomeDir)
                : [Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify)];

            return userProfileDirs.Where(_fileSystemProvider.DirectoryExists);
        }
    }
}
