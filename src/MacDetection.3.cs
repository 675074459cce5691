/*
 * Lists the installed macOS applications through MacTools and logs all of their names. It then
 * yields one DetectedCadInstallation for each entry whose "_name" contains "Rhino" and whose major
 * version is 6 or higher. The method is an iterator, so the listing and logging run only once a
 * caller starts enumerating.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;

namespace Eltador.PluginRegistration;

public static partial class Rhino
{
    [SupportedOSPlatform("osx")]
    public class MacDetection : ICadDetection
    {
        private readonly ILogger _logger;

        public MacDetection(ILogger logger) => _logger = logger;
        
        public IEnumerable<DetectedCadInstallation> FindInstalledCads()
        {
            _logger.LogDebug("Detecting Rhino installations...");
            
            var applicationDictionaries = MacTools.ListApplications().ToArray();

            var namesString = string.Join(",", applicationDictionaries.Select(a => (string)(Claunia.PropertyList.NSString) a["_name"]));

            _logger.LogDebug($"Installed Applications:\n{namesString}");

            foreach (var dict in applicationDictionaries
                         .Where(e => ((string)(Claunia.PropertyList.NSString) e["_name"]).Contains("Rhino")))
            {
                string name = (string)(Claunia.PropertyList.NSString) dict["_name"];
                string version = (string)(Claunia.PropertyList.NSString) dict["version"];
                // Only the first space-separated token of the version string is parsed, so "7.3
                // (build)" gives "7.3" and major 7. A token that Version.Parse cannot read throws
                // out of the enumeration.
                var firstString = version.Split(' ', 2)[0];
                var majorVersion = Version.Parse(firstString).Major;
                string path = (string)(Claunia.PropertyList.NSString) dict["path"];

                // Majors below 6 are logged and skipped, so a 5.x entry yields nothing.
                if (majorVersion < 6)
                {
                    _logger.LogDebug($"Skipped: {name} {majorVersion} ({version}) '{path}'.");
                    continue;
                }

                _logger.LogDebug($"Detected: {name} {majorVersion} ({version}) '{path}'.");
                
                // The full version string is reported, not just the major number.
                yield return new()
                {
                    Name = "Rhino",
                    Version = version,
                    FilePath = path
                };
            }

            _logger.LogDebug("Detecting Rhino installations finished.");
        }
    }
}
