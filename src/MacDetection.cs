/*
 * Lists the installed macOS applications and keeps those named Archicad or ARCHICAD followed by a
 * whole number whose major version is supported. It yields one installation record for each match,
 * carrying its path. Results are produced lazily, so the closing summary log is written only after
 * the caller has enumerated every item.
 */
using System.Runtime.Versioning;
using Claunia.PropertyList;
using Eltador.PluginRegistration.Logging;

namespace Eltador.PluginRegistration;

public static partial class Archicad
{
	[SupportedOSPlatform(PlatformNames.Mac)]
	public class MacDetection : ICadDetection
	{
		private readonly ILogger _logger;

		public MacDetection(ILogger logger) => _logger = logger;

		public IEnumerable<DetectedCadInstallation> FindInstalledCads()
		{
			_logger.LogDebug("Detecting Archicad installations...");

			var apps = MacTools.ListApplications(_logger).ToArray();
			string appNames = string.Join(",", apps.Select((a) => (string)(NSString)a["_name"]!));
			_logger.LogDebug("Installed Applications:\n" + appNames);

			List<string> detections = [];

			foreach (NSDictionary app in
				apps.Where(e => IsArchicad((string)(NSString)e["_name"]!)))
			{
				string name = (string)(NSString)app["_name"]!;
				string version = (string)(NSString)app["version"]!;
				// Example: the version "27.1.0 (3003) INT" splits into "27.1.0", "(3003)" and
				// "INT", which gives major 27 and the reported version "27.1.0 (3003)". A one-part
				// version yields a trailing space after the number.
				string[] versionParts = version.Split(' ', 3);
				int major = Version.Parse(versionParts[0]).Major;
				string path = (string)(NSString)app["path"]!;

				if (!MacRegistration.SupportedVersions.Contains(major))
				{
					_logger.LogDebug($"Skipped: {name} {major} ({version}) '{path}'. It is not supported.");
					continue;
				}

				_logger.LogDebug($"Detected: {name} {major} ({version}) '{path}'.");
				detections.Add(version);

				yield return new()
				{
					Name = "Archicad",
					Version = versionParts[0] + " " + (versionParts.Length > 1 ? versionParts[1] : string.Empty),
					FilePath = path,
				};
			}

			_logger.LogDebug("Detecting Archicad installations finished. Found: " + string.Join(", ", detections));
		}

		private static bool IsArchicad(string name)
		{
			// Splitting into at most two parts lets "Archicad 28" pass, while "Archicad 28 Beta"
			// fails because "28 Beta" is not an integer.
			var parts = name.Split(' ', 2);
			return parts.Length == 2 &&
				   parts[0] is "Archicad" or "ARCHICAD" &&
				   int.TryParse(parts[1], out _);
		}
	}
}
