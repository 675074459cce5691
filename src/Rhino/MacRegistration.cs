/*
 * Registers and unregisters the plugin on macOS in two ways: it edits each affected user's
 * preference plist for versions listed as preference-based, and it places a symbolic link in the
 * plugins folder for versions listed as folder-based. Register and Unregister both go through
 * ApplyToAllConfigs, which picks the current user's home or every known user. That method calls
 * ApplyToUserProfileDir, which edits each existing plist and runs the folder action for each
 * folder-based version. Register always removes earlier entries before adding new ones, so
 * repeated runs leave one set. Failures for other users are logged and skipped; failures for the
 * current user propagate.
 */
using Claunia.PropertyList;
using Eltador.FileSystem;
using Eltador.PluginRegistration.Logging;
using Mono.Unix;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;

namespace Eltador.PluginRegistration.Rhino;

[SupportedOSPlatform("macOS")]
public class MacRegistration : IPluginRegistration
{
    private const string PluginId = "ad538828-dfb1-46da-8ace-55e7208ecdcd";
    /// <summary>
    /// The owner gets read, write and execute; group and others get read and execute, which is mode
    /// 755.
    /// </summary>
    private const FileAccessPermissions RegistrationDirectoryPermissions =
        FileAccessPermissions.UserReadWriteExecute
        | FileAccessPermissions.GroupRead
        | FileAccessPermissions.GroupExecute
        | FileAccessPermissions.OtherRead
        | FileAccessPermissions.OtherExecute;

    /// <summary>
    /// Versions listed here are handled by editing their preference plist; versions in the next
    /// list get a link in their plugins folder instead.
    /// </summary>
    private static readonly List<int> SupportedVersionsUsingPreferences =
        [
            7,
        ];

    private static readonly List<int> SupportedVersionsUsingPluginsDirectory =
        [
            8,
        ];

    private readonly IFileSystemProvider _fileSystemProvider;
    private readonly ILogger _logger;

    public MacRegistration(IFileSystemProvider fileSystemProvider, ILogger logger)
    {
        _fileSystemProvider = new FileSystemProviderLoggingProxy(fileSystemProvider, logger);
        _logger = logger;

        // This is set on the static parser, so it applies to every later parse in the process, not
        // only to this instance.
        PropertyListParser.SetValuePreprocessor<string>(UnsupportedCharacterReplacement.ApplyAll, ValuePreprocessor.Type.INTEGER);
    }

    public void Register(PluginRegistrationParameters parameters)
    {
        _logger.LogInformation($"Registering Rhino... {(parameters.ShouldRegisterForAllUsers ? "<AllUsers>" : "<PerUser>")}");

        ApplyToAllConfigs(
            parameters.ShouldRegisterForAllUsers,
            (version, path, config) =>
            {
                // Removing first clears any key left from an earlier registration before the
                // current values are written.
                UnregisterRhinoInPreferences(version, path, config);
                RegisterRhinoInPreferences(version, path, config, parameters.PathResolver);
            },
            (version, path, userDirectory) =>
            {
                UnregisterRhinoInPluginsDirectory(version, path, userDirectory);
                RegisterRhinoInPluginsDirectory(version, path, parameters.PathResolver, userDirectory);
            });

        _logger.LogInformation("Registering Rhino finished.");
    }

    public void Unregister(PluginUnregistrationParameters parameters)
    {
        _logger.LogInformation($"Unregistering Rhino... {(parameters.UnregisterCurrentUserOnly ? "<PerUser>" : "<AllUsers>")}.");

        // Unregister passes the negated flag, so a current-user-only request edits only the
        // caller's home directory.
        ApplyToAllConfigs(
            !parameters.UnregisterCurrentUserOnly,
            UnregisterRhinoInPreferences,
            UnregisterRhinoInPluginsDirectory);

        _logger.LogInformation("Unregistering Rhino finished.");
    }

    private void RegisterRhinoInPreferences(int version, string path, NSDictionary rootDictionary, IPathResolver pathResolver)
    {
        _logger.LogInformation($"Trying to register version {version} in '{path}'...");

        // The preference file stores the registrations as flat dotted keys. All four keys carry
        // PluginId, which is what UnregisterRhinoInPreferences matches on. The numbers are written
        // exactly as given.
        rootDictionary[$"User.PlugInRegistry.6.{PluginId}.PlugIn.FileName"] = (NSString)Path.Combine(pathResolver.GetRhinoPluginFolder(version), $"Eltador.Rhino{version}.Plugin.dll");
        rootDictionary[$"User.PlugInRegistry.6.{PluginId}.Name"] = (NSString)"Eltador.Rhino.Plugin";
        rootDictionary[$"User.PlugInRegistry.6.{PluginId}.LoadMode"] = (NSNumber)1;
        rootDictionary[$"User.PlugInRegistry.6.{PluginId}.Type"] = (NSNumber)0x10;

        _logger.LogInformation($"Registered {version} in '{path}'.");
    }

    private void UnregisterRhinoInPreferences(int version, string path, NSDictionary rootDictionary)
    {
        _logger.LogInformation($"Trying to unregister version {version} in '{path}'...");

        // ToArray snapshots the matching keys so entries can be removed while walking them; every
        // key containing the id is removed, whatever its suffix.
        foreach (var key in rootDictionary.Keys.Where(x => x.Contains(PluginId)).ToArray())
        {
            bool removed = rootDictionary.Remove(key);
            _logger.LogDebug(removed ? $"{key} key removed from rootDictionary." : $"{key} key not found in rootDictionary.");
        }
        _logger.LogInformation($"Unregistered version {version} in '{path}'.");
    }

    private void RegisterRhinoInPluginsDirectory(int version, string path, IPathResolver pathResolver, string userDirectory)
    {
        _logger.LogInformation($"Trying to register version {version} in '{path}'...");

        var directoryInfo = _fileSystemProvider.GetDirectoryInfo(userDirectory);
        // The folder is created with the owner and group of the user's home directory, so in
        // all-users mode it belongs to that user rather than to the running account.
        _fileSystemProvider.CreateDirectory(path, directoryInfo.UserInfo.UserId, directoryInfo.GroupInfo.GroupId, RegistrationDirectoryPermissions);

        string pluginName = $"Eltador.Rhino{version}.Plugin";
        string dllFile = Path.Combine(pathResolver.GetRhinoPluginFolder(version), $"{pluginName}.dll");
        string rhpDir = Path.Combine(path, $"{pluginName}.rhp");
        // The link is named with an .rhp suffix and points to the DLL in the folder the resolver
        // returns for this version.
        _fileSystemProvider.CreateDirectorySymbolicLink(rhpDir, dllFile);

        _logger.LogInformation($"Registered version {version} in '{path}'.");
    }

    private void UnregisterRhinoInPluginsDirectory(int version, string path, string userDirectory)
    {
        _logger.LogInformation($"Trying to unregister version {version} in '{path}'...");

        string rhpDir = Path.Combine(path, $"Eltador.Rhino{version}.Plugin.rhp");
        // Only an existing link is deleted, so unregistering twice does nothing the second time.
        if (_fileSystemProvider.Exists(rhpDir))
        {
            _fileSystemProvider.Delete(rhpDir);
        }

        _logger.LogInformation($"Unregistered version {version} in '{path}'.");
    }

    private void ApplyToAllConfigs(
        bool shouldApplyToAllUsers,
        Action<int, string, NSDictionary> configModification,
        Action<int, string, string> pluginsDirectoryModification)
    {
        // Current-user mode fails outright when the home directory is missing, because
        // ApplyToUserProfileDir then returns false.
        if (!shouldApplyToAllUsers)
        {
            var homeDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify);
            if (!ApplyToUserProfileDir(homeDir, Environment.UserName, configModification, pluginsDirectoryModification))
            {
                throw new FailedUserRegistrationException("Failed to (un)register Rhino for the current user.", Environment.UserName);
            }

            return;
        }

        // In all-users mode, success for one user is enough. An exception for the current user
        // still propagates from ApplyToUserProfileDir and stops the loop.
        bool successfulConfigModification = false;

        var allUsers = MacTools.GetAllUsers();
        foreach (var userInfo in allUsers)
        {
            bool successfulForUser = ApplyToUserProfileDir(
                userInfo.HomeDir,
                userInfo.Name,
                configModification,
                pluginsDirectoryModification);

            if (successfulForUser)
            {
                successfulConfigModification = true;
            }
        }

        if (!successfulConfigModification)
        {
            // Applying to all the users failed for everyone...
            throw new FailedAllUserRegistrationException("Failed to (un)register Rhino for any user.");
        }
    }

    private bool ApplyToUserProfileDir(
        string userProfileDir,
        string userName,
        Action<int, string, NSDictionary> configModification,
        Action<int, string, string> pluginsDirectoryModification)
    {
        try
        {
            // Returning false here counts as a failure for this user, without logging an
            // exception.
            if (!_fileSystemProvider.DirectoryExists(userProfileDir))
            {
                // The user might not be logged in
                return false;
            }

            var preferenceDir = Path.Combine(userProfileDir, "Library", "Preferences");
            // Preference edits run only where the Preferences folder exists, while the
            // plugins-folder action is called for every folder-based version regardless.
            if (_fileSystemProvider.DirectoryExists(preferenceDir))
            {
                ApplyToRhinoVersions(configModification, preferenceDir);
            }

            var platformVersionDir = Path.Combine(userProfileDir, "Library", "Application Support", "McNeel", "Rhinoceros");
            foreach (var version in SupportedVersionsUsingPluginsDirectory)
            {
                var pluginDir = Path.Combine(platformVersionDir, $"{version}.0", "MacPlugIns");
                _logger.LogDebug($"Modifying plugins directory for version {version} in '{pluginDir}'...");
                pluginsDirectoryModification(version, pluginDir, userProfileDir);
                _logger.LogDebug($"Modifying plugins directory finished for version {version} in '{pluginDir}'.");
            }
        }
        catch (Exception ex)
        {
            var failure = new FailedUserRegistrationException($"Failed Rhino (un)registration for {userName}", ex, userName);
            _logger.LogException(failure);

            // If this was the current user, we'll want to error out to the user
            if (userName.Equals(Environment.UserName, StringComparison.InvariantCultureIgnoreCase))
            {
                throw failure;
            }

            return false;
        }

        return true;
    }

    private void ApplyToRhinoVersions(Action<int, string, NSDictionary> configModification, string preferenceDir)
    {
        foreach (var version in SupportedVersionsUsingPreferences)
        {
            var filePath = Path.Combine(preferenceDir, $"com.mcneel.rhinoceros.{version}.plist");
            if (_fileSystemProvider.Exists(filePath))
            {
                // The whole file is read, parsed as a dictionary and changed in memory, then
                // written back as XML, whatever format it had before.
                var rootDictionary = (NSDictionary)PropertyListParser.Parse(_fileSystemProvider.ReadAllBytes(filePath));
                configModification(version, filePath, rootDictionary);

                using var stream = _fileSystemProvider.OpenWrite(filePath);
                PropertyListParser.SaveAsXml(rootDictionary, stream);
                stream.SetLength(stream.Position); // cut off leftovers of the previous content
            }
        }
    }
}
