/*
 * Finds supported Archicad installations on Windows by reading three registry locations, two under
 * the local machine and one under the current user, and parsing each subkey name as a version.
 * Entries that point at the same executable, compared without case, are merged into one, and the
 * folder that uses the default location is kept. The combined list is cached on first use. It
 * feeds both the detection interface and the registration classes, which read each installation's
 * executable path, version and add-on folder.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using Eltador.PluginRegistration.Utils;
using Microsoft.Win32;
using Eltador.Registry;
using Eltador.PluginRegistration.Logging;

namespace Eltador.PluginRegistration;

public static partial class Archicad
{
	[SupportedOSPlatform(PlatformNames.Win)]
	public class WindowsDetection : ICadDetection
	{
		internal record struct ArchicadInstallationParameters
		{
			public ArchicadVersionParser.ArchicadVersion Version { get; init; }

			public string ArchicadExecutablePath { get; init; }

			public (string? Path, bool UseDefaultLocation) AddOnPath { get; init; }
		}

		/// <summary>
		/// Stays null until the first lookup. After that the same array is returned, so registry
		/// changes made later are not seen by this instance.
		/// </summary>
		private ArchicadInstallationParameters[]? _archicadInstallations;
		private readonly IRegistryProvider _registryProvider;
		private readonly ILogger _logger;

		public WindowsDetection(IRegistryProvider registryProvider, ILogger logger)
		{
			_registryProvider = registryProvider;
			_logger = logger;
		}

		public IEnumerable<DetectedCadInstallation> FindInstalledCads()
		{
			return GetOrInitArchicadInstallations()
				?.Select(archicad => new DetectedCadInstallation()
				{
					Name = "Archicad",
					Version = archicad.Version.FullVersion,
					FilePath = archicad.ArchicadExecutablePath
				}) ?? [];
		}

		internal IEnumerable<ArchicadInstallationParameters> GetOrInitArchicadInstallations()
		{
			if (_archicadInstallations == null)
			{
				// The sources differ in the value that holds the location: InstallLocation,
				// Location, or the empty-named value for the current-user source. Lowercasing the
				// key makes paths that differ only in case count as one installation, and
				// MergeArchicadInstallationParameters reconciles such pairs.
				_archicadInstallations =
				[
					.. InitArchicadInstallations(_registryProvider.GetLocalMachine(), @"SOFTWARE\GRAPHISOFT Installers\ARCHICAD", "InstallLocation")
						.UnionBy(
						InitArchicadInstallations(_registryProvider.GetLocalMachine(), @"SOFTWARE\GRAPHISOFT SE", "Location"),
						x => x.ArchicadExecutablePath.ToLowerInvariant(),
						MergeArchicadInstallationParameters)
						.UnionBy(
						InitArchicadInstallations(_registryProvider.GetCurrentUser(), @"SOFTWARE\GRAPHISOFT\Archicad", ""),
						x => x.ArchicadExecutablePath.ToLowerInvariant(),
						MergeArchicadInstallationParameters)
				];
			}
			_logger.LogInformation($"Found Archicad Versions {string.Join(", ", _archicadInstallations.Select( i => i.Version.FullVersion))} installed...");

			return _archicadInstallations;
		}

		private List<ArchicadInstallationParameters> InitArchicadInstallations(IRegistryKey registryKey, string registryPath, string locationValueName)
		{
			_logger.LogDebug("Detecting Archicad installations in " + registryKey.GetPath() + "...");

			List<ArchicadInstallationParameters> installations = [];

			if (!registryKey.TryOpenSubKey(registryPath, out var archicadKey))
			{
				_logger.LogDebug("Detecting Archicad installations finished. None found.");
				return installations;
			}

			using (archicadKey)
			{
				foreach (string keyName in archicadKey!.GetSubKeyNames()!)
				{
					_logger.LogDebug($"Checking Archicad registry key {archicadKey.GetPath()} ({keyName}).");

					if (InitArchicadInstallation(archicadKey, keyName, locationValueName) is { } installationParameters)
						installations.Add(installationParameters);
				}
			}

			_logger.LogDebug("Detecting Archicad installations finished successfully.");
			return installations;
		}

		private ArchicadInstallationParameters? InitArchicadInstallation(IRegistryKey archicadKey, string keyName, string locationValueName)
		{
			// A key name that does not parse as a version is skipped without a log entry.
			if (!new ArchicadVersionParser(_logger).TryParse(keyName, out ArchicadVersionParser.ArchicadVersion version))
				return null;

			if (!string.IsNullOrEmpty(version.AdditionalData))
				_logger.LogInformation(
					$"Additional Archicad version data: '{keyName}'. Identified as {version.Prefix} {string.Join('.', version.Version)}.");

			// A missing major becomes 0, which is never in the supported list, so such keys are
			// skipped as well.
			if (!WindowsRegistration.SupportedVersions.Contains(version.Major.GetValueOrDefault()))
				return null;

			if (!archicadKey.TryOpenSubKey(keyName, out var installKey))
				return null;

			using (installKey)
			{
				// A missing or non-string location becomes an empty string. The add-on lookup
				// receives the raw value before Archicad.exe is appended, which is why
				// TryGetInstallFolder also accepts a folder.
				var archicadExecutablePath = installKey!.GetValue(locationValueName) as string ?? string.Empty;
				var (addOnPathInInstallKey, useDefaultLocation) = FindAddOnFolderPath(installKey, archicadExecutablePath, version);
				string addedAs = string.IsNullOrEmpty(version.AdditionalData) ? string.Empty : $"as {version.Prefix} {string.Join('.', version.Version)}, ";
				_logger.LogInformation($"Detected: {version.Prefix} {version.FullVersion} ({addedAs} in key '{keyName}'), at '{archicadExecutablePath}', Add-On path '{addOnPathInInstallKey}'.");

				// Example: a location of C:\Apps\AC28 becomes C:\Apps\AC28\Archicad.exe, while
				// C:\Apps\AC28\ARCHICAD.EXE is kept as it is because the name check ignores case.
				return new ArchicadInstallationParameters()
				{
					Version = version,
					ArchicadExecutablePath = Path.GetFileName(archicadExecutablePath).Equals(ArchicadConstants.ExecutableName, StringComparison.InvariantCultureIgnoreCase) ?
						archicadExecutablePath : Path.Combine(archicadExecutablePath, ArchicadConstants.ExecutableName),
					AddOnPath = (addOnPathInInstallKey, useDefaultLocation),
				};
			}
		}

		/// <summary>
		/// An explicit Actual Path under Add-On Manager wins and is reported as using the default
		/// location. Otherwise the Add-Ons folder in the install folder is used and created if
		/// absent, and it is marked default only when Default Location equals %DEFAULT%. If the
		/// install folder cannot be found, no folder is returned.
		/// </summary>
		private (string? Path, bool UseDefaultLocation) FindAddOnFolderPath(IRegistryKey installKey, string archicadExecutablePath, ArchicadVersionParser.ArchicadVersion version)
		{
			using IRegistryKey? addOnManagerKey = installKey.TryOpenSubKey(ArchicadConstants.AddonManagerKeyName, out var key) ? key : null;
			bool useDefaultLocation = true;
			if (addOnManagerKey?.GetValue(ArchicadConstants.ActualPathKeyName) is not string addOnFolderPath || string.IsNullOrEmpty(addOnFolderPath))
			{
				if (TryGetInstallFolder(archicadExecutablePath, out string? installFolder))
				{
					useDefaultLocation = addOnManagerKey?.GetValue(ArchicadConstants.DefaultLocationKeyName) is string defaultLocation && defaultLocation.Equals(ArchicadConstants.DefaultLocationDefaultValue, StringComparison.InvariantCultureIgnoreCase);

					addOnFolderPath = Path.Combine(installFolder, ArchicadConstants.AddOnsDefaultFolderName);
					if (!Path.Exists(addOnFolderPath))
					{
						Directory.CreateDirectory(addOnFolderPath);
					}
				}
				else
				{
					return (null, false);
				}
			}
			return (addOnFolderPath, useDefaultLocation);
		}

		/// <summary>
		/// Receives two entries that share an executable path. The one using the default location
		/// supplies every field but the version, with the left side checked first, and the two
		/// versions are always combined.
		/// </summary>
		private ArchicadInstallationParameters MergeArchicadInstallationParameters(ArchicadInstallationParameters left, ArchicadInstallationParameters right)
		{
			if (left.AddOnPath.UseDefaultLocation)
			{
				return left with { Version = ArchicadVersionParser.MergeVersions(left.Version, right.Version, _logger) };
			}
			if (right.AddOnPath.UseDefaultLocation)
			{
				return right with { Version = ArchicadVersionParser.MergeVersions(left.Version, right.Version, _logger) };
			}

			// When neither entry uses the default location, both must name the same folder
			// ignoring case, or both must have none. A null left path matches only a null right
			// path, and a non-null left path never equals a null right one. Any other pair throws,
			// and the exception leaves the whole detection call.
			if ((left.AddOnPath.Path?.ToLowerInvariant().Equals(right.AddOnPath.Path?.ToLowerInvariant())) ?? (right.AddOnPath.Path == null))
			{
				return left with { Version = ArchicadVersionParser.MergeVersions(left.Version, right.Version, _logger) };
			}
			throw new InvalidOperationException("Two different add on paths.");
		}
		internal static bool TryGetInstallFolder(string executablePath, [NotNullWhen(true)] out string? installFolder)
		{
			if (!IsExecutablePathAccessible(executablePath))
			{
				installFolder = null;
				return false;
			}

			// The directory attribute decides whether the path already is the install folder or
			// whether its parent is. GetAttributes is reached only for a path that exists.
			installFolder = (File.GetAttributes(executablePath) & FileAttributes.Directory) == FileAttributes.Directory
				? executablePath : Path.GetDirectoryName(executablePath);

			return !string.IsNullOrEmpty(installFolder);
		}

		internal static bool IsExecutablePathAccessible(string path) => File.Exists(path) || Directory.Exists(path);

	}
}
