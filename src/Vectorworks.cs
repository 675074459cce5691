/*
 * Installs and removes a plug-in for each Vectorworks year from MinVersion to MaxVersion by
 * finding plug-in folders per version and placing files in them. A platform registration class
 * (Windows or macOS) first unregisters. It then asks its GetPluginPaths for RegisterTarget pairs
 * of version and folder, and for each target it creates a Eltador folder, copies a per-year
 * credential resource for 2026 and later, links or copies the native plug-in files, and writes a
 * JSON file pointing at the managed plug-in DLL. Per-user folders come from registry values on
 * Windows and from the Application Support tree on macOS. All-user folders come from HKLM on
 * Windows and, on macOS, from installations reported by an ICadDetection. File-system and registry
 * calls pass through logging proxies built in the constructors, and the detection and path methods
 * are lazy iterators, so their work and logging happen only as callers enumerate them.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;
using Claunia.PropertyList;
using Eltador.FileSystem;
using Eltador.PluginRegistration.Logging;
using Eltador.Registry;
using File = System.IO.File;
using OperatingSystem = System.OperatingSystem;
using Path = System.IO.Path;
using StringSplitOptions = System.StringSplitOptions;

namespace Eltador.PluginRegistration;

public static class Vectorworks
{
    /// <summary>
    /// Builds one version per year from from.Year through to.Year inclusive: for 2024 and 2026 the
    /// count is 2026 - 2024 + 1 = 3, giving 2024, 2025 and 2026. If to is earlier than from, the
    /// count is negative and Enumerable.Range throws.
    /// </summary>
    private static VectorworksVersion[] GetVersionRange(VectorworksVersion from, VectorworksVersion to)
    {
        int versionsCount = to.Year - from.Year + 1;
        return [.. Enumerable.Range(from.Year, versionsCount).Select(year => new VectorworksVersion(year))];
    }

    /// <summary>
    /// Inclusive year bounds. The Win and Mac aliases below let each platform's range change
    /// separately, and both detection classes also use the Min values to skip older installations.
    /// </summary>
    private static readonly VectorworksVersion MinVersion = new VectorworksVersion(2024);
    private static readonly VectorworksVersion MaxVersion = new VectorworksVersion(2026);

    private static readonly VectorworksVersion MinWinVersion = MinVersion;
    private static readonly VectorworksVersion MaxWinVersion = MaxVersion;
    private static readonly VectorworksVersion MinMacVersion = MinVersion;
    private static readonly VectorworksVersion MaxMacVersion = MaxVersion;

    /// <summary>
    /// Credential files are written only for this year and later; with MaxVersion at 2026 the
    /// credential arrays hold just 2026.
    /// </summary>
    private static readonly VectorworksVersion StartingCredentialFileVersion = new VectorworksVersion(2026);

    /// <summary>
    /// Computed once at type initialisation and relies on the Min/Max fields above already being
    /// set. Static initialisers run in textual order, so moving these lines above those fields
    /// would pass null into GetVersionRange.
    /// </summary>
    internal static readonly VectorworksVersion[] SupportedWinVersions = GetVersionRange(MinWinVersion, MaxWinVersion);
    internal static readonly VectorworksVersion[] SupportedMacVersions = GetVersionRange(MinMacVersion, MaxMacVersion);
    internal static readonly VectorworksVersion[] SupportedWinCredentialFileVersions = GetVersionRange(StartingCredentialFileVersion, MaxWinVersion);
    internal static readonly VectorworksVersion[] SupportedMacCredentialFileVersions = GetVersionRange(StartingCredentialFileVersion, MaxMacVersion);

    /// <summary>
    /// Serialized with default System.Text.Json options, so the file holds one property named
    /// EltadorDllLocation with the full path of the managed plug-in DLL.
    /// </summary>
    public record ConfigurationJson
    {
        public required string EltadorDllLocation { get; init; }
    }

    /// <summary>
    /// Shared base for both platforms: it holds the wrapped file system and the logger, and
    /// provides the file-placement steps that the derived Register implementations call in
    /// sequence.
    /// </summary>
    public abstract class VectorworksRegistration : IPluginRegistration
    {
        /// <summary>
        /// One place to install into: a version and the folder found for it. On Windows PluginsPath
        /// already ends in the Eltador folder; on macOS it is the Plug-ins folder in which a
        /// Eltador subfolder is created.
        /// </summary>
        public record RegisterTarget(VectorworksVersion Version, string PluginsPath)
        {
            public override string ToString()
            {
                // Uses CadVersion, so 2026 prints as VW31.
                return $"{PluginsPath} for VW{Version.CadVersion}";
            }
        }

        public record DetectionFileName(string FileName, bool IsDirectory);

        /// <summary>
        /// Name the credential resource gets on disk; it is the same for every year, so each
        /// Eltador folder holds one such file.
        /// </summary>
        public const string FinalCredentialsFileName = "CredentialsEltador.vst";
        public const string VectorworksEltadorConfigurationFileName = "VectorworksEltadorConfiguration.json";
        internal const string VectorworksPluginFileName = "Eltador.Vectorworks.Plugin.dll";
        /// <summary>
        /// Windows extended-length path prefix. It lifts the MAX_PATH limit and turns off path
        /// normalisation, so any path given it needs to be absolute.
        /// </summary>
        private const string WindowsIgnoreMaxPathPrefix = @"\\?\";

        //This is the string for the name of the resource credential file in the exe, not the actual file on disk
        protected static string GetResourceCredentialFileName(VectorworksVersion version)
        {
            // For 2026 this is Vectorworks.CredentialsEltador2026.vst.
            return $"Vectorworks.CredentialsEltador{version.Year}.vst";
        }

        /// <summary>
        /// Directory the configuration JSON is written to: the Eltador folder itself on Windows,
        /// and the bundle's Contents/MacOS folder on macOS.
        /// </summary>
        protected abstract string GetPathForConfigurationJson(string eltadorPluginDirectory, VectorworksVersion version);

        protected readonly IFileSystemProvider FileSystemProvider;
        protected readonly ILogger Logger;

        /// <summary>
        /// Wraps the given provider in a logging proxy, so every file operation done through
        /// FileSystemProvider, including those in derived classes, goes to the same logger.
        /// </summary>
        protected VectorworksRegistration(IFileSystemProvider fileSystemProvider, ILogger logger)
        {
            FileSystemProvider = new FileSystemProviderLoggingProxy(fileSystemProvider, logger);
            Logger = logger;
        }

        public abstract void Register(PluginRegistrationParameters parameters);

        /// <summary>
        /// Reads the per-year credential resource embedded in the executable and writes it as
        /// CredentialsEltador.vst into the given folder. When the resource is missing, only an
        /// error is logged and registration carries on without the file.
        /// </summary>
        protected void CopyCredentialFile(string pluginDirectoryPath, VectorworksVersion version)
        {
            string resourceCredentialFileName = GetResourceCredentialFileName(version);
            if (ResourceManager.TryReadResourceBytes(resourceCredentialFileName, out byte[] contents, Logger))
            {
                FileSystemProvider.WriteAllBytes(Path.Combine(pluginDirectoryPath, FinalCredentialsFileName), contents);
            }
            else
            {
                Logger.LogError($"Could not find the credential file resource '{resourceCredentialFileName}' for Vectorworks {version.Year}.");
            }
        }

        public abstract void Unregister(PluginUnregistrationParameters parameters);

        /// <summary>
        /// Callers create the target folder before calling this: Windows creates the Eltador
        /// folder, and macOS creates Contents/MacOS in CreateLinkForLibraryFile.
        /// </summary>
        protected void CreateVectorworksEltadorConfigurationJson(string eltadorPluginPath, string eltadorDllPluginFolder, VectorworksVersion version)
        {
            string path = GetPathForConfigurationJson(eltadorPluginPath, version);
            // The DLL path is built from the folder the caller passes, so on Windows it carries
            // whatever form GetShortPathName returned.
            string vectorworksDLLFilePath = Path.Combine(eltadorDllPluginFolder, VectorworksPluginFileName);

            ConfigurationJson configurationJson = new ConfigurationJson { EltadorDllLocation = vectorworksDLLFilePath };
            string json = JsonSerializer.Serialize(configurationJson);

            FileSystemProvider.WriteAllText(Path.Combine(path, VectorworksEltadorConfigurationFileName), json);
        }

        /// <summary>
        /// Places a hard link named after the original file inside whereToPlaceIt and returns
        /// whether the provider managed it; callers fall back to CopyFile on false.
        /// </summary>
        protected bool TryCreateHardLinkToFile(string whereToPlaceIt, string originalFilePath)
        {
            string targetFilePath = Path.Combine(whereToPlaceIt, Path.GetFileName(originalFilePath));
            // On Windows both paths get the extended-length prefix, so deep plug-in folders do not
            // hit the path length limit.
            if (OperatingSystem.IsWindows())
            {
                targetFilePath = WindowsIgnoreMaxPathPrefix + targetFilePath;
                originalFilePath = WindowsIgnoreMaxPathPrefix + originalFilePath;
            }

            return FileSystemProvider.CreateFileHardLink(targetFilePath, originalFilePath);
        }

        /// <summary>
        /// Copies with overwrite enabled, so a leftover file of the same name is replaced.
        /// </summary>
        protected void CopyFile(string originalFilePath, string whereToPlaceIt)
        {
            string targetFilePath = Path.Combine(whereToPlaceIt, Path.GetFileName(originalFilePath));
            FileSystemProvider.Copy(originalFilePath, targetFilePath, true);
        }

        //Overriding this in derived classes because Win/Mac paths are different
        public abstract IEnumerable<RegisterTarget> GetPluginPaths(bool allUsers, params VectorworksVersion[] versions);

        /// <summary>
        /// Comma-joined target list for log lines; an empty array yields an empty string.
        /// </summary>
        protected static string FormatRegisterTarget(RegisterTarget[] targets)
        {
            return string.Join(',', targets.Select(t => t.ToString()));
        }

        /// <summary>
        /// Finds the plug-in folder inside an installation directory. The first pass looks for an
        /// immediate subfolder named Plug-Ins in any letter case. Otherwise it takes the first
        /// subfolder whose direct children include any of the detection names.
        /// </summary>
        protected bool TryGetAllUserPluginDirectory(string installationPath, DetectionFileName[] detections, out string? pluginsDirectoryPath)
        {
            string[] subDirectories = FileSystemProvider.GetDirectories(installationPath);

            foreach (string subPath in subDirectories)
            {
                if (Path.GetFileName(subPath).Equals(@"Plug-Ins", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.LogInformation("Found default plugins directory: '" + subPath + "'");
                    pluginsDirectoryPath = subPath;
                    return true;
                }
            }

            // The friendly name is configurable on Vectorworks.
            foreach (string subPath in subDirectories)
            {
                //Sub folders intentionally omitted to save a bit of performance
                foreach (string item in FileSystemProvider.GetDirectories(subPath).Concat(FileSystemProvider.GetFiles(subPath, "*", SearchOption.TopDirectoryOnly)))
                {
                    string fileName = Path.GetFileName(item);
                    // Matching is by name only and ignores case; the IsDirectory flag is not
                    // consulted, so a file or folder with a listed name counts. The first
                    // subfolder in GetDirectories order that has a match wins.
                    DetectionFileName? detection = detections.FirstOrDefault(d => fileName.Equals(d.FileName, StringComparison.OrdinalIgnoreCase));
                    if (detection is not null)
                    {
                        Logger.LogInformation($"Found non-default plugins directory: '{subPath}' by detecting '{detection.FileName}'");
                        pluginsDirectoryPath = subPath;
                        return true;
                    }
                }
            }

            // Neither pass matched, so the caller skips this installation.
            pluginsDirectoryPath = null;
            return false;
        }
    }

    /// <summary>
    /// Versions are identified by release year alone; record equality and the comparison operators
    /// both use Year only.
    /// </summary>
    public record VectorworksVersion(int Year)
    {
        private const int CadVersionYearOffset = 1995;
        /// <summary>
        /// Internal version number derived from the year, for example 2026 - 1995 = 31.
        /// FromCadVersion is the inverse, so 31 maps back to 2026.
        /// </summary>
        public int CadVersion => Year - CadVersionYearOffset;

        public static VectorworksVersion FromCadVersion(int cadVersion)
        {
            return new VectorworksVersion(cadVersion + CadVersionYearOffset);
        }

        public static bool operator >(VectorworksVersion lhs, VectorworksVersion rhs) => lhs.Year > rhs.Year;
        public static bool operator >=(VectorworksVersion lhs, VectorworksVersion rhs) => lhs.Year >= rhs.Year;
        public static bool operator <(VectorworksVersion lhs, VectorworksVersion rhs) => lhs.Year < rhs.Year;
        public static bool operator <=(VectorworksVersion lhs, VectorworksVersion rhs) => lhs.Year <= rhs.Year;

        public override string ToString()
        {
            return $"Vectorworks {Year}";
        }
    }

    /// <summary>
    /// macOS registration. It builds a Eltador folder holding a mirrored .vwlibrary bundle, a
    /// mirrored .vwr resource folder, the credential file and the configuration JSON.
    /// </summary>
    [SupportedOSPlatform("osx")]
    public class MacRegistration : VectorworksRegistration
    {
        private const string MacOsFolderName = "MacOS";
        private readonly ICadDetection _macDetection;

        public MacRegistration(IFileSystemProvider fileSystemProvider, ILogger logger, ICadDetection macDetection)
            : base(fileSystemProvider, logger)
        {
            _macDetection = macDetection;
        }

        /// <summary>
        /// Clears earlier installs in both per-user and all-user folders, then installs into each
        /// target for every supported Mac version. Switching between per-user and all-user mode
        /// therefore leaves only the new install.
        /// </summary>
        public override void Register(PluginRegistrationParameters parameters)
        {
            Logger.LogInformation("Registering Vectorworks... " + (parameters.ShouldRegisterForAllUsers ? "<AllUsers>" : "<PerUser>"));

            Unregister(new PluginUnregistrationParameters(parameters.PathResolver, UnregisterCurrentUserOnly: false));

            // GetPluginPaths is lazy, so folder lookups and detection run here, after the
            // unregister above has deleted the old Eltador folders.
            foreach (RegisterTarget target in GetPluginPaths(parameters.ShouldRegisterForAllUsers, SupportedMacVersions))
            {
                (VectorworksVersion version, string pluginsDirectoryPath) = target;
                Logger.LogInformation($"Trying to register version '{version}' in '{pluginsDirectoryPath}'...");

                // <PluginsDir>/<Eltador>
                string eltadorPluginPath = Path.Combine(pluginsDirectoryPath, "Eltador");
                FileSystemProvider.CreateDirectory(eltadorPluginPath);

                // Only 2026 and later get a credential file.
                if (version >= StartingCredentialFileVersion)
                {
                    CopyCredentialFile(eltadorPluginPath, version);
                }

                string nativePluginFolderPath = parameters.PathResolver.GetVectorworksNativePluginFolder();
                // Must run before the JSON step below, because the JSON is written into the MacOS
                // folder of the bundle this creates.
                CreateLinkForLibraryFile(nativePluginFolderPath, version, eltadorPluginPath);

                string eltadorDllPluginFolder = parameters.PathResolver.GetVectorworksPluginFolder();
                CreateVectorworksEltadorConfigurationJson(eltadorPluginPath, eltadorDllPluginFolder, version);


                Logger.LogInformation($"Registered version '{version}' in '{pluginsDirectoryPath}'.");
            }

            Logger.LogInformation("Registering Vectorworks finished.");
        }

        /// <summary>
        /// For 2026 this gives &lt;Eltador&gt;/EltadorVW2026.vwlibrary/Contents/MacOS, the folder
        /// that also holds the linked executable.
        /// </summary>
        protected override string GetPathForConfigurationJson(string eltadorPluginDirectory, VectorworksVersion version)
        {
            string vwLibraryFileName = GetVwLibraryFileName(version);
            return Path.Combine(Path.Combine(Path.Combine(eltadorPluginDirectory, vwLibraryFileName), @"Contents"), MacOsFolderName);
        }

        /// <summary>
        /// Rebuilds the shipped bundle inside the Eltador folder instead of linking the bundle
        /// directory as a whole. Every file becomes a symbolic link to the original, except in the
        /// MacOS folder, where the only entry placed is the EltadorVW&lt;Year&gt; executable as a
        /// hard link or copy. The .vwr resource folder is then mirrored again beside the bundle.
        /// </summary>
        private void CreateLinkForLibraryFile(string nativePluginFolderPath, VectorworksVersion version, string eltadorPluginDirectory)
        {
            string filename = GetVwLibraryFileName(version);

            string destinationPath = Path.Combine(eltadorPluginDirectory, filename, "Contents");
            string targetExecutablePath = Path.Combine(destinationPath, MacOsFolderName);
            FileSystemProvider.CreateDirectory(targetExecutablePath);

            string nativeLibraryPath = Path.Combine(nativePluginFolderPath, filename);

            string eltadorVwLibraryContents = Path.Combine(nativeLibraryPath, "Contents");
            // CopyDirectory skips every folder named MacOS, so this mirror places nothing in
            // targetExecutablePath; only the executable below and the JSON written later end up
            // there.
            CopyDirectory(eltadorVwLibraryContents, destinationPath);

            // For 2026 the source is
            // <native>/EltadorVW2026.vwlibrary/Contents/MacOS/EltadorVW2026.
            string libraryFileSourcePath = Path.Combine(Path.Combine(eltadorVwLibraryContents, MacOsFolderName), $"EltadorVW{version.Year}");
            if (!TryCreateHardLinkToFile(targetExecutablePath, libraryFileSourcePath))
            {
                Logger.LogWarning($"Could not create hard link for '{libraryFileSourcePath}' in '{targetExecutablePath}'.Falling back to copy.");
                CopyFile(libraryFileSourcePath, targetExecutablePath);
            }

            // Copy the Eltador VW resource directory to the Eltador directory.
            // The Eltador VW resource directory contains the Eltador VW files.
            string vwrDirectoryName = GetVwrDirectoryName(version);
            string eltadorVwPluginDirectory = Path.Combine(eltadorPluginDirectory, vwrDirectoryName);
            // Contents/Resources was already mirrored inside the bundle above; this second mirror
            // also places the same .vwr folder directly in the Eltador folder.
            string eltadorVwResourceDirectory = Path.Combine(nativeLibraryPath, "Contents", "Resources", vwrDirectoryName);

            FileSystemProvider.CreateDirectory(eltadorVwPluginDirectory);
            CopyDirectory(eltadorVwResourceDirectory, eltadorVwPluginDirectory);
        }

        /// <summary>
        /// Recursively mirrors a directory tree. Files at each level become symbolic links to the
        /// source files, and subfolders are created as real folders, skipping any folder named
        /// MacOS at any depth.
        /// </summary>
        private void CopyDirectory(string sourceDirectoryPath, string targetDirectoryPath)
        {
            // Create symbolic links for all files in the directory,
            foreach (string file in FileSystemProvider.GetFiles(sourceDirectoryPath, "*", SearchOption.TopDirectoryOnly))
            {
                string relativePath = Path.GetRelativePath(sourceDirectoryPath, file);
                string targetPath = Path.Combine(targetDirectoryPath, relativePath);

                FileSystemProvider.CreateSymbolicLink(targetPath, file);
            }

            // and recursively copy/create the directories.
            foreach (string subDirectory in FileSystemProvider.GetDirectories(sourceDirectoryPath).Where(d => !Path.GetFileName(d).Equals(MacOsFolderName, StringComparison.OrdinalIgnoreCase)))
            {
                string relativePath = Path.GetRelativePath(sourceDirectoryPath, subDirectory);
                string targetPath = Path.Combine(targetDirectoryPath, relativePath);
                FileSystemProvider.CreateDirectory(targetPath);

                // Combining the source path with the relative path gives back subDirectory itself.
                CopyDirectory(Path.Combine(sourceDirectoryPath, relativePath), targetPath);
            }
        }

        /// <summary>
        /// Deletes the Eltador folder under each per-user target and, unless only the current user
        /// is requested, under each all-user target too. An IOException on one folder is logged and
        /// swallowed, so the remaining targets are still processed.
        /// </summary>
        public override void Unregister(PluginUnregistrationParameters parameters)
        {
            void UnregisterVersionInPath(IEnumerable<RegisterTarget> targets)
            {
                foreach (RegisterTarget target in targets)
                {
                    (VectorworksVersion version, string pluginsDirectoryPath) = target;

                    Logger.LogInformation($"Trying to unregister version '{version}' in '{pluginsDirectoryPath}'...");

                    string eltadorPluginPath = Path.Combine(pluginsDirectoryPath, "Eltador");
                    // Only existing folders are touched and logged, so versions that were never
                    // installed produce no output.
                    if (FileSystemProvider.DirectoryExists(eltadorPluginPath))
                    {
                        try
                        {
                            FileSystemProvider.DeleteDirectoryIfExists(eltadorPluginPath);
                        }
                        catch (IOException e)
                        {
                            Logger.LogException(e);
                        }

                        Logger.LogInformation($"Unregistered version '{version}' in '{pluginsDirectoryPath}'.");
                    }
                }
            }

            Logger.LogInformation("Unregistering Vectorworks... " + (parameters.UnregisterCurrentUserOnly ? "<PerUser>" : "<AllUsers>") + ".");

            // Check per user plugins folder
            IEnumerable<RegisterTarget> pluginPaths = GetPluginPaths(false, SupportedMacVersions);
            UnregisterVersionInPath(pluginPaths);

            if (parameters.UnregisterCurrentUserOnly)
            {
                Logger.LogInformation($"Unregistering Vectorworks finished.");
                return;
            }

            // Check all users plugins folder
            pluginPaths = GetPluginPaths(true, SupportedMacVersions);
            UnregisterVersionInPath(pluginPaths);

            Logger.LogInformation($"Unregistering Vectorworks finished.");
        }

        /// <summary>
        /// For 2026 this is EltadorVW2026.vwlibrary, the bundle name used both in the native
        /// folder and in the Eltador folder.
        /// </summary>
        private static string GetVwLibraryFileName(VectorworksVersion version)
        {
            return $"EltadorVW{version.Year}.vwlibrary";
        }

        /// <summary>
        /// For 2026 this is Eltador2026.vwr.
        /// </summary>
        private static string GetVwrDirectoryName(VectorworksVersion version)
        {
            return $"Eltador{version.Year}.vwr";
        }

        /// <summary>
        /// Per-user targets come from fixed folders in the home directory and all-user targets from
        /// detected installations; both are produced lazily.
        /// </summary>
        public override IEnumerable<RegisterTarget> GetPluginPaths(bool allUsers, params VectorworksVersion[] versions)
        {
            if (allUsers)
            {
                return GetPluginPathsForAllUsers(versions);
            }

            return GetPluginPathsForUser(versions);
        }

        /// <summary>
        /// Yields ~/Library/Application Support/Vectorworks/&lt;Year&gt;/Plug-ins for each version
        /// whose folder already exists. A missing folder is skipped, never created, so that version
        /// gets no per-user install.
        /// </summary>
        private IEnumerable<RegisterTarget> GetPluginPathsForUser(VectorworksVersion[] versions)
        {
            // DoNotVerify returns the home path without checking that it exists.
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify);
            foreach (VectorworksVersion version in versions)
            {
                string vwPluginPath = Path.Combine(userProfile,
                    "Library",
                    "Application Support",
                    "Vectorworks",
                    version.Year.ToString(),
                    "Plug-ins");
                if (FileSystemProvider.DirectoryExists(vwPluginPath))
                {
                    yield return new RegisterTarget(version, vwPluginPath);
                }
            }
        }

        /// <summary>
        /// Names that mark a renamed plug-in folder on macOS, where libraries are .vwlibrary
        /// bundles. TryGetAllUserPluginDirectory compares them case-insensitively with the entries
        /// of each installation subfolder.
        /// </summary>
        public static readonly DetectionFileName[] AllUserPluginDirectoryDetection =
        [
            new DetectionFileName(FileName: "Plug-In Support.vwlibrary", IsDirectory: true),
            new DetectionFileName(FileName: "Resize.vwlibrary", IsDirectory: true),
            new DetectionFileName(FileName: "Pflanze CW.vwlibrary", IsDirectory: true),
            new DetectionFileName(FileName: "Shaft.vso", IsDirectory: false),
            new DetectionFileName(FileName: "Shaft - 3D.vso", IsDirectory: false),
            new DetectionFileName(FileName: "Support.vwlibrary", IsDirectory: true),
            new DetectionFileName(FileName: "Table.vso", IsDirectory: false),
            new DetectionFileName(FileName: "Thrust Bearing.vso", IsDirectory: false),
            new DetectionFileName(FileName: "Toilet Stall.vso", IsDirectory: false),
            new DetectionFileName(FileName: "VGS_DirectLink.vwlibrary", IsDirectory: true),
            new DetectionFileName(FileName: "Woodruff Key.vso", IsDirectory: false),
            new DetectionFileName(FileName: "Worm.vso", IsDirectory: false),
        ];

        /// <summary>
        /// Maps each detected installation to a supported version by comparing its Version string
        /// with the year text, and skips anything not in versions. It then looks for the plug-in
        /// folder in the directory holding the application and skips installations where none is
        /// found.
        /// </summary>
        private IEnumerable<RegisterTarget> GetPluginPathsForAllUsers(VectorworksVersion[] versions)
        {
            IEnumerable<DetectedCadInstallation> foundCads = _macDetection.FindInstalledCads();
            foreach (DetectedCadInstallation installedCad in foundCads)
            {
                int foundIndex = Array.FindIndex(versions, v => v.Year.ToString() == installedCad.Version);
                if (foundIndex == -1)
                {
                    Logger.LogDebug($"Skipped '{installedCad.Version}' since it is not contained in supported versions.");
                    continue;
                }

                // Combining with .. and normalising with GetFullPath gives the parent of the
                // application path, so /A/B/App.app becomes /A/B.
                string installationDirectory = Path.GetFullPath(Path.Combine(installedCad.FilePath, ".."));
                if (!TryGetAllUserPluginDirectory(installationDirectory, AllUserPluginDirectoryDetection, out string? pluginsPath))
                {
                    continue;
                }

                yield return new RegisterTarget(versions[foundIndex], pluginsPath);
            }
        }
    }

    /// <summary>
    /// Finds Vectorworks applications in the system application list and reports each one of at
    /// least MinMacVersion. There is no upper bound here; callers match the results against their
    /// own supported versions.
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
            // Materialised once because the list is used both for the log line and for the
            // filtering below.
            NSDictionary[] applications = MacTools.ListApplications(_logger).ToArray();

            string applicationListString = string.Join(",", applications.Select(a => (string)(NSString)a["_name"]));
            _logger.LogDebug("Installed Applications:\n" + applicationListString);

            // Only entries whose _name is exactly Vectorworks, compared case-sensitively, are
            // considered.
            foreach (NSDictionary app in applications.Where(e => (string)(NSString)e["_name"] == "Vectorworks"))
            {
                string name = (string)(NSString)app["_name"];
                string versionString = (string)(NSString)app["version"];

                // Takes the text before the first space, parses it as a dotted version and
                // converts its major part with the 1995 offset, so 31.0.2 followed by a build note
                // gives 31 and therefore year 2026. If that text is not a dotted version,
                // Version.Parse throws, which ends the enumeration.
                VectorworksVersion version = VectorworksVersion.FromCadVersion(Version.Parse(versionString.Split(' ', 2, StringSplitOptions.None)[0]).Major);
                string path = (string)(NSString)app["path"];

                if (version < MinMacVersion)
                {
                    _logger.LogDebug($"Skipped: {name} {version.Year} ({versionString}) '{path}'.");
                    continue;
                }

                _logger.LogDebug($"Detected: {name} {version.Year} ({versionString}) '{path}'.");
                // Version is the year as text, which GetPluginPathsForAllUsers compares with
                // Year.ToString(). FilePath is the application path whose parent folder is
                // searched for plug-ins.
                yield return new DetectedCadInstallation
                {
                    Name = "Vectorworks",
                    Version = version.Year.ToString(),
                    FilePath = (string)(NSString)app["path"],
                };
            }

            _logger.LogDebug("Detecting Vectorworks installations finished.");
        }
    }

    /// <summary>
    /// Reads installations from the subkeys of HKLM\SOFTWARE\Vectorworks.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class WindowsDetection : ICadDetection
    {
        private readonly IRegistryProvider _registryProvider;
        private readonly ILogger _logger;

        public WindowsDetection(IRegistryProvider registryProvider, ILogger logger)
        {
            // Registry access goes through a logging proxy, just as file access does in the
            // registration classes.
            _registryProvider = new RegistryProviderLoggingProxy(registryProvider, logger);
            _logger = logger;
        }

        public IEnumerable<DetectedCadInstallation> FindInstalledCads()
        {
            _logger.LogDebug("Detecting Vectorworks installations...");

            IRegistryKey machineKey = _registryProvider.GetLocalMachine();

            // Without the root key there is nothing to detect. The finished message is logged here
            // because the one at the end is not reached.
            if (!machineKey.TryOpenSubKey(@"SOFTWARE\Vectorworks", out IRegistryKey? vectorworksKey))
            {
                _logger.LogDebug("Detecting Vectorworks installations finished.");
                yield break;
            }

            using (vectorworksKey)
            {
                foreach (string subKeyName in vectorworksKey.GetSubKeyNames())
                {
                    if (!subKeyName.StartsWith("Vectorworks"))
                    {
                        _logger.LogDebug($"{subKeyName} sub key skipped, it does not start with Vectorworks in '{vectorworksKey.GetPath()}'.");
                        continue;
                    }

                    // Subkeys are expected as Vectorworks, a space and the year, so for
                    // Vectorworks 2025 the second whitespace-separated token gives 2025. A subkey
                    // with no second token, or one that is not an integer, is skipped.
                    if (subKeyName.Split() is not [_, var yearText, ..] || !int.TryParse(yearText, out int year))
                    {
                        continue;
                    }

                    VectorworksVersion version = new VectorworksVersion(year);
                    if (version < MinWinVersion)
                    {
                        _logger.LogDebug($"{subKeyName} sub key skipped, version {version.Year} in '{vectorworksKey.GetPath()}'.");
                        continue;
                    }

                    // Version subkeys without an InstallPath child are skipped without logging.
                    if (!vectorworksKey.TryOpenSubKey(subKeyName + @"\InstallPath", out IRegistryKey? installPathKey))
                    {
                        continue;
                    }

                    using (installPathKey)
                    {
                        // GetValue(null) reads the key's default value, which must be a string
                        // holding the install folder.
                        if (installPathKey.GetValue(null) is not string defaultValue)
                        {
                            _logger.LogWarning($"(Default) value is not a string in '{installPathKey.GetPath()}'.");
                            continue;
                        }

                        _logger.LogInformation($"Detected: Vectorworks {version.Year} ({subKeyName}) '{defaultValue}'.");

                        // For 2025 the reported file is <install folder>\Vectorworks2025.exe.
                        yield return new DetectedCadInstallation("Vectorworks", version.Year.ToString(), Path.Combine(defaultValue, $"Vectorworks{version.Year}.exe"));
                    }
                }
            }

            _logger.LogDebug("Detecting Vectorworks installations finished.");
        }
    }

    /// <summary>
    /// Windows registration. Each target is a Eltador folder inside a per-user or all-user
    /// Vectorworks user folder, filled with the credential file, the configuration JSON, and hard
    /// links or copies of the native .vlb and .vwr files.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class WindowsRegistration : VectorworksRegistration, IPluginRegistration
    {
        /// <summary>
        /// A folder inside the configured user folder counts as a plug-in folder only if it
        /// contains this file.
        /// </summary>
        public const string PerUserPluginDirectoryDetectionFile = @"VWPluginLibraryRoutines.h";
        private readonly RegistryProviderLoggingProxy _registryProvider;

        /// <summary>
        /// Native files placed for a year, for example EltadorVW2026.vlb and Eltador2026.vwr,
        /// looked up in the native plug-in folder.
        /// </summary>
        private static IEnumerable<string> GetPluginFiles(VectorworksVersion version)
        {
            return [$"EltadorVW{version.Year}.vlb", $"Eltador{version.Year}.vwr"];
        }

        public WindowsRegistration(IFileSystemProvider fileSystemProvider, IRegistryProvider registryProvider, ILogger logger)
            : base(fileSystemProvider, logger)
        {
            _registryProvider = new RegistryProviderLoggingProxy(registryProvider, logger);
        }

        /// <summary>
        /// Clears only the current user's earlier installs, then for each supported version
        /// resolves its targets in the requested scope and registers into each one. A version with
        /// no targets just logs an empty list.
        /// </summary>
        public override void Register(PluginRegistrationParameters parameters)
        {
            Logger.LogInformation("Registering Vectorworks... " + (parameters.ShouldRegisterForAllUsers ? "<AllUsers>" : "<PerUser>"));

            Unregister(new PluginUnregistrationParameters(parameters.PathResolver, UnregisterCurrentUserOnly: true));

            foreach (VectorworksVersion version in SupportedWinVersions)
            {
                // ToArray fixes the lazy lookup, so the log lines and the loop see the same
                // targets.
                RegisterTarget[] registerTargets = GetPluginPaths(parameters.ShouldRegisterForAllUsers, version).ToArray();
                Logger.LogInformation($"Trying to register version '{version}' in '{FormatRegisterTarget(registerTargets)}'...");

                foreach (RegisterTarget target in registerTargets)
                {
                    RegisterPluginTarget(parameters, target, version);
                }

                Logger.LogInformation($"Registered version '{version}' in '{FormatRegisterTarget(registerTargets)}'.");
            }

            Logger.LogInformation("Registering Vectorworks finished.");
        }


        /// <summary>
        /// PluginsPath already ends in Eltador, so that folder is created directly. The JSON goes
        /// into it as well, since GetPathForConfigurationJson returns it unchanged.
        /// </summary>
        private void RegisterPluginTarget(PluginRegistrationParameters parameters, RegisterTarget target, VectorworksVersion version)
        {
            string eltadorPluginPath = target.PluginsPath;
            FileSystemProvider.CreateDirectory(eltadorPluginPath);

            if (version >= StartingCredentialFileVersion)
            {
                CopyCredentialFile(eltadorPluginPath, version);
            }

            // The managed plug-in folder is passed through GetShortPathName before its DLL path is
            // written into the JSON.
            string eltadorDllPluginFolder = FileSystemProvider.GetShortPathName(parameters.PathResolver.GetVectorworksPluginFolder());
            CreateVectorworksEltadorConfigurationJson(eltadorPluginPath, eltadorDllPluginFolder, version);

            string nativeFolder = parameters.PathResolver.GetVectorworksNativePluginFolder();
            foreach (string pluginFilePath in GetPluginFiles(version).Select(f => Path.Combine(nativeFolder, f)))
            {
                // Each native file is hard-linked first and copied only when the link call returns
                // false.
                if (!TryCreateHardLinkToFile(eltadorPluginPath, pluginFilePath))
                {
                    Logger.LogWarning($"Could not create hard link for '{pluginFilePath}' in '{eltadorPluginPath}'. Falling back to copy.");
                    CopyFile(pluginFilePath, eltadorPluginPath);
                }
            }
        }

        protected override string GetPathForConfigurationJson(string eltadorPluginDirectory, VectorworksVersion version)
        {
            return eltadorPluginDirectory;
        }

        /// <summary>
        /// For each supported version, deletes the whole Eltador folder of every per-user target,
        /// plus every all-user target unless only the current user is requested. Unlike on macOS,
        /// an IOException is logged and rethrown, which stops the remaining versions.
        /// </summary>
        public override void Unregister(PluginUnregistrationParameters parameters)
        {
            void UnregisterVersionInPath(IEnumerable<RegisterTarget> registerTargets)
            {
                foreach (RegisterTarget target in registerTargets)
                {
                    string pluginDirectory = target.PluginsPath;
                    try
                    {
                        FileSystemProvider.DeleteDirectoryIfExists(pluginDirectory);
                    }
                    catch (IOException e)
                    {
                        Logger.LogException(e);
                        throw;
                    }
                }
            }

            Logger.LogInformation("Unregistering Vectorworks... " + (parameters.UnregisterCurrentUserOnly ? "<PerUser>" : "<AllUsers>") + ".");

            foreach (VectorworksVersion version in SupportedWinVersions)
            {
                // Per-user targets are always removed; the all-user targets for the same version
                // are looked up right after.
                RegisterTarget[] registerTargets = GetPluginPaths(false, version).ToArray();
                Logger.LogInformation($"Trying to unregister version '{version}' in '{FormatRegisterTarget(registerTargets)}'...");
                UnregisterVersionInPath(registerTargets);
                Logger.LogInformation($"Unregistered version '{version}' in '{FormatRegisterTarget(registerTargets)}'.");

                if (!parameters.UnregisterCurrentUserOnly)
                {
                    registerTargets = GetPluginPaths(true, version).ToArray();
                    Logger.LogInformation($"Trying to unregister version '{version}' in '{FormatRegisterTarget(registerTargets)}'...");
                    UnregisterVersionInPath(registerTargets);
                    Logger.LogInformation($"Unregistered version '{version}' in '{FormatRegisterTarget(registerTargets)}'.");
                }
            }

            Logger.LogInformation("Unregistering Vectorworks finished.");
        }

        /// <summary>
        /// Concatenates the lazily found targets of each version in the chosen scope; the registry
        /// lookups run only when the result is enumerated.
        /// </summary>
        public override IEnumerable<RegisterTarget> GetPluginPaths(bool allUsers, params VectorworksVersion[] versions)
        {
            return versions.SelectMany(v => allUsers ? GetPluginDirectoryPathForAllUsers(v) : GetPluginDirectoryPathForCurrentUser(v));
        }

        /// <summary>
        /// Reads the User Folder value under the General subkey of the given key. If that folder
        /// exists, it yields &lt;folder&gt;\&lt;subfolder&gt;\Eltador for each subfolder that
        /// contains the detection file, so several targets can come from one key. Nothing is
        /// yielded when the subkey, the value or the folder is absent.
        /// </summary>
        private IEnumerable<string> TryGetPluginDirectoryPathForLocalization(IRegistryKey vectorworksLocalizationKey)
        {
            if (!vectorworksLocalizationKey.TryOpenSubKey("General", out IRegistryKey? generalKey))
            {
                yield break;
            }

            using (generalKey)
            {
                // A missing value is logged as a warning and ends the lookup for this key.
                if (!generalKey.GetValueNames().Any(name => name == @"User Folder"))
                {
                    Logger.LogWarning($"'User Folder' value does not exist in '{generalKey.GetPath()}'.");
                    yield break;
                }

                string userDirectory = (string)generalKey.GetValue(@"User Folder")!;
                if (!FileSystemProvider.DirectoryExists(userDirectory))
                {
                    yield break;
                }

                string[] dirNames = FileSystemProvider.GetDirectories(userDirectory);
                foreach (string dirName in dirNames)
                {
                    string detectionFile = Path.Combine(userDirectory, dirName, PerUserPluginDirectoryDetectionFile);
                    if (FileSystemProvider.Exists(detectionFile))
                    {
                        yield return Path.Combine(userDirectory, dirName, "Eltador");
                    }
                }
            }
        }

        /// <summary>
        /// All-user lookup under HKLM in the key named with CadVersion, for example 31 for 2026. It
        /// checks the key's own General settings first, then those under each of its localisation
        /// subkeys. The same folder can come back from several keys, and nothing here removes
        /// duplicates.
        /// </summary>
        private IEnumerable<RegisterTarget> GetPluginDirectoryPathForAllUsers(VectorworksVersion version)
        {
            IRegistryKey machineKey = _registryProvider.GetLocalMachine();

            if (!machineKey.TryOpenSubKey($@"SOFTWARE\Nemetschek\Vectorworks {version.CadVersion}", out IRegistryKey? vectorworksKey))
            {
                yield break;
            }

            using (vectorworksKey)
            {
                // Look for standard paths first
                foreach (string path in TryGetPluginDirectoryPathForLocalization(vectorworksKey))
                {
                    yield return new RegisterTarget(version, path);
                }

                // Then look in the localization folders
                string[] localizationNames = vectorworksKey.GetSubKeyNames();
                foreach (string localization in localizationNames)
                {
                    if (!vectorworksKey.TryOpenSubKey(localization, out IRegistryKey? vectorworksLocalizationKey))
                    {
                        continue;
                    }

                    using (vectorworksLocalizationKey)
                    {
                        foreach (string path in TryGetPluginDirectoryPathForLocalization(vectorworksLocalizationKey))
                        {
                            yield return new RegisterTarget(version, path);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Windows counterpart of the macOS list, with .vlb files in place of .vwlibrary bundles.
        /// </summary>
        public static readonly DetectionFileName[] AllUserPluginDirectoryDetection =
        [
            new DetectionFileName(FileName: "Plug-In Support.vlb" , IsDirectory: false),
            new DetectionFileName(FileName: "Resize.vlb" , IsDirectory: false),
            new DetectionFileName(FileName: "Pflanze CW.vlb" , IsDirectory: false),
            new DetectionFileName(FileName: "Shaft.vso" , IsDirectory: false),
            new DetectionFileName(FileName: "Shaft - 3D.vso" , IsDirectory: false),
            new DetectionFileName(FileName: "Support.vlb" , IsDirectory: false),
            new DetectionFileName(FileName: "Table.vso" , IsDirectory: false),
            new DetectionFileName(FileName: "Thrust Bearing.vso" , IsDirectory: false),
            new DetectionFileName(FileName: "Toilet Stall.vso" , IsDirectory: false),
            new DetectionFileName(FileName: "VGS_DirectLink.vlb" , IsDirectory: false),
            new DetectionFileName(FileName: "Woodruff Key.vso" , IsDirectory: false),
            new DetectionFileName(FileName: "Worm.vso" , IsDirectory: false)
        ];

        /// <summary>
        /// Same lookup as the all-user one, but under HKCU. The using declaration disposes the
        /// current-user root key when the iteration finishes or is abandoned.
        /// </summary>
        private IEnumerable<RegisterTarget> GetPluginDirectoryPathForCurrentUser(VectorworksVersion version)
        {
            using IRegistryKey currentUserKey = _registryProvider.GetCurrentUser();

            if (!currentUserKey.TryOpenSubKey($@"Software\Nemetschek\Vectorworks {version.CadVersion}", out IRegistryKey? vectorworksKey))
            {
                yield break;
            }

            using (vectorworksKey)
            {
                // Look for standard paths first
                foreach (string path in TryGetPluginDirectoryPathForLocalization(vectorworksKey))
                {
                    yield return new RegisterTarget(version, path);
                }

                // Then look in the localization folders
                string[] localizationNames = vectorworksKey.GetSubKeyNames();
                foreach (string localization in localizationNames)
                {
                    if (!vectorworksKey.TryOpenSubKey(localization, out IRegistryKey? vectorworksLocalizationKey))
                    {
                        continue;
                    }

                    using (vectorworksLocalizationKey)
                    {
                        foreach (string path in TryGetPluginDirectoryPathForLocalization(vectorworksLocalizationKey))
                        {
                            yield return new RegisterTarget(version, path);
                        }
                    }
                }
            }
        }
    }
}
