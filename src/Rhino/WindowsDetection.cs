/*
 * Enumerates installed copies of the application on Windows from subkeys of its local-machine
 * registry key. It yields one entry per subkey whose Install child holds string Version and
 * ExePath values. Entries missing either value are logged and skipped, and reading happens only as
 * the caller enumerates.
 */
using Eltador.PluginRegistration.Logging;
using Eltador.Registry;
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;

namespace Eltador.PluginRegistration.Rhino;

[SupportedOSPlatform("Windows")]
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
        _logger.LogDebug("Detecting Rhino installations...");
        if (!_registryProvider.GetLocalMachine().TryOpenSubKey(@"SOFTWARE\McNeel\Rhinoceros", out IRegistryKey? rhinoKey))
        {
            _logger.LogDebug("Detecting Rhino installations finished.");
            yield break;
        }

        using (rhinoKey)
        {
            foreach (string subKeyName in rhinoKey.GetSubKeyNames())
            {
                // Subkeys without an Install child are passed over silently.
                if (rhinoKey.TryOpenSubKey($@"{subKeyName}\Install", out IRegistryKey? subKey))
                {
                    using (subKey)
                    {
                        // Both values must be strings; a missing or differently typed value skips
                        // the entry.
                        if (subKey.GetValue("Version") is not string versionString)
                        {
                            _logger.LogWarning($"Version value is not a string in '{subKey.GetPath()}'.");
                            continue;
                        }

                        if (subKey.GetValue("ExePath") is not string exePath)
                        {
                            _logger.LogWarning($"ExePath value is not a string in '{subKey.GetPath()}'.");
                            continue;
                        }

                        var v = Version.Parse(versionString);
                        // The label is the major version followed by either WIP, when BuildType
                        // equals that string, or SR and the minor number; for example,
                        // "7.13.21348.13001" becomes "7 SR13".
                        string version = Equals(subKey.GetValue("BuildType"), "WIP") ? $"{v.Major} WIP" : $"{v.Major} SR{v.Minor}";

                        _logger.LogInformation($"Detected: Rhino {version} ({versionString}) '{exePath}'.");
                        yield return new DetectedCadInstallation
                        {
                            Name = "Rhino",
                            Version = version,
                            FilePath = exePath
                        };
                    }
                }
            }
        }

        _logger.LogDebug("Detecting Rhino installations finished.");
    }
}
