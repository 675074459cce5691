/*
 * Enumerates installed copies of the application from the local-machine registry and yields one
 * DetectedCadInstallation for each product subkey under each numeric version key. The outer key is
 * opened through a logging proxy. Then each numeric version key is opened, and each subkey
 * prefixed "REVIT-" below it; the executable path is built from that subkey's InstallationLocation
 * value. Because the method is an iterator, nothing is read until the caller enumerates. Each
 * opened key is disposed when its using block ends or when the caller stops enumerating.
 */
using Eltador.PluginRegistration.Logging;
using Eltador.Registry;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;

namespace Eltador.PluginRegistration.Revit;

[SupportedOSPlatform("windows")]
public class WindowsDetection : ICadDetection
{
    private readonly IRegistryProvider _registryProvider;

    private readonly ILogger _logger;

    public WindowsDetection(IRegistryProvider registryProvider, ILogger logger)
    {
        // Wrapping the provider means every registry access made here is also logged; the
        // unwrapped provider is not kept.
        _registryProvider = new RegistryProviderLoggingProxy(registryProvider, logger);
        _logger = logger;
    }

    public IEnumerable<DetectedCadInstallation> FindInstalledCads()
    {
        _logger.LogDebug("Detecting Revit installations...");
        if (!_registryProvider.GetLocalMachine().TryOpenSubKey(@"SOFTWARE\Autodesk\Revit", out IRegistryKey? revitKey))
        {
            _logger.LogDebug("Detecting Revit installations finished.");
            yield break;
        }

        using (revitKey)
        {
            // Only names that parse as integers, such as "2024", are treated as versions; other
            // subkeys are ignored.
            foreach (string versionName in revitKey.GetSubKeyNames().Where(x => int.TryParse(x, out _)))
            {
                if (!revitKey.TryOpenSubKey(versionName, out IRegistryKey? versionKey))
                {
                    continue;
                }

                using (versionKey)
                {
                    // One version key can hold several such subkeys, so the same version may be
                    // yielded more than once with different paths.
                    foreach (string subKeyName in versionKey.GetSubKeyNames().Where(x => x.StartsWith("REVIT-")))
                    {
                        if (versionKey.TryOpenSubKey(subKeyName, out IRegistryKey? subKey))
                        {
                            using (subKey)
                            {
                                // A missing or non-string value skips only this subkey, with a
                                // warning; the other subkeys are still visited.
                                if (subKey.GetValue("InstallationLocation") is not string installationLocation)
                                {
                                    _logger.LogWarning($"InstallationLocation value is not a string in '{subKey.GetPath()}'.");
                                    continue;
                                }

                                _logger.LogInformation($"Detected: Revit {versionName} ({subKeyName}) '{installationLocation}'.");
                                yield return new DetectedCadInstallation
                                {
                                    Name = "Revit",
                                    Version = versionName,
                                    FilePath = Path.Combine(installationLocation, "Revit.exe")
                                };
                            }
                        }
                    }
                }
            }
        }

        _logger.LogDebug("Detecting Revit installations finished.");
    }
}
