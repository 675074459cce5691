/*
 * Finds installations on Windows in the local-machine registry. Every version subkey under the
 * application's SOFTWARE key that has an Install child with string Version and ExePath values
 * yields one DetectedCadInstallation. The reported version is a short label built from the parsed
 * Version value. The method is an iterator, and each key it opens is disposed once its entry has
 * been handled.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using Eltador.Registry;
using Eltador.PluginRegistration.Logging;

namespace Eltador.PluginRegistration;

public static partial class Rhino
{
    [SupportedOSPlatform("windows")]
    public class WindowsDetection : ICadDetection
    {
        private readonly IRegistryProvider _registryProvider;
        private readonly ILogger _logger;

        public WindowsDetection(
            IRegistryProvider registryProvider,
            ILogger logger)
        {
            // Wrapping the provider in the logging proxy logs each registry access made here.
            _registryProvider = new RegistryProviderLoggingProxy(
                registryProvider,
                logger
            );
            _logger = logger;
        }
        
        public IEnumerable<DetectedCadInstallation> FindInstalledCads()
        {
            _logger.LogDebug("Detecting Rhino installations...");

            // If the root key is missing, the enumeration ends with no results.
            if (_registryProvider.GetLocalMachine().TryOpenSubKey("SOFTWARE\\McNeel\\Rhinoceros", out var rhinoKey) is false)
            {
                _logger.LogDebug("Detecting Rhino installations finished.");
                yield break;
            }

            using (rhinoKey)
            {
                foreach (var subKeyName in rhinoKey.GetSubKeyNames())
                {
                    // A subkey without an Install child is skipped without a warning.
                    if (rhinoKey.TryOpenSubKey($"{subKeyName}\\Install", out var installRegistryKey) is false)
                        continue;

                    using (installRegistryKey)
                    {
                        // A missing or non-string value is logged as a warning, and only this
                        // subkey is skipped.
                        if (installRegistryKey.GetValue("Version") is not string fullVersionString)
                        {
                            _logger.LogWarning($"Version value is not a string in '{installRegistryKey.GetPath()}'.");
                            continue;
                        }
                            
                        if (installRegistryKey.GetValue("ExePath") is not string exePath)
                        {
                            _logger.LogWarning($"ExePath value is not a string in '{installRegistryKey.GetPath()}'.");
                            continue;
                        }

                        // Version.Parse throws on text it cannot read, which ends the whole
                        // enumeration rather than skipping this subkey.
                        var semVer = Version.Parse(fullVersionString);
                        // "7.4.21078.1001" gives "7 SR4", and with BuildType "WIP" it gives "7
                        // WIP". Equals(object, object) makes a missing or non-string BuildType
                        // simply compare false.
                        string version = Equals(installRegistryKey.GetValue("BuildType"), "WIP") ? $"{semVer.Major} WIP" : $"{semVer.Major} SR{semVer.Minor}";

                        _logger.LogInformation($"Detected: Rhino {version} ({fullVersionString}) '{exePath}'.");

                        yield return new()
                        {
                            Name = "Rhino",
                            Version = version,
                            FilePath = exePath
                        };
                    }
                }
            }

            _logger.LogDebug("Detecting Rhino installations finished.");
        }
    }
}
