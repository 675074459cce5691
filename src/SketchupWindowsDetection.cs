/*
 * Finds SketchUp installations on Windows by reading the subkeys of the local-machine key
 * SOFTWARE\SketchUp through a logging registry proxy. Each subkey named like "SketchUp 2024"
 * supplies a version year. Versions from 2017 on that have an InstallLocation subkey with a string
 * default value are yielded with the path to SketchUp.exe. The sequence is lazy, and the base key
 * stays open until enumeration finishes or is disposed.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using Eltador.PluginRegistration.Logging;
using Eltador.Registry;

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
            // With no SketchUp key, the sequence ends empty after logging.
            if (!_registryProvider.GetLocalMachine().TryOpenSubKey("SOFTWARE\\SketchUp", out var sketchupKey))
            {
                _logger.LogDebug("Detecting SketchUp installations finished.");
                yield break;
            }

            using (sketchupKey)
            {
                var baseSubKeyNames = sketchupKey.GetSubKeyNames();

                foreach (var subKeyName in baseSubKeyNames)
                {
                    if (!subKeyName.StartsWith("SketchUp"))
                    {
                        _logger.LogDebug($"{subKeyName} sub key skipped, it does not start with SketchUp in '{sketchupKey.GetPath()}'.");
                        continue;
                    }

                    // Split with no arguments splits on whitespace, so "SketchUp 2024" gives 2024.
                    // A name without a numeric second word is skipped.
                    if (subKeyName.Split() is not [_, var yearText, ..] || !int.TryParse(yearText, out var version))
                    {
                        continue;
                    }

                    if (version < 2017)
                    {
                        _logger.LogDebug($"{subKeyName} sub key skipped, version {version} in '{sketchupKey.GetPath()}'.");
                        continue;
                    }

                    if (sketchupKey.TryOpenSubKey($"{subKeyName}\\InstallLocation", out var installLocationSubKey))
                    {
                        using (installLocationSubKey)
                        {
                            // Passing a null name reads the key's default value.
                            if (installLocationSubKey.GetValue(null) is not string fullInstallPath)
                            {
                                _logger.LogWarning($"(Default) value is not a string in '{installLocationSubKey.GetPath()}'.");
                                continue;
                            }

                            // From 2025 on, the executable sits one SketchUp folder deeper. Plain
                            // concatenation relies on the stored location ending with a separator.
                            if (version >= 2025)
                            {
                                //2025 version extra SketchUp folder
                                fullInstallPath += @"SketchUp\\";
                            }

                            _logger.LogInformation($"Detected: Sketchup {version} ({subKeyName}) '{fullInstallPath}'.");

                            // Version here is just the year taken from the key name, unlike the
                            // full version string reported on macOS.
                            yield return new DetectedCadInstallation
                            {
                                Name = "SketchUp",
                                Version = version.ToString(),
                                FilePath = Path.Combine(fullInstallPath, "SketchUp.exe"),
                            };
                        }
                    }
                }
            }
            _logger.LogDebug("Detecting SketchUp installations finished.");
        }
    }

}
