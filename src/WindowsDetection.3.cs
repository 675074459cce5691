/*
 * Finds SketchUp installations on Windows by reading sub keys of SOFTWARE\SketchUp under the local
 * machine hive through a logging proxy. Each sub key named like "SketchUp 2023" with a year of
 * 2016 or later is checked for an InstallLocation key whose default value is a string. For each
 * match it yields a record with the year as its version and SketchUp.exe under that folder as its
 * path. Results are produced lazily, so the registry is read only while the caller enumerates.
 */
using Eltador.PluginRegistration.Logging;
using Eltador.Registry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;

namespace Eltador.PluginRegistration;

public static partial class Sketchup
{
    [SupportedOSPlatform("windows")]
    public class WindowsDetection : ICadDetection
    {
        private readonly IRegistryProvider _registryProvider;
        private readonly ILogger _logger;


        public WindowsDetection(IRegistryProvider registryProvider, ILogger logger)
        {
            _registryProvider = new RegistryProviderLoggingProxy(registryProvider, logger);
            _logger = logger;
        }


        public IEnumerable<DetectedCadInstallation> FindInstalledCads()
        {
            _logger.LogDebug("Detecting SketchUp installations...");

            // A missing SketchUp key yields an empty sequence rather than throwing.
            if (!_registryProvider.GetLocalMachine().TryOpenSubKey(@"SOFTWARE\SketchUp", out var sketchupKey))
            {
                _logger.LogDebug("Detecting SketchUp installations finished.");
                yield break;
            }

            // Inside an iterator the key is disposed when enumeration ends or the caller disposes
            // the enumerator early.
            using (sketchupKey)
            {
                foreach (var subKeyName in sketchupKey.GetSubKeyNames())
                {
                    // The prefix check is case-sensitive.
                    if (!subKeyName.StartsWith("SketchUp"))
                    {
                        _logger.LogDebug($"{subKeyName} sub key skipped, it does not start with SketchUp in '{sketchupKey.GetPath()}'.");
                        continue;
                    }

                    // Assumes the form "SketchUp XYZ"; a name without a space-separated numeric
                    // second part is skipped.
                    if (subKeyName.Split() is not [_, var yearText, ..] || !int.TryParse(yearText, out var version)) // -> from "SketchUp XYZ"
                    {
                        // Unlike the other skips, this one writes no log line.
                        continue;
                    }
                    // For example, "SketchUp 2015" splits into "SketchUp" and "2015", parses to
                    // 2015 and is skipped here.
                    if (version < 2016)
                    {
                        _logger.LogDebug($"{subKeyName} sub key skipped, version {version} in '{sketchupKey.GetPath()}'.");
                        continue;
                    }

                    // A version sub key without an InstallLocation child is skipped without a log
                    // line.
                    if (sketchupKey.TryOpenSubKey($@"{subKeyName}\InstallLocation", out var sketchupInstallKey))
                    {
                        using (sketchupInstallKey)
                        {
                            // GetValue(null) reads the key's default value, and a missing or
                            // non-string value is skipped with a warning.
                            if (sketchupInstallKey.GetValue(null) is not string installLocation)
                            {
                                _logger.LogWarning($@"(Default) value is not a string in '{sketchupInstallKey.GetPath()}'.");
                                continue;
                            }

                            _logger.LogInformation($"Detected: Sketchup {version} ({subKeyName}) '{installLocation}'.");

                            // Version holds only the year, such as "2023", not a full build
                            // string.
                            yield return new DetectedCadInstallation
                            {
                                Name = "SketchUp",
                                Version = version.ToString(),
                                FilePath = Path.Combine(installLocation, "SketchUp.exe")
                            };
                        }
                    }
                }
            }

            _logger.LogDebug("Detecting SketchUp installations finished.");
        }
    }
}
