/*
 * Finds installed copies of the application on macOS from the system's application list and yields
 * those whose reported name contains the search term and whose major version is 6 or later. The
 * list is materialised into an array because it is walked twice: once for the debug log and once
 * for the filter.
 */
using Claunia.PropertyList;
using Eltador.PluginRegistration.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System;

namespace Eltador.PluginRegistration.Rhino;

[SupportedOSPlatform("OSX")]
public class MacDetection : ICadDetection
{
    private readonly ILogger _logger;

    public MacDetection(ILogger logger)
    {
        _logger = logger;
    }

    public IEnumerable<DetectedCadInstallation> FindInstalledCads()
    {
        _logger.LogDebug("Detecting Rhino installations...");

        NSDictionary[] installedApps = [.. MacTools.ListApplications(_logger)];
        var installedAppsMessage = string.Join(",", installedApps.Select(a => (string)(NSString)a["_name"]));
        _logger.LogDebug($"Installed Applications:\n{installedAppsMessage}");

        foreach (NSDictionary rhino in installedApps.Where(e => ((string)(NSString)e["_name"]).Contains("Rhino")))
        {
            string name = (string)(NSString)rhino["_name"];
            string versionString = (string)(NSString)rhino["version"];
            // Only the text before the first space is parsed, so "7.4 (7.4.21078)" gives "7.4" and
            // major version 7; the full string is still what gets yielded.
            var majorVersion = Version.Parse(versionString.Split(' ', 2)[0]).Major;
            string path = (string)(NSString)rhino["path"];
            if (majorVersion < 6)
            {
                _logger.LogDebug($"Skipped: {name} {majorVersion} ({versionString}) '{path}'.");
                continue;
            }
            _logger.LogDebug($"Detected: {name} {majorVersion} ({versionString}) '{path}'.");
            yield return new DetectedCadInstallation
            {
                Name = "Rhino",
                Version = versionString,
                FilePath = path,
            };
        }

        _logger.LogDebug("Detecting Rhino installations finished.");
    }
}
