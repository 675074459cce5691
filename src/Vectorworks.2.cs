/*
 * Detects Vectorworks installations and registers or unregisters the Eltador plug-in for them on
 * macOS and Windows. On macOS, detection filters the system application list by name and derives
 * the year from the major version. On Windows, it walks the subkeys of SOFTWARE\Vectorworks in the
 * local machine registry. Registration finds one or more plug-in folders per supported year,
 * deletes any earlier Eltador entries there, then recreates them as symbolic links on macOS or
 * .lnk shortcuts on Windows. The supported years are fixed static arrays, and VectorworksVersion
 * maps calendar years to CAD version numbers with an offset of 1995.
 */
using System.Collections.Generic;
using Eltador.FileSystem;
using Eltador.PluginRegistration.Logging;
using Eltador.Registry;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Threading;
using Claunia.PropertyList;

namespace Eltador.PluginRegistration
{
    using System.IO;

    public static partial class Vectorworks
    {
        #region Versions

        /// <summary>
        /// Builds one version per calendar year from from.Year through to.Year inclusive. When to
        /// is exactly one year before from, the count is zero and the array is empty. An earlier to
        /// makes the count negative, and Enumerable.Range throws ArgumentOutOfRangeException.
        /// </summary>
        private static VectorworksVersion[] GetVersionRange(
            VectorworksVersion from, 
            VectorworksVersion to)
        {
            // For 2021 and 2024 the count is 2024 - 2021 + 1 = 4, giving 2021, 2022, 2023 and
            // 2024.
            var range = to.Year - from.Year + 1;

            return Enumerable.Range(from.Year, range)
                .Select(year => new VectorworksVersion(year))
                .ToArray();
        }

        /// <summary>
        /// Static fields in this file are initialized in textual order, so these bounds must stay
        /// above SupportedWinVersions. Declared below it, they would still be null when
        /// GetVersionRange reads their Year. MinWinVersion is also the lower cutoff in Windows
        /// detection.
        /// </summary>
        private static readonly VectorworksVersion MinWinVersion = new VectorworksVersion(Year: 2021);
        private static readonly VectorworksVersion MaxWinVersion = new VectorworksVersion(Year: 2024);

        /// <summary>
        /// To add support for a specific CAD version, check if there is a version bump in module_product.h
        /// and how the CAD headers have changed (plugin interface version in VectorWorks_build.h).
        /// There is a build forewarning when vectorworks switches to a new plugin interface version. This skeleton definitely requires update.
        /// Most change note:
        /// https://developer.vectorworks.net/index.php/VS:ChangeNotes
        /// </summary>
        internal static readonly VectorworksVersion[] SupportedWinVersions = 
            GetVersionRange(MinWinVersion, MaxWinVersion);

        /// <summary>
        /// The same ordering rule as for the Windows bounds applies. MinMacVersion also makes Mac
        /// detection skip any older installation.
        /// </summary>
        private static readonly VectorworksVersion MinMacVersion = new VectorworksVersion(Year: 2023);
        private static readonly VectorworksVersion MaxMacVersion = new VectorworksVersion(Year: 2024);

        /// <summary>
        /// Holds 2023 and 2024. MacRegistration uses it both as the per-user candidate years and as
        /// the filter for detected installations when registering for all users.
        /// </summary>
        private static readonly VectorworksVersion[] SupportedMacVersions = 
            GetVersionRange(MinMacVersion, MaxMacVersion);

        #endregion
        #region Detection

        /// <summary>
        /// Finds installed Vectorworks applications on macOS from the application list returned by
        /// MacTools, whose entries are read by their _name, version and path keys. Results are
        /// produced lazily, so nothing is queried until the sequence is enumerated, and each
        /// enumeration repeats the query.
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
                _logger.LogDebug("Detecting Vectorworks installations...");

                // ToArray materializes the list once, because it is read twice: for the name log
                // and for the filter below.
                var applications = MacTools.ListApplications().ToArray();

                var applicationNames = string.Join(
                    ",",
                    applications.Select(a => (string)(NSString)a["_name"]));

                _logger.LogDebug($"Installed Applications:\n{applicationNames}");

                // The == comparison is ordinal and case-sensitive, so only entries named exactly
                // Vectorworks are kept.
                var vectorworksApplications = applications
                    .Where(e => (string)(NSString)e["_name"] == "Vectorworks");

                foreach (var vectorworksApplication in vectorworksApplications)
                {
                    var applicationName = (string)(NSString)vectorworksApplication["_name"];

                    var vectorworksVersionString = (string)(NSString)vectorworksApplication["version"];

                    // Only the text before the first space is parsed, so anything after it is
                    // dropped. Version.Parse throws on a token that is not a dotted version with
                    // at least two parts, and that exception ends the enumeration at the caller.
                    var cadVersion = Version.Parse(
                        vectorworksVersionString.Split(' ', 2)[0]);

                    // The major component is the CAD version, not the year: a major of 28 becomes
                    // 28 + 1995 = 2023.
                    var version = VectorworksVersion.FromCadVersion(cadVersion.Major);

                    var executable = (string)(NSString)vectorworksApplication["path"];

                    // Only a lower bound is applied here. Years above MaxMacVersion are still
                    // returned, and MacRegistration filters them against SupportedMacVersions.
                    if (version < MinMacVersion)
                    {
                        _logger.LogDebug(
                            $"Skipped: " + 
                            $"{applicationName} {version.Year} " +
                            $"({vectorworksVersionString}) " +
                            $"'{executable}'.");
                        continue;
                    }

                    _logger.LogDebug(
                        $"Detected: " +
                        $"{applicationName} {version.Year} " +
                        $"({vectorworksVersionString}) " +
                        $"'{executable}'.");
                    // The executable is the entry's path value, read again from the entry. It is
                    // the same string already logged.
                    yield return new DetectedCadInstallation(
                        Version: version,
                        Executable: (string)(NSString)vectorworksApplication["path"]);
                }

                _logger.LogDebug("Detecting Vectorworks installations finished.");
            }

            /// <summary>
            /// This explicit interface implementation returns the same results converted to the
            /// shared installation type, so callers through ICadDetection never see
            /// VectorworksVersion.
            /// </summary>
            IEnumerable<PluginRegistration.DetectedCadInstallation> ICadDetection.FindInstalledCads()
            {
                return FindInstalledCads().Select(
                    installedCad => installedCad.ToPluginRegistation());
            }
        }

        /// <summary>
        /// Finds installations in the local machine registry, where each install has a
        /// SOFTWARE\Vectorworks\Vectorworks &lt;year&gt; subkey whose InstallPath subkey holds the
        /// install directory as its default value.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public class WindowsDetection : ICadDetection
        {
            private readonly IRegistryProvider _registryProvider;
            private readonly ILogger _logger;

            public WindowsDetection(
                IRegistryProvider registryProvider, 
                ILogger logger)
            {
                // All registry access goes through the logging proxy, so each lookup is logged
                // with the given logger.
                _registryProvider = new RegistryProviderLoggingProxy(
                    registryProvider, 
                    logger);
                _logger = logger;
            }

            public IEnumerable<DetectedCadInstallation> FindInstalledCads()
            {
                _logger.LogDebug("Detecting Vectorworks installations...");

                // A missing Vectorworks root key is not an error: the sequence ends empty after
                // the finishing log entry.
                if (!_registryProvider.GetLocalMachine().TryOpenSubKey(
                        @"SOFTWARE\Vectorworks",
                        out var vectorworksKey))
                {
                    _logger.LogDebug("Detecting Vectorworks installations finished.");
                    yield break;
                }

                // The root key stays open until enumeration ends or the enumerator is disposed,
                // because the using block spans every yield return.
                using (vectorworksKey)
                {
                    foreach (var vectorworksSubKayName in vectorworksKey.GetSubKeyNames())
                    {
                        // StartsWith without a comparison argument is culture-sensitive and
                        // case-sensitive, so the subkey must begin with Vectorworks exactly as
                        // written.
                        if (!vectorworksSubKayName.StartsWith("Vectorworks"))
                        {
                            _logger.LogDebug(
                                $"{vectorworksSubKayName} sub key skipped, " +
                                $"it does not start with {"Vectorworks"} " +
                                $"in '{vectorworksKey.GetPath()}'.");
                            continue;
                        }

                        // The sub key name is expected as "Vectorworks <year>", and the second
                        // space-separated token is parsed as the year. A name such as
                        // "VectorworksX" has no second token and is skipped, as is a name whose
                        // second token is not numeric.
                        if (vectorworksSubKayName.Split() is not [_, var yearText, ..] || !int.TryParse(yearText, out var year))
                        {
                            continue;
                        }

                        // The year from the subkey name is used as is, so Vectorworks 2024 gives
                        // 2024. Unlike on macOS, no CAD version conversion happens here.
                        var version = new VectorworksVersion(year);

                        // Only a lower bound applies, so a newer year such as 2025 is still
                        // reported, even though SupportedWinVersions stops at 2024.
                        if (version < MinWinVersion)
                        {
                            _logger.LogDebug(
                                $"{vectorworksSubKayName} sub key skipped, " +
                                $"version {version.Year} " +
                                $"in '{vectorworksKey.GetPath()}'.");
                            continue;
                        }

                        // The InstallPath subkey is opened relative to the root key. When it is
                        // absent, the subkey is skipped without a log entry.
                        if (!vectorworksKey.TryOpenSubKey(
                                vectorworksSubKayName + @"\InstallPath",
                                out var installationKey))
                        {
                            continue;
                        }

                        using (installationKey)
                        {
                            // The null name requests the unnamed default value. A missing value or
                            // one that is not a string both become null through the as cast and
                            // lead to the warning below.
                            var installationDirectory = installationKey.GetValue(null) as string;

                            if (installationDirectory is null)
                            {
                                _logger.LogWarning(
                                    "(Default) value is not a string in " +
                                    $"'{installationKey.GetPath()}'.");
                                continue;
                            }

                            _logger.LogInformation(
                                $"Detected: " +
                                $"Vectorworks {version.Year} ({vectorworksSubKayName}) " +
                                $"'{installationDirectory}'.");

                            // The executable path is built from the install directory and the
                            // year: C:\Vectorworks 2024 gives C:\Vectorworks
                            // 2024\Vectorworks2024.exe. Whether that file exists on disk is not
                            // checked.
                            yield return new DetectedCadInstallation(
                                Version: version,
                                Executable: Path.Combine(installationDirectory, $"Vectorworks{version.Year}.exe"));
                        }
                    }
                }

                _logger.LogDebug("Detecting Vectorworks installations finished.");
            }

            IEnumerable<PluginRegistration.DetectedCadInstallation> ICadDetection.FindInstalledCads()
            {
                return FindInstalledCads().Select(
                    installedCad => installedCad.ToPluginRegistation());
            }
        }

        #endregion

        #region Registration

        /// <summary>
        /// Registers the plug-in on macOS by creating an Eltador folder inside each Vectorworks
        /// plug-ins folder and placing two directory symbolic links in it. For all users, the
        /// target folders come from detected installations; otherwise they come from per-user
        /// Application Support folders that already exist.
        /// </summary>
        [SupportedOSPlatform("osx")]
        public class MacRegistration : IPluginRegistration
        {
            private readonly IFileSystemProvider _fileSystemProvider;
            private readonly ILogger _logger;
            private readonly MacDetection _macDetection;

            public MacRegistration(
                IFileSystemProvider fileSystemProvider,
                ILogger logger)
            {
                // File system calls go through the logging proxy, and the detection instance
                // shares the same logger.
                _fileSystemProvider = new FileSystemProviderLoggingProxy(fileSystemProvider, logger);
                _logger = logger;
                _macDetection = new MacDetection(logger);
            }

            public void Register(PluginRegistrationParameters parameters)
            {
                _logger.LogInformation(
                    "Registering Vectorworks... " +
                    (parameters.ShouldRegisterForAllUsers ? "<AllUsers>" : "<PerUser>"));
                // Registration always unregisters first, so any existing Eltador folder is
                // deleted and rebuilt. Stale links from an earlier run never collide with the new
                // ones.
                Unregister(parameters);

                // GetPluginPaths is lazy and is enumerated again here after Unregister, so for all
                // users the detection runs twice per registration.
                foreach (var (version, pluginsPath) in GetPluginPaths(
                             parameters.ShouldRegisterForAllUsers,
                             SupportedMacVersions))
                {
                    _logger.LogInformation($"Trying to register version {version} in '{pluginsPath}'...");
                    var eltadorPluginsPath = Path.Combine(pluginsPath, "Eltador");
                    // Unregister has just removed this folder, so it is created fresh before the
                    // links are added.
                    _fileSystemProvider.CreateDirectory(eltadorPluginsPath);

                    // Vectorworks 2023+ uses its resources to build up the plug-in  menu UI. For compatibility 
                    // purposes we do not make any changes to the resp. plug-in bundle 
                    var vwLibraryFileName = GetVwLibraryFileName(version);
                    var vwrDirectoryName = GetVwrDirectoryName(version);

                    // Path to .vwlibrary and .vwr in the Vectorworks plug-in folder (link path)
                    var vwLibraryFilePath = Path.Combine(eltadorPluginsPath, vwLibraryFileName);
                    var vwrDirectoryPath = Path.Combine(eltadorPluginsPath, vwrDirectoryName);

                    // .vwlibrary in the plug-in folder of this installation and .vwr inside its bundle (link target)
                    var vwLibraryPath = Path.Combine(
                        parameters.PathResolver.GetVectorworksPluginFolder(),
                        vwLibraryFileName);
                    // The target is relative (bundle name, Contents, Resources, .vwr), so the link
                    // resolves against the Eltador folder that holds the .vwlibrary link. The
                    // .vwr link therefore reaches into the bundle through the sibling .vwlibrary
                    // link.
                    var vwrPath = Path.Combine(vwLibraryFileName, "Contents", "Resources", vwrDirectoryName);

                    // Link .vwr and .vwlibrary into the respective VW plugin folder 
                    _fileSystemProvider.CreateDirectorySymbolicLink(vwLibraryFilePath, vwLibraryPath);
                    // The .vwlibrary link must exist before this one, since the relative .vwr
                    // target passes through it. For 2024, the folder holds EltadorVW2024.vwlibrary
                    // pointing at the installed bundle, and Eltador2024.vwr pointing at
                    // EltadorVW2024.vwlibrary/Contents/Resources/Eltador2024.vwr.
                    _fileSystemProvider.CreateDirectorySymbolicLink(vwrDirectoryPath, vwrPath);
                    
                    _logger.LogInformation($"Registered version {version} in '{pluginsPath}'.");
                }

                _logger.LogInformation("Registering Vectorworks finished.");
            }

            /// <summary>
            /// Removes the Eltador folder under each plug-ins folder found by GetPluginPaths for
            /// the chosen scope.
            /// </summary>
            public void Unregister(PluginRegistrationParameters parameters)
            {
                _logger.LogInformation(
                    "Unregistering Vectorworks... " +
                    (parameters.ShouldRegisterForAllUsers ? "<AllUsers>" : "<PerUser>"));
                foreach (var (version, pluginsPath) in GetPluginPaths(
                             parameters.ShouldRegisterForAllUsers,
                             SupportedMacVersions))
                {
                    _logger.LogInformation($"Trying to unregister version {version} in '{pluginsPath}'...");
                    var eltadorPluginsPath = Path.Combine(pluginsPath, "Eltador");

                    // Targets without an Eltador folder are skipped without a per-version log
                    // entry.
                    if (!_fileSystemProvider.DirectoryExists(eltadorPluginsPath))
                    {
                        continue;
                    }

                    // An IOException is only logged, not rethrown, so one failing folder does not
                    // stop the remaining versions or the registration that follows. The
                    // unregistered message is logged either way, and other exception types still
                    // propagate.
                    try
                    {
                        _fileSystemProvider.DeleteDirectoryIfExists(eltadorPluginsPath);
                    }
                    catch (IOException ioException)
                    {
                        _logger.LogException(ioException);
                    }
                    

                    _logger.LogInformation($"Unregistered version {version} in '{pluginsPath}'.");
                }

                _logger.LogInformation("Unregistering Vectorworks finished.");
            }

            /// <summary>
            /// The link in the Eltador folder and the bundle it points to in the plug-in folder use
            /// this same name, for example EltadorVW2024.vwlibrary.
            /// </summary>
            private static string GetVwLibraryFileName(VectorworksVersion version)
            {
                return $"EltadorVW{version.Year}.vwlibrary";
            }
            
            private static string GetVwrDirectoryName(VectorworksVersion version)
            {
                return $"Eltador{version.Year}.vwr";
            }

            /// <summary>
            /// Yields one RegisterTarget per version whose plug-ins folder already exists; folders
            /// are never created here. Both branches are lazy iterators.
            /// </summary>
            private IEnumerable<RegisterTarget> GetPluginPaths(
                bool allUsers,
                VectorworksVersion[] versions)
            {
                // Should not use vwpreferences.plist as root user should only register for supported versions
                // that are installed.
                if (allUsers)
                {
                    // For all users, installed applications decide the targets, and a detected
                    // year outside the given versions is skipped.
                    var detectedCads = _macDetection.FindInstalledCads();
                    // VectorworksVersion is a record, so the set matches by Year value rather than
                    // by instance.
                    var versionLookup = versions.ToHashSet();

                    foreach (var cad in detectedCads)
                    {
                        if (!versionLookup.Contains(cad.Version))
                        {
                            _logger.LogDebug($"Skipped {cad.Version} since it is not contained in supported versions.");
                            continue;
                        }

                        var executable = cad.Executable; // /Applications/Vectorworks 20XX/Contents/MacOS/Vectorworks 20XX
                        // GetFullPath collapses the .. segment, so the Plug-Ins folder is taken as
                        // a sibling of the executable path's last segment: /X/Y gives /X/Plug-Ins.
                        var pluginsPath = Path.GetFullPath(Path.Combine(executable, "..", "Plug-Ins"));

                        if (_fileSystemProvider.DirectoryExists(pluginsPath))
                        {
                            yield return new RegisterTarget(cad.Version, pluginsPath);
                        }
                    }

                    // Ending here keeps the per-user folders below out of an all-users run.
                    yield break;
                }

                // DoNotVerify returns the profile path even if it does not exist. The existence
                // check on each plug-ins folder below covers that case.
                var userProfile = Environment.GetFolderPath(
                    Environment.SpecialFolder.UserProfile, 
                    Environment.SpecialFolderOption.DoNotVerify);

                foreach (var version in versions)
                {
                    // For 2024 this is <profile>/Library/Application
                    // Support/Vectorworks/2024/Plug-ins.
                    var pluginsPath = Path.Combine(
                        userProfile,
                        "Library", "Application Support",
                        "Vectorworks", version.Year.ToString(), "Plug-ins");

                    if (_fileSystemProvider.DirectoryExists(pluginsPath))
                    {
                        yield return new RegisterTarget(version, pluginsPath);
                    }
                }
            }

            /// <summary>
            /// A positional record, deconstructed directly into (version, pluginsPath) by the
            /// foreach loops.
            /// </summary>
            private record RegisterTarget(VectorworksVersion Version, string PluginsPath);
        }

        [SupportedOSPlatform("windows")]
        public partial class WindowsRegistration : IPluginRegistration
        {
            /// <summary>
            /// Managed declaration of the shell link COM interface, deriving directly from
            /// IUnknown. COM dispatches calls by slot position, so the methods must stay in exactly
            /// this order and none may be inserted or removed. Only SetPath is called in this file.
            /// </summary>
            [ComImport]
            [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            [Guid("000214F9-0000-0000-C000-000000000046")]
            private interface IShellLink
            {
                void GetPath(
                    [Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile,
                    int cchMaxPath,
                    out IntPtr pfd,
                    int fFlags);

                void GetIDList(out IntPtr ppidl);

                void SetIDList(IntPtr pidl);

                void GetDescription(
                    [Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName,
                    int cchMaxName);

                void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);

                void GetWorkingDirectory(
                    [Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir,
                    int cchMaxPath);

                void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);

                void GetArguments(
                    [Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs,
                    int cchMaxPath);

                void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);

                void GetHotkey(out short pwHotkey);

                void SetHotkey(short wHotkey);

                void GetShowCmd(out int piShowCmd);

                void SetShowCmd(int iShowCmd);

                void GetIconLocation(
                    [Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath,
                    int cchIconPath,
                    out int piIcon);

                void SetIconLocation(
                    [MarshalAs(UnmanagedType.LPWStr)] string pszIconPath,
                    int iIcon);

                void SetRelativePath(
                    [MarshalAs(UnmanagedType.LPWStr)] string pszPathRel,
                    int dwReserved);

                void Resolve(IntPtr hwnd, int fFlags);

                void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
            }

            /// <summary>
            /// A subdirectory of the per-user Vectorworks folder counts as a plug-in folder only
            /// when it contains a file with this name.
            /// </summary>
            private const string VectorworksPluginDirectoryDetectionFile =
                "VWPluginLibraryRoutines.h";

            private readonly IFileSystemProvider _fileSystemProvider;
            private readonly IRegistryProvider _registryProvider;
            private readonly ILogger _logger;

            public WindowsRegistration(
                IFileSystemProvider fileSystemProvider,
                IRegistryProvider registryProvider,
                ILogger logger)
            {
                // File system and registry access both go through logging proxies that share the
                // same logger.
                _fileSystemProvider = new FileSystemProviderLoggingProxy(fileSystemProvider, logger);
                _registryProvider = new RegistryProviderLoggingProxy(registryProvider, logger);
                _logger = logger;
            }

            public void Register(PluginRegistrationParameters parameters)
            {
                _logger.LogInformation(
                    "Registering Vectorworks... " +
                    (parameters.ShouldRegisterForAllUsers ? "<AllUsers>" : "<PerUser>"));
                // Unregistering first deletes each Eltador shortcut directory, so the shortcuts
                // below are recreated from scratch. An IOException while deleting is rethrown and
                // aborts registration.
                Unregister(parameters);

                // Each supported year is handled on its own. A year with no resolvable plug-in
                // folder gives an empty path list and produces only log entries.
                foreach (var version in SupportedWinVersions)
                {
                    var pluginDirectoryPaths = GetPluginDirectoryPaths(
                        parameters, version)
                        .ToArray();

                    _logger.LogInformation(
                        $"Trying to register version {version} " +
                        $"in '{string.Join(',', pluginDirectoryPaths)}'...");

                    foreach (var pluginDirectoryPath in pluginDirectoryPaths)
                    {
                        // The folder must exist before the shortcuts are saved into it.
                        _fileSystemProvider.CreateDirectory(pluginDirectoryPath);

                        var pluginFolder = parameters
                            .PathResolver
                            .GetVectorworksPluginFolder();

                        // For 2024 the two targets are <plug-in folder>\EltadorVW2024.vlb and
                        // <plug-in folder>\Eltador2024.vwr, which produce EltadorVW2024.vlb.lnk
                        // and Eltador2024.vwr.lnk in the Eltador folder.
                        foreach (var pluginFile in GetPluginFiles(version)
                                     .Select(folder => Path.Combine(pluginFolder, folder)))
                        {
                            CreateShortcut(pluginFile, pluginDirectoryPath);
                        }
                    }

                    _logger.LogInformation(
                        $"Registered version {version} " +
                        $"in '{string.Join(',', pluginDirectoryPaths)}'.");
                }

                _logger.LogInformation("Registering Vectorworks finished.");
            }

            private static IEnumerable<string> GetPluginFiles(VectorworksVersion version)
            {
                return new string[]
                {
                    $"EltadorVW{version.Year}.vlb",
                    $"Eltador{version.Year}.vwr"
                };
            }

            /// <summary>
            /// Keeps the target's full file name and appends .lnk: C:\P\Eltador2024.vwr in C:\S
            /// gives C:\S\Eltador2024.vwr.lnk.
            /// </summary>
            private string GetShortcutFilePath(
                string targetFileName,
                string shortcutDirectoryPath)
            {
                return Path.Combine(
                    shortcutDirectoryPath,
                    Path.GetFileName(targetFileName) + ".lnk");
            }

            /// <summary>
            /// Writes one .lnk file pointing at fileName into shortcutDirectory. It is virtual, so
            /// a derived class can replace the COM work. The shell link object is created and saved
            /// on a single-threaded apartment thread, inline when the caller already runs on one.
            /// </summary>
            public virtual void CreateShortcut(
                string fileName,
                string shortcutDirectory)
            {
                void CreateLinkInternal()
                {
                    try
                    {
                        // If the full path cannot be determined, the error is logged and the
                        // original string is used unchanged.
                        shortcutDirectory = Path.GetFullPath(shortcutDirectory);
                    }
                    catch (Exception exception)
                    {
                        _logger.LogException(exception,
                            "Could not determine full path for shortcut directory: \"" +
                            shortcutDirectory + "\"", LogLevel.Error);
                    }

                    var shortcutFilePath = GetShortcutFilePath(
                        fileName,
                        shortcutDirectory);
                    var targetFilePath = fileName;

                    var link = (IShellLink)new ShellLink();
                    link.SetPath(targetFilePath);

                    var file = (IPersistFile)link;
                    var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

                    // When shortcutFilePath is absolute, Path.Combine returns it unchanged and
                    // desktopPath has no effect. Only a relative shortcut directory, left over
                    // after a failed GetFullPath, ends up under the desktop folder.
                    file.Save(Path.Combine(desktopPath, shortcutFilePath), false);
                }

                // A caller already on an STA thread runs the work directly, with no extra thread.
                if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
                {
                    CreateLinkInternal();
                    return;
                }

                // An exception thrown on this thread is kept and rethrown here after the Join, as
                // it would be from the inline call.
                Exception threadException = null;
                var setupThread = new Thread(() =>
                {
                    try
                    {
                        CreateLinkInternal();
                    }
                    catch (Exception exception)
                    {
                        threadException = exception;
                    }
                });
                // The apartment state must be set before Start; after that it can no longer be
                // changed. Join makes the call synchronous, so the shortcut exists when
                // CreateShortcut returns.
                setupThread.SetApartmentState(ApartmentState.STA);
                setupThread.Start();
                setupThread.Join();
                if (threadException != null)
                {
                    // ExceptionDispatchInfo.Throw keeps the original stack trace of the worker
                    // thread's exception.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(threadException);
                }
            }

            /// <summary>
            /// Deletes every Eltador folder that GetPluginDirectoryPaths resolves for each
            /// supported year, along with the shortcuts inside it.
            /// </summary>
            public void Unregister(PluginRegistrationParameters parameters)
            {
                _logger.LogInformation(
                    "Unregistering Vectorworks... " + 
                    (parameters.ShouldRegisterForAllUsers ? "<AllUsers>" : "<PerUser>"));
                foreach (var version in SupportedWinVersions)
                {
                    var pluginDirectoryPaths = GetPluginDirectoryPaths(
                        parameters, version)
                        .ToArray();

                    _logger.LogInformation(
                        $"Trying to unregister version {version} " +
                        $"in '{string.Join(',', pluginDirectoryPaths)}'...");

                    foreach (var pluginDirectoryPath in pluginDirectoryPaths)
                    {
                        if (!_fileSystemProvider.DirectoryExists(pluginDirectoryPath))
                        {
                            continue;
                        }

                        try
                        {
                            _fileSystemProvider.DeleteDirectoryIfExists(pluginDirectoryPath);
                        }
                        catch (IOException ioException)
                        {
                            // Unlike the macOS variant, the exception is rethrown after logging.
                            // The remaining folders and years are left untouched, and Register
                            // stops before creating anything.
                            _logger.LogException(ioException);
                            throw;
                        }
                    }

                    _logger.LogInformation(
                        $"Unregistered version {version} " +
                        $"in '{string.Join(',', pluginDirectoryPaths)}'.");
                }

                _logger.LogInformation("Unregistering Vectorworks finished.");
            }

            /// <summary>
            /// Chooses the lookup by scope. Both branches return lazy sequences that open registry
            /// keys only when enumerated and close them when enumeration ends; callers here
            /// materialize the result with ToArray.
            /// </summary>
            public IEnumerable<string> GetPluginDirectoryPaths(
                PluginRegistrationParameters parameters,
                VectorworksVersion version)
            {
                if (parameters.ShouldRegisterForAllUsers)
                {
                    return TryGetPluginDirectoryPathForAllUsers(version);
                }

                return TryGetPluginDirectoryPathForCurrentUser(version);
            }

            private IEnumerable<string> TryGetPluginDirectoryPathForAllUsers(
                VectorworksVersion version)
            {
                using var localMachine = _registryProvider.GetLocalMachine();
                // A failed open yields null, and using skips disposal of a null reference. A found
                // key stays open until the iterator finishes.
                using var vectorworksInstallPathKey = localMachine.TryOpenSubKey(
                    $@"SOFTWARE\Vectorworks\Vectorworks {version.Year}\InstallPath",
                    out var key)
                    ? key
                    : null;

                if (vectorworksInstallPathKey is null)
                {
                    yield break;
                }

                // The default value is listed under the empty name. Checking the names first tells
                // a missing value, which is logged, apart from a present one.
                if (!vectorworksInstallPathKey.GetValueNames().Any(name => name == string.Empty))
                {
                    _logger.LogWarning(
                        "(Default) value does not exist in " +
                        $"'{vectorworksInstallPathKey.GetPath()}'.");
                    yield break;
                }

                // The direct cast throws InvalidCastException if the default value is not a
                // string.
                var directory = (string)vectorworksInstallPathKey
                    .GetValue(string.Empty);

                // For example, an InstallPath of C:\Program Files\Vectorworks 2024 gives
                // C:\Program Files\Vectorworks 2024\Plug-ins\Eltador.
                yield return Path.Combine(directory, "Plug-ins", "Eltador");
            }

            /// <summary>
            /// Per-user settings live under a key named with the CAD version rather than the year:
            /// 2024 maps to 2024 - 1995 = 29, so the key is Vectorworks 29. The key itself is
            /// searched first, then each of its subkeys, for a General\User Folder setting, and
            /// every match adds paths.
            /// </summary>
            private IEnumerable<string> TryGetPluginDirectoryPathForCurrentUser(
                VectorworksVersion version)
            {
                using var currentUser = _registryProvider.GetCurrentUser();
                using var vectorworksUserKey = currentUser.TryOpenSubKey(
                    $@"Software\Nemetschek\Vectorworks {version.CadVersion}",
                    out var key)
                    ? key
                    : null;

                if (vectorworksUserKey is null)
                {
                    yield break;
                }

                foreach (var legacyPluginPath 
                         in TryGetPluginDirectoryPathForLocalization(vectorworksUserKey))
                {
                    yield return legacyPluginPath;
                }

                // Each subkey is treated as a localization entry, and subkeys that cannot be
                // opened are skipped.
                foreach (var localizationKeyName in vectorworksUserKey.GetSubKeyNames())
                {
                    using var vectorworksLocalizationKey = vectorworksUserKey
                        .TryOpenSubKey(localizationKeyName, out var localizedKey)
                        ? localizedKey 
                        : null;

                    if (vectorworksLocalizationKey is null)
                    {
                        continue;
                    }

                    foreach (var pluginPath 
                             in TryGetPluginDirectoryPathForLocalization(vectorworksLocalizationKey))
                    {
                        yield return pluginPath;
                    }
                }
            }

            /// <summary>
            /// Reads User Folder from the General subkey and yields one Eltador path per
            /// subdirectory of that folder that holds the detection file. A missing General key or
            /// user folder ends the sequence quietly; only a missing User Folder value is logged.
            /// </summary>
            private IEnumerable<string> TryGetPluginDirectoryPathForLocalization(
                IRegistryKey vectorworksLocalizationKey)
            {
                using var generalKey = vectorworksLocalizationKey.TryOpenSubKey(
                    "General", 
                    out var key) ? key : null;

                if (generalKey is null)
                {
                    yield break;
                }

                if (!Array.Exists(generalKey.GetValueNames(), name => name == "User Folder"))
                {
                    _logger.LogWarning(
                        "User Folder value does not exist in '" +
                        $"{generalKey.GetPath()}'.");
                    yield break;
                }

                // The direct cast throws InvalidCastException if User Folder is not a string.
                var userDirectory = (string)generalKey.GetValue("User Folder");

                if (!_fileSystemProvider.DirectoryExists(userDirectory))
                {
                    yield break;
                }

                // A sub directory counts as a plug-in folder only if it contains the detection
                // header file. Each matching directory yields its own Eltador folder, so several
                // paths can come back for one version.
                foreach (var directory in _fileSystemProvider.GetDirectories(userDirectory))
                {
                    var legacyPluginDirectoryPath = Path.Combine(
                        userDirectory,
                        directory,
                        VectorworksPluginDirectoryDetectionFile);

                    if (_fileSystemProvider.Exists(legacyPluginDirectoryPath))
                    {
                        yield return Path.Combine(
                            userDirectory,
                            directory,
                            "Eltador");
                    }
                }
            }
        }

        #endregion

        #region Types

        /// <summary>
        /// A version is identified by its calendar year only: record equality and all four ordering
        /// operators compare Year. The operators read Year from both operands, so a null operand
        /// throws NullReferenceException.
        /// </summary>
        public record VectorworksVersion(int Year)
        {
            private const int CadVersionYearOffset = 1995;

            /// <summary>
            /// The CAD version is used in per-user registry key names and read from macOS version
            /// strings. 2024 gives 29, and FromCadVersion(29) gives back 2024.
            /// </summary>
            public int CadVersion => Year - CadVersionYearOffset;

            public static VectorworksVersion FromCadVersion(int cadVersion)
            {
                return new VectorworksVersion(
                    cadVersion + CadVersionYearOffset);
            }

            public static bool operator >(VectorworksVersion lhs, VectorworksVersion rhs)
            {
                return lhs.Year > rhs.Year;
            }

            public static bool operator >=(VectorworksVersion lhs, VectorworksVersion rhs)
            {
                return lhs.Year >= rhs.Year;
            }

            public static bool operator <(VectorworksVersion lhs, VectorworksVersion rhs)
            {
                return lhs.Year < rhs.Year;
            }

            public static bool operator <=(VectorworksVersion lhs, VectorworksVersion rhs)
            {
                return lhs.Year <= rhs.Year;
            }

            /// <summary>
            /// Used in log messages, giving text such as Vectorworks 2024.
            /// </summary>
            public override string ToString()
            {
                return $"Vectorworks {Year}";
            }
        }

        /// <summary>
        /// Executable holds the application path value on macOS and the built .exe path on Windows.
        /// </summary>
        public record DetectedCadInstallation(
            VectorworksVersion Version,
            string Executable)
        {
            /// <summary>
            /// Converts to the shared installation type with a fixed name and the year as text,
            /// such as 2024, for callers that use ICadDetection.
            /// </summary>
            public PluginRegistration.DetectedCadInstallation ToPluginRegistation()
            {
                return new PluginRegistration.DetectedCadInstallation()
                {
                    Name = "Vectorworks",
                    Version = Version.Year.ToString(),
                    FilePath = Executable
                };
            }
        }

        #endregion
    }
}
