/*
 * Finds Archicad installations and adds or removes an add-on entry in Archicad's add-on settings,
 * on Windows through the registry and on macOS through preference plist files. Windows detection
 * reads version sub keys under the local machine root. Mac detection reads the installed
 * application list. On both platforms, registration writes a numbered "#N." Include entry and sets
 * "Include Number" to the highest id in use. Unregistration deletes entries whose value contains
 * the plugin marker, and registration runs that removal first so that repeating it replaces the
 * entry rather than adding a second one. All registry and file access goes through logging
 * proxies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Claunia.PropertyList;
using Eltador.FileSystem;
using Eltador.PluginRegistration.Logging;
using Eltador.Registry;
using Microsoft.Win32;

namespace Eltador.PluginRegistration;

/// <summary>
/// Holds no state of its own; each nested class is built with its own provider and logger.
/// </summary>
public static class Archicad
{
    /// <summary>
    /// Lists installed versions from the names of sub keys under the vendor key of the local
    /// machine root.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class WindowsDetection : ICadDetection
    {
        private readonly IRegistryProvider _registryProvider;
        private readonly ILogger _logger;

        public WindowsDetection(IRegistryProvider registryProvider, ILogger logger)
        {
            // Wrapping the provider means every registry call made by this class is logged as
            // well.
            _registryProvider = new RegistryProviderLoggingProxy(registryProvider, logger);
            _logger = logger;
        }

        /// <summary>
        /// Runs as an iterator, so nothing is read or logged until the caller enumerates the
        /// result. The "finished" message is logged both when the vendor key is missing and after a
        /// normal scan.
        /// </summary>
        public IEnumerable<DetectedCadInstallation> FindInstalledCads()
        {
            _logger.LogDebug("Detecting Archicad installations...");

            // If the vendor key is absent, the sequence ends empty.
            if (!_registryProvider.GetLocalMachine().TryOpenSubKey(@"SOFTWARE\GRAPHISOFT SE", out var archicadKey))
            {
                _logger.LogDebug("Detecting Archicad installations finished.");
                yield break;
            }

            using (archicadKey)
            {
                foreach (var subKeyName in archicadKey.GetSubKeyNames())
                {
                    const string supportedSubKeyStart = "Archicad";
                    // This prefix check ignores case, unlike the one in WindowsRegistration.
                    if (!subKeyName.StartsWith(supportedSubKeyStart, StringComparison.InvariantCultureIgnoreCase))
                    {
                        _logger.LogDebug($"{subKeyName} sub key skipped, it does not start with {supportedSubKeyStart} in '{archicadKey.GetPath()}'.");
                        continue;
                    }

                    // Takes the second whitespace-separated token as the version, so "Archicad 26"
                    // gives 26. A name with no such token, or one that is not a number, makes this
                    // line throw, and enumeration stops there.
                    var year = int.Parse(subKeyName.Split()[1]);
                    // Versions below 21 are skipped, matching the lowest entry in
                    // WindowsRegistration.SupportedVersions.
                    if (year < 21)
                    {
                        _logger.LogDebug($"{subKeyName} sub key skipped, version {year} in '{archicadKey.GetPath()}'.");
                        continue;
                    }

                    // A sub key that cannot be opened is skipped without a log entry.
                    if (!archicadKey.TryOpenSubKey(subKeyName, out var subKey))
                    {
                        continue;
                    }

                    using (subKey)
                    {
                        // The install folder comes from the "Location" value, and only a string
                        // value is accepted.
                        if (subKey.GetValue("Location") is not string location)
                        {
                            _logger.LogWarning($"Location value is not a string in '{subKey.GetPath()}'.");
                            continue;
                        }

                        _logger.LogInformation($"Detected: Archicad {year} ({subKeyName}) '{location}'.");
                        // Version holds only the year number as text, and the path joins the
                        // folder with "Archicad.exe".
                        yield return new DetectedCadInstallation
                        {
                            Name = "Archicad",
                            Version = year.ToString(),
                            FilePath = Path.Combine(location, "Archicad.exe")
                        };
                    }
                }
            }

            _logger.LogDebug("Detecting Archicad installations finished.");
        }
    }

    /// <summary>
    /// Edits per-user registry hives: for each supported version, it writes the add-on into every
    /// matching settings sub key.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class WindowsRegistration : IPluginRegistration
    {
        /// <summary>
        /// Base key used for versions 23 and above; versions 22 and below use the "-64" key chosen
        /// in GetArchicadBaseName.
        /// </summary>
        private const string ArchicadBaseKeyName = @"Software\GRAPHISOFT\ARCHICAD";
        private const string ArchicadAddonManagerKeyName = "Add-On Manager";
        private const string ArchicadIncludeKeyName = "Include";
        private const string ArchicadNumberOfAddonsValueName = "Include Number";
        /// <summary>
        /// Marker that identifies this add-on's Include values. It is found, ignoring case, inside
        /// the "Eltador.Archicad.Plugin.Host{version}.apx" path that Register writes.
        /// </summary>
        private const string NameInRegistry = "eltador.archicad.plugin";

        /// <summary>
        /// Every hive is searched for each of these versions; versions with no key in a hive are
        /// skipped.
        /// </summary>
        private static readonly int[] SupportedVersions = [21, 22, 23, 24, 25, 26, 27];

        private readonly IRegistryProvider _registryProvider;
        private readonly ILogger _logger;

        public WindowsRegistration(IRegistryProvider registryProvider, ILogger logger)
        {
            _registryProvider = new RegistryProviderLoggingProxy(registryProvider, logger);
            _logger = logger;
        }

        public void Register(PluginRegistrationParameters parameters)
        {
            _logger.LogInformation("Registering Archicad... " + (parameters.ShouldRegisterForAllUsers ? "<AllUsers>" : "<PerUser>"));

            // Clearing earlier entries first keeps a repeated registration from leaving two
            // Include values for the same add-on.
            Unregister(parameters);

            if (parameters.ShouldRegisterForAllUsers)
            {
                // Each sub key of the users root is treated as one user's hive; hives that cannot
                // be opened are skipped.
                var allUsersKey = _registryProvider.GetUsers();
                foreach (var subKeyName in allUsersKey.GetSubKeyNames())
                {
                    if (!allUsersKey.TryOpenSubKey(subKeyName, out var userKey))
                    {
                        continue;
                    }

                    using (userKey)
                    {
                        RegisterArchicadPluginsForUser(userKey, parameters.PathResolver);
                    }
                }
            }
            else
            {
                RegisterArchicadPluginsForUser(_registryProvider.GetCurrentUser(), parameters.PathResolver);
            }

            _logger.LogInformation("Registering Archicad finished.");
        }

        /// <summary>
        /// Sub keys are matched with a case-sensitive prefix from GetArchicadPrefix. They are
        /// opened read-write for the whole subtree because RegisterArchicadPlugin creates keys and
        /// values beneath them.
        /// </summary>
        private void RegisterArchicadPluginsForUser(IRegistryKey userKey, IPathResolver pathResolver)
        {
            foreach (var version in SupportedVersions)
            {
                _logger.LogInformation($"Trying to register version {version} in '{userKey.GetPath()}'...");

                if (!userKey.TryOpenSubKey(GetArchicadBaseName(version), out var archicadBaseKey))
                {
                    continue;
                }

                using (archicadBaseKey)
                {
                    foreach (var subKeyName in archicadBaseKey.GetSubKeyNames())
                    {
                        var supportedSubKeyStart = GetArchicadPrefix(version);
                        if (!subKeyName.StartsWith(supportedSubKeyStart))
                        {
                            _logger.LogDebug($"{subKeyName} sub key skipped, it does not start with {supportedSubKeyStart} in '{archicadBaseKey.GetPath()}'.");
                            continue;
                        }

                        var subKeyPermission = RegistryKeyPermissionCheck.ReadWriteSubTree;
                        if (!archicadBaseKey.TryOpenSubKey(subKeyName, subKeyPermission, out var archicadKey))
                        {
                            continue;
                        }

                        using (archicadKey)
                        {
                            RegisterArchicadPlugin(version, archicadKey, pathResolver);
                        }
                    }
                }

                // Logged whenever the base key exists, even if no sub key matched the prefix.
                _logger.LogInformation($"Registered version {version} in '{userKey.GetPath()}'.");
            }
        }

        /// <summary>
        /// Picks out the number in value names such as "#12."; it is not anchored, so it also
        /// matches a "#n." found anywhere in the name.
        /// </summary>
        private static readonly Regex IdRegex = new(@"#(?<id>\d+)\.");

        /// <summary>
        /// Creates the "Add-On Manager" and "Include" keys if needed, fills in default-location
        /// values only when they are missing, and adds one Include value under the smallest unused
        /// id. If either key cannot be created, nothing is written.
        /// </summary>
        private void RegisterArchicadPlugin(int version, IRegistryKey archicadKey, IPathResolver pathResolver)
        {
            if (!archicadKey.TryCreateSubKey(ArchicadAddonManagerKeyName, out var addonManagerKey))
            {
                return;
            }

            using (addonManagerKey)
            {
                if (!addonManagerKey.TryCreateSubKey(ArchicadIncludeKeyName, out var includeKey))
                {
                    return;
                }

                using (includeKey)
                {
                    // Existing location settings are left as they are; only missing ones are
                    // filled in.
                    if (addonManagerKey.GetValue("Default Location") == null)
                    {
                        addonManagerKey.SetValue("Default Location", "%DEFAULT%", RegistryValueKind.String);
                    }

                    if (addonManagerKey.GetValue("Use Default Location") == null)
                    {
                        addonManagerKey.SetValue("Use Default Location", 1, RegistryValueKind.DWord);
                    }

                    HashSet<int> existingIds = GetAddonIds(includeKey.GetValueNames());
                    // Checks 1 to count+1, which are more numbers than there are ids, so a free
                    // one always exists. For example, ids {1,2,4} give the range 1..4, and the
                    // result is 3.
                    int newId = Enumerable.Range(1, existingIds.Count + 1).First(x => !existingIds.Contains(x));

                    var pluginFileName = $"Eltador.Archicad.Plugin.Host{version}.apx";
                    var pluginFile = Path.Combine(pathResolver.GetArchicadPluginFolder(version), pluginFileName);
                    var value = "lan.flat:///" + pluginFile.Replace(Path.DirectorySeparatorChar, '/');
                    includeKey.SetValue($"#{newId}.", value, RegistryValueKind.String);

                    existingIds.Add(newId);
                    // The stored count is the highest id, not the number of entries. With ids
                    // {1,5} and new id 2, "Include Number" becomes "5", written as a string.
                    var addonsCount = existingIds.Max();
                    includeKey.SetValue(ArchicadNumberOfAddonsValueName, addonsCount.ToString(), RegistryValueKind.String);
                }
            }
        }


        /// <summary>
        /// Chooses users the same way as Register: every hive under the users root, or only the
        /// current user.
        /// </summary>
        public void Unregister(PluginRegistrationParameters parameters)
        {
            _logger.LogInformation("Unregistering Archicad... " + (parameters.ShouldRegisterForAllUsers ? "<AllUsers>" : "<PerUser>"));

            if (parameters.ShouldRegisterForAllUsers)
            {
                var allUsersKey = _registryProvider.GetUsers();
                foreach (var subKeyName in allUsersKey.GetSubKeyNames())
                {
                    if (!allUsersKey.TryOpenSubKey(subKeyName, out var userKey))
                    {
                        continue;
                    }

                    using (userKey)
                    {
                        UnregisterArchicadPluginsForUser(userKey);
                    }
                }
            }
            else
            {
                UnregisterArchicadPluginsForUser(_registryProvider.GetCurrentUser());
            }

            _logger.LogInformation("Unregistering Archicad finished.");
        }

        /// <summary>
        /// Opens "&lt;sub key&gt;\Add-On Manager\Include" in one read-write call. Settings without
        /// that path are skipped, and nothing is created.
        /// </summary>
        private void UnregisterArchicadPluginsForUser(IRegistryKey userKey)
        {
            foreach (var version in SupportedVersions)
            {
                _logger.LogInformation($"Trying to unregister version {version} in '{userKey.GetPath()}'...");

                if (!userKey.TryOpenSubKey(GetArchicadBaseName(version), out var archicadBaseKey))
                {
                    continue;
                }

                using (archicadBaseKey)
                {
                    foreach (var subKeyName in archicadBaseKey.GetSubKeyNames())
                    {
                        var supportedSubKeyStart = GetArchicadPrefix(version);
                        if (!subKeyName.StartsWith(supportedSubKeyStart))
                        {
                            _logger.LogDebug($"{subKeyName} sub key skipped, it does not start with {supportedSubKeyStart} in '{archicadBaseKey.GetPath()}'.");
                            continue;
                        }

                        var addonIncludeKeyName = $"{subKeyName}\\{ArchicadAddonManagerKeyName}\\{ArchicadIncludeKeyName}";
                        if (!archicadBaseKey.TryOpenSubKey(addonIncludeKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree,
                                out var includeKey))
                        {
                            continue;
                        }

                        using (includeKey)
                        {
                            UnregisterArchicadPlugin(includeKey);
                        }
                    }
                }

                _logger.LogInformation($"Unregistered version {version} in '{userKey.GetPath()}'.");
            }
        }

        /// <summary>
        /// Deletes each value whose text contains the marker. It then rewrites "Include Number" as
        /// the highest id among the values it kept, or 0 if none are left. Value names without a
        /// "#n." id, such as "Include Number" itself, are skipped with a warning.
        /// </summary>
        private void UnregisterArchicadPlugin(IRegistryKey includeKey)
        {
            var numberOfAddons = 0;
            foreach (var valueName in includeKey.GetValueNames())
            {
                var addonId = GetAddonId(valueName);
                if (addonId == null)
                {
                    _logger.LogWarning($"No addonId found for {valueName} in '{includeKey.GetPath()}'.");
                    continue;
                }

                var value = (string)includeKey.GetValue(valueName);
                if (value == null || !value.Contains(NameInRegistry, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Kept entries, including those with no string data, count toward the new
                    // highest id.
                    numberOfAddons = Math.Max(numberOfAddons, addonId.Value);
                    if (value != null)
                    {
                        _logger.LogWarning($"{valueName} value does not contain {NameInRegistry} string in '{includeKey.GetPath()}'.");
                    }

                    continue;
                }

                includeKey.DeleteValue(valueName);
            }

            // For example, if "#1." and "#3." are kept and "#2." is deleted, the count becomes
            // "3".
            includeKey.SetValue(ArchicadNumberOfAddonsValueName, numberOfAddons.ToString(), RegistryValueKind.String);
        }

        /// <summary>
        /// Duplicate ids collapse into one, and names without an id are dropped.
        /// </summary>
        private static HashSet<int> GetAddonIds(IEnumerable<string> keys)
        {
            return new HashSet<int>(keys.Select(GetAddonId).Where(x => x != null).Select(x => x.Value));
        }

        /// <summary>
        /// Returns 12 for "#12." and null for a name with no "#digits." part.
        /// </summary>
        private static int? GetAddonId(string key)
        {
            var idMatch = IdRegex.Match(key);
            return !idMatch.Success ? null : int.Parse(idMatch.Groups["id"].Value);
        }

        /// <summary>
        /// Versions 22 and below keep their settings under the "-64" base key.
        /// </summary>
        private static string GetArchicadBaseName(int version)
        {
            return version <= 22 ? @"Software\GRAPHISOFT\ARCHICAD-64" : ArchicadBaseKeyName;
        }

        /// <summary>
        /// Key names change spelling by version, for example 22 gives "ARCHICAD-64 22.", 24 gives
        /// "ARCHICAD 24.", and 26 gives "Archicad 26.". The trailing dot stops "Archicad 2" from
        /// also matching "Archicad 26".
        /// </summary>
        private static string GetArchicadPrefix(int version)
        {
            return version switch
            {
                <= 22 => $"ARCHICAD-64 {version}.",
                (23) or (24) or (25) => $"ARCHICAD {version}.",
                _ => $"Archicad {version}."
            };
        }
    }

    /// <summary>
    /// Detects installs from the system application list by the application name and version
    /// fields.
    /// </summary>
    [SupportedOSPlatform("osx")]
    public class MacDetection : ICadDetection
    {
        private readonly ILogger _logger;

        public MacDetection(ILogger logger)
        {
            _logger = logger;
        }

        public IEnumerable<DetectedCadInstallation> FindInstalledCads()
        {
            _logger.LogDebug("Detecting Archicad installations...");

            // Materialized once, because the list is used both for the debug dump and for
            // filtering.
            var installedApplications = MacTools.ListApplications().ToArray();
            var text = string.Join(",", installedApplications.Select(a => (string)((NSString)a["_name"])));
            _logger.LogDebug("Installed Applications:\n" + text);

            foreach (var application in installedApplications.Where(e => IsArchicad((string)(NSString)e["_name"])))
            {
                var applicationName = (string)((NSString)application["_name"]);
                var version = (string)((NSString)application["version"]);
                // Keeps the first space-separated part of the version. Version.Parse needs at
                // least major.minor, so "27.1.0 x" gives major 27, while a bare "27" would throw.
                var shortVersion = version.Split(' ', 2)[0];
                var yearVersion = Version.Parse(shortVersion).Major;
                var filePath = (string)((NSString)application["path"]);
                // Below 25 is skipped, which matches the lowest version that MacRegistration
                // edits.
                if (yearVersion < 25)
                {
                    _logger.LogDebug($"Skipped: {applicationName} {yearVersion} ({version}) '{filePath}'.");
                    continue;
                }

                _logger.LogDebug($"Detected: {applicationName} {yearVersion} ({version}) '{filePath}'.");
                // Unlike on Windows, Version holds the full short version, such as "27.1.0", and
                // FilePath is the application path itself.
                yield return new DetectedCadInstallation()
                {
                    Name = "Archicad",
                    Version = shortVersion,
                    FilePath = filePath
                };
            }

            _logger.LogDebug("Detecting Archicad installations finished.");
        }

        /// <summary>
        /// Accepts a name made of "Archicad" or "ARCHICAD", one space, and a number, so "Archicad
        /// 27" passes. "Archicad 27 Beta" fails because its second part is not an integer, and
        /// "archicad 27" fails because the spelling check is case-sensitive.
        /// </summary>
        private static bool IsArchicad(string name)
        {
            var split = name.Split(' ', 2);
            return split.Length == 2 &&
                   split[0] is "Archicad" or "ARCHICAD" &&
                   int.TryParse(split[1], out _);
        }
    }

    /// <summary>
    /// Edits each supported version's preference plist for the chosen users. The add-on data is
    /// kept in the same "Add-On Manager/Include" layout used in the Windows registry.
    /// </summary>
    public class MacRegistration : IPluginRegistration
    {
        private static readonly Regex IdRegex = new(@"#(?<id>\d+)\.");

        /// <summary>
        /// Matches file names such as "com.graphisoft.AC 27 ….plist" or "com.graphisoft.AC-ARM 27
        /// ….plist"; group 1 holds the version number.
        /// </summary>
        private static readonly Regex PListRegex =
            new(@"^com\.graphisoft\.AC(?:-ARM)? (\d+).*\.plist$");

        /// <summary>
        /// Only plists whose version number is in this list are touched.
        /// </summary>
        private static readonly int[] SupportedVersions = [25, 26, 27];

        private const string ArchicadAddonManagerKeyName = "Add-On Manager";
        private const string ArchicadIncludeKeyName = "Include";
        private const string ArchicadNumberOfAddonsValueName = "Include Number";
        private const string NameInPList = "eltador.archicad.plugin";

        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly ILogger _logger;

        public MacRegistration(IFileSystemProvider fileSystemProvider, ILogger logger)
        {
            // File reads and writes go through a logging proxy, so each one is recorded.
            _fileSystemProvider = new FileSystemProviderLoggingProxy(fileSystemProvider, logger);
            _logger = logger;
        }

        public void Register(PluginRegistrationParameters parameters)
        {
            _logger.LogInformation("Registering Archicad... " + (parameters.ShouldRegisterForAllUsers ? "<AllUsers>" : "<PerUser>"));

            // Both steps work on the same parsed dictionary, so each plist is written only once
            // per registration.
            ApplyToAllConfigs(parameters, (version, path, config) =>
            {
                UnregisterArchicadPluginsForUser(version, path, config);
                RegisterArchicadPluginsForUser(version, path, config, parameters.PathResolver);
            });

            _logger.LogInformation("Registering Archicad finished.");
        }

        public void Unregister(PluginRegistrationParameters parameters)
        {
            _logger.LogInformation("Unregistering Archicad... " + (parameters.ShouldRegisterForAllUsers ? "<AllUsers>" : "<PerUser>"));

            // Only removes entries; the plist is still written back afterwards.
            ApplyToAllConfigs(parameters, UnregisterArchicadPluginsForUser);

            _logger.LogInformation("Unregistering Archicad finished.");
        }

        /// <summary>
        /// For each matching plist, it reads and parses the file, calls the modification, and saves
        /// the dictionary back as XML, whatever format the file was in before. The cast fails if
        /// the plist's root is not a dictionary.
        /// </summary>
        private void ApplyToAllConfigs(PluginRegistrationParameters parameters, Action<int, string, NSDictionary> configModification)
        {
            IEnumerable<(int, string)> pListFiles = GetPreferencesDirs(parameters.ShouldRegisterForAllUsers)
                .SelectMany(GetPListFiles);
            foreach ((var version, var path) in pListFiles)
            {
                var config = (NSDictionary)PropertyListParser.Parse(_fileSystemProvider.ReadAllBytes(path));

                configModification(version, path, config);

                using var stream = _fileSystemProvider.OpenWrite(path);
                PropertyListParser.SaveAsXml(config, stream);
                // Cuts the stream at the written end so no bytes from a longer previous file
                // remain.
                stream.SetLength(stream.Position);
            }
        }

        /// <summary>
        /// Uses every user's home folder, or only the current profile. Only "Library/Preferences"
        /// folders that exist are returned.
        /// </summary>
        private IEnumerable<string> GetPreferencesDirs(bool allUsers)
        {
            IEnumerable<string> userDirs = allUsers
                ? MacTools.GetAllUsers().Select(u => u.HomeDir)
                : [Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify)];

            return userDirs
                .Select(x => Path.Combine(x, "Library", "Preferences"))
                .Where(_fileSystemProvider.DirectoryExists);
        }

        /// <summary>
        /// Narrows by wildcard first and then by PListRegex. Because the regex is anchored, m.Value
        /// is the whole file name, so the path is rebuilt from the folder and that name.
        /// </summary>
        private IEnumerable<(int version, string path)> GetPListFiles(string preferencesDirectory)
        {
            return _fileSystemProvider
                .EnumerateFiles(preferencesDirectory, "com.graphisoft.*.plist", SearchOption.TopDirectoryOnly)
                .Select(f => PListRegex.Match(Path.GetFileName(f)))
                .Where(m => m.Success)
                .Select(m => (int.Parse(m.Groups[1].Value), Path.Combine(preferencesDirectory, m.Value)))
                .Where(x => SupportedVersions.Contains(x.Item1));
        }

        /// <summary>
        /// Creates missing "Add-On Manager" and "Include" dictionaries and adds the missing
        /// location defaults. It then inserts one Include entry under the smallest free id, using
        /// the same rule as on Windows.
        /// </summary>
        private void RegisterArchicadPluginsForUser(int version, string path, NSDictionary rootDictionary, IPathResolver pathResolver)
        {
            _logger.LogInformation($"Trying to register version {version} in '{path}'...");

            var addonManager = GetOrCreateFolder(rootDictionary, ArchicadAddonManagerKeyName);
            var includeDictionary = GetOrCreateFolder(addonManager, ArchicadIncludeKeyName);

            if (!addonManager.ContainsKey("Default Location"))
            {
                addonManager["Default Location"] = new NSString("%DEFAULT%");
                _logger.LogDebug("Adding Default Location key to addonManager because it does not exist already.");
            }

            if (!addonManager.ContainsKey("Use Default Location"))
            {
                addonManager["Use Default Location"] = new NSNumber(true);
                _logger.LogDebug("Adding Use Default Location key to addonManager because it does not exist already.");
            }

            HashSet<int> existingIds = GetAddonIds(includeDictionary.Keys);
            int newId = Enumerable.Range(1, existingIds.Count + 1).First(x => !existingIds.Contains(x));

            var pluginFileName = $"Eltador.Archicad.Plugin.Host{version}.bundle";
            var pluginFile = Path.Combine(pathResolver.GetArchicadPluginFolder(version), pluginFileName);
            var value = "lan.null2://" + pluginFile;
            includeDictionary[$"#{newId}."] = new NSString(value);

            existingIds.Add(newId);
            var addonsCount = existingIds.Max();
            // Stored as a number, unlike the string value used in the Windows registry; it holds
            // the highest id, not the entry count.
            includeDictionary[ArchicadNumberOfAddonsValueName] = new NSNumber(addonsCount);

            _logger.LogInformation($"Registered version {version} in '{path}'.");
        }

        /// <summary>
        /// If either dictionary is missing or is not a dictionary, it logs an error and returns,
        /// leaving the config unchanged. Otherwise it mirrors the Windows removal and recount.
        /// </summary>
        private void UnregisterArchicadPluginsForUser(int version, string path, NSDictionary rootDictionary)
        {
            _logger.LogInformation($"Trying to unregister version {version} in '{path}'...");

            if (!TryGetFolder(rootDictionary, ArchicadAddonManagerKeyName, out var addonManager))
            {
                _logger.LogError("Unable to get the folder for Add-On Manager key in rootDictionary.");
                return;
            }

            if (!TryGetFolder(addonManager, ArchicadIncludeKeyName, out var includeDictionary))
            {
                _logger.LogError("Unable to get the folder for Include key in rootDictionary.");
                return;
            }

            var numberOfAddons = 0;
            foreach (var key in includeDictionary.Keys)
            {
                var addonId = GetAddonId(key);
                if (addonId == null)
                {
                    _logger.LogWarning($"No addonId found for {key} key.");
                    continue;
                }

                // Values that are not strings are kept and counted toward the highest id.
                var value = (includeDictionary[key] as NSString)?.Content;
                if (value == null || !value.Contains(NameInPList, StringComparison.InvariantCultureIgnoreCase))
                {
                    numberOfAddons = Math.Max(numberOfAddons, addonId.Value);
                    _logger.LogWarning(value == null
                        ? $"No value found for '{key}'."
                        : $"'{key}' value does not contain {NameInPList} string.");
                    continue;
                }

                includeDictionary.Remove(key);
            }

            includeDictionary[ArchicadNumberOfAddonsValueName] = new NSNumber(numberOfAddons);
            _logger.LogInformation($"Unregistered version {version} in '{path}'.");
        }

        /// <summary>
        /// Returns false both when the key is missing and when its value is not a dictionary.
        /// </summary>
        private static bool TryGetFolder(NSDictionary dictionary, string key, out NSDictionary valueDictionary)
        {
            if (dictionary.TryGetValue(key, out var folderObject))
            {
                if (folderObject is NSDictionary folderDictionary)
                {
                    valueDictionary = folderDictionary;
                    return true;
                }
            }

            valueDictionary = null;
            return false;
        }

        /// <summary>
        /// A missing key gets a new empty dictionary. An existing key whose value is not a
        /// dictionary makes the cast throw.
        /// </summary>
        private static NSDictionary GetOrCreateFolder(NSDictionary dictionary, string key)
        {
            if (dictionary.TryGetValue(key, out var folder))
            {
                return (NSDictionary)folder;
            }

            var newFolder = new NSDictionary();
            dictionary[key] = newFolder;
            return newFolder;
        }

        /// <summary>
        /// Same id collection as on Windows, applied here to dictionary keys.
        /// </summary>
        private static HashSet<int> GetAddonIds(IEnumerable<string> keys)
        {
            return new HashSet<int>(keys.Select(GetAddonId).Where(x => x != null).Select(x => x.Value));
        }

        /// <summary>
        /// Returns 3 for "#3." and null for keys like "Include Number".
        /// </summary>
        private static int? GetAddonId(string key)
        {
            var idMatch = IdRegex.Match(key);
            return !idMatch.Success ? null : int.Parse(idMatch.Groups["id"].Value);
        }
    }
}
