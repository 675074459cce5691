/*
 * Finds SketchUp installations on macOS by scanning the application dictionaries returned by
 * MacTools.ListApplications. Each entry is a property-list dictionary read through its "_name",
 * "version" and "path" keys. Entries named exactly "SketchUp" with a major version of 21 or more
 * are yielded lazily as DetectedCadInstallation records, and each decision is written to the debug
 * log.
 */
using Claunia.PropertyList;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

namespace Eltador.PluginRegistration;

public static partial class Sketchup
{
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
            _logger.LogDebug("Detecting SketchUp installations...");

            // Materialized once because the list is walked twice: first for the log line and then
            // for the SketchUp filter.
            var applicationDictionaries = MacTools.ListApplications().ToArray();
            string AppDictionariesToString()
            {
                return string.Join(",", applicationDictionaries.Select(a => (string)(NSString)(a["_name"])));
            }
            _logger.LogDebug($"Installed Applications:\n{AppDictionariesToString()}");

            // The match is exact and case-sensitive, so an entry whose name differs from
            // "SketchUp" in any way is ignored.
            var sketchupApplications = applicationDictionaries.Where(e => (string)(NSString)(e["_name"]) == "SketchUp");
            foreach (var sketchupApplication in sketchupApplications)
            {
                var name = (string)(NSString)sketchupApplication["_name"];
                var versionString = (string)(NSString)sketchupApplication["version"];
                // Version.Parse needs at least a major.minor form, so "23.1.329" gives major 23,
                // while a malformed string throws and ends the enumeration.
                var version = Version.Parse(versionString).Major;
                var path = (string)(NSString)sketchupApplication["path"];

                if (version < 21)
                {
                    _logger.LogDebug($"Skipped: {name} {version} ({versionString}) '{path}'.");
                    continue;
                }

                _logger.LogDebug($"Detected: {name} {version} ({versionString}) '{path}'.");

                // The full version string is reported, not the major number.
                yield return new DetectedCadInstallation { Name = "SketchUp", Version = versionString, FilePath = path };
            }

            _logger.LogDebug("Detecting SketchUp installations finished.");
        }
    }
}
