/*
 * Lists macOS applications through MacTools.ListApplications, reading each entry as a
 * property-list dictionary with "_name", "version" and "path" strings. Only entries named exactly
 * "SketchUp" with a major version of 21 or more are yielded. Nothing runs until the caller
 * enumerates. The full list is materialised once with ToArray so it can be both logged and
 * filtered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using Claunia.PropertyList;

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
            var detectedApplications = MacTools.ListApplications(_logger).ToArray();
            var applicationNames = string.Join(",", detectedApplications.Select(a => (string)(NSString)a["_name"]));
            _logger.LogDebug($"Installed Applications:\n{applicationNames}");

            foreach (var installation in detectedApplications.Where(e => (string)(NSString)e["_name"] == "SketchUp"))
            {
                var applicationName = (string)(NSString)installation["_name"];
                var applicationVersion = (string)(NSString)installation["version"];
                // Version.Parse needs at least a major and minor part; for example "24.0.553"
                // gives a major version of 24.
                var majorVersion = Version.Parse(applicationVersion).Major;
                var applicationPath = (string)(NSString)installation["path"];

                // Older installs are logged and passed over, so "20.0.363" yields nothing.
                if (majorVersion < 21)
                {
                    _logger.LogDebug($"Skipped: {applicationName} {majorVersion} ({applicationVersion}) '{applicationPath}'.");
                    continue;
                }

                _logger.LogDebug($"Detected: {applicationName} {majorVersion} ({applicationVersion}) '{applicationPath}'.");
                yield return new DetectedCadInstallation
                {
                    Name = "SketchUp",
                    Version = applicationVersion,
                    FilePath = applicationPath,
                };
            }
            _logger.LogDebug("Detecting SketchUp installations finished.");
        }
    }
}
