/*
 * Finds installations on Windows by walking two levels below the application's key in the
 * local-machine registry: first the numeric version subkeys, then each child whose name starts
 * with "REVIT-". Each such product key with a string InstallationLocation yields one
 * DetectedCadInstallation whose file path is Revit.exe in that folder. A version with several
 * matching product keys yields several results, all with the same Version. The method is an
 * iterator, and keys are disposed as each level finishes.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using Eltador.Registry;
using Eltador.PluginRegistration.Logging;

namespace Eltador.PluginRegistration;

public static partial class Revit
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
            _registryProvider = new RegistryProviderLoggingProxy(
                registryProvider,
                logger
            );
            _logger = logger;
        }
        
        public IEnumerable<DetectedCadInstallation> FindInstalledCads()
        {
            _logger.LogDebug("Detecting Revit installations...");

            if (_registryProvider.GetLocalMachine().TryOpenSubKey("SOFTWARE\\Autodesk\\Revit", out var revitKey) is false)
            {
                _logger.LogDebug("Detecting Revit installations finished.");
                yield break;
            }

            using (revitKey)
            {
                // Only names that parse as an int, such as "2024", are treated as versions, and
                // that name string itself becomes the reported Version.
                foreach (var versionName in revitKey.GetSubKeyNames().Where(x => int.TryParse(x, out _)))
                {
                    if (revitKey.TryOpenSubKey(versionName, out var versionKey) is false)
                        continue;
                        
                    using (versionKey)
                    {
                        // StartsWith(string) is case-sensitive, so a child named "revit-..." is
                        // not matched.
                        foreach (string subKeyName in versionKey.GetSubKeyNames().Where(x => x.StartsWith("REVIT-")))
                        {
                            if (versionKey.TryOpenSubKey(subKeyName, out var subKey) is false)
                                continue;

                            using (subKey)
                            {
                                string productDisplayName = $"Revit {versionName}";

                                // A missing or non-string location is logged as a warning and
                                // skips only this product key.
                                if (subKey.GetValue("InstallationLocation") is not string installationLocation)
                                {
                                    _logger.LogWarning($"InstallationLocation value is not a string in '{subKey.GetPath()}'.");
                                    continue;
                                }

                                _logger.LogInformation($"Detected: {productDisplayName} ({subKeyName}) '{installationLocation}'.");

                                // The executable path is built from the location alone; whether
                                // the file exists is not checked.
                                yield return new()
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

            _logger.LogDebug("Detecting Revit installations finished.");
        }
    }
}
