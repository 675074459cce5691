/*
 * Registers the plugin on Windows by writing keys under
 * Software\McNeel\Rhinoceros\<version>\Plug-Ins\<GUID> for 6.0, 7.0 and 8.0. The local-machine
 * hive is used for all users and the current-user hive otherwise. Register creates any missing
 * keys on that path, sets values on the GUID key, and sets FileName on its PlugIn child.
 * Unregister deletes the GUID subtree for each version whose Plug-Ins key can be opened. The
 * helpers dispose the hive root before returning, so the caller owns, and must dispose, the key it
 * receives.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using Eltador.Registry;
using Eltador.PluginRegistration.Logging;
using Microsoft.Win32;

namespace Eltador.PluginRegistration;

public static partial class Rhino
{
    [SupportedOSPlatform("windows")]
    public class WindowsRegistration : IPluginRegistration
    {
        /// <summary>
        /// Keys are the registry folder names; values are the numbers used in the dll name and in
        /// the plugin-folder lookup.
        /// </summary>
        private static readonly Dictionary<string, int> RhinoVersions = new()
        {
            {"6.0", 6},
            {"7.0", 7},
            {"8.0", 8},
        };
        /// <summary>
        /// Has the same value as the macOS registration's PluginId, so both platforms register
        /// under one id.
        /// </summary>
        private const string PluginGuid = "ad538828-dfb1-46da-8ace-55e7208ecdcd";

        private readonly IRegistryProvider _registryProvider;
        private readonly ILogger _logger;
        
        public WindowsRegistration(
            IRegistryProvider registryProvider,
            ILogger logger)
        {
            _registryProvider = new RegistryProviderLoggingProxy(
                registryProvider,
                logger
            );
            _logger = logger;
        }
        
        public void Register(PluginRegistrationParameters parameters)
        {
            _logger.LogInformation("Registering Rhino... " + (parameters.ShouldRegisterForAllUsers ? "<AllUsers>" : "<PerUser>"));

            foreach (var rhinoVersion in RhinoVersions)
            {
                // Creates the Plug-Ins and GUID keys if they are missing; the key is disposed at
                // the end of each iteration.
                using var registryKey = GetOrCreateEltadorPluginKey(parameters, rhinoVersion.Key);
                _logger.LogInformation($"Trying to register version {rhinoVersion.Key} in '{registryKey.GetPath()}'...");

                // If the PlugIn child cannot be created, this version is skipped before any value
                // is written, and the GUID key created above is left in place.
                if (registryKey.TryCreateSubKey("PlugIn", out var subKey) is false)
                    continue;
                
                registryKey.SetValue("Name", "Eltador.Rhino.Plugin", RegistryValueKind.String);
                registryKey.SetValue("LoadMode", 1, RegistryValueKind.DWord); // 1 -> Automatic, 2 -> Manual
                registryKey.SetValue("Type", 16, RegistryValueKind.DWord); // 16 -> Rhino, 64 -> Grasshopper
                registryKey.SetValue("RegPath", $@"\\{registryKey.GetPath()}", RegistryValueKind.String); // Double backslash at the beginning is required.
                
                using (subKey)
                {
                    string fileName = $"Eltador.Rhino{rhinoVersion.Value}.Plugin.dll";
                    // For version 8 this gives "<plugin folder for 8>\Eltador.Rhino8.Plugin.dll".
                    string filePath = Path.Combine(parameters.PathResolver.GetRhinoPluginFolder(rhinoVersion.Value), fileName);
                    subKey.SetValue("FileName", filePath, RegistryValueKind.String);
                    
                    _logger.LogInformation($"Registered version {rhinoVersion.Key} in '{subKey.GetPath()}'.");
                }
            }
            
            _logger.LogInformation("Registering Rhino finished.");
        }

        public void Unregister(PluginRegistrationParameters parameters)
        {
            _logger.LogInformation("Unregistering Rhino... " + (parameters.ShouldRegisterForAllUsers ? "<AllUsers>" : "<PerUser>"));

            foreach (var rhinoVersion in RhinoVersions)
            {
                _logger.LogInformation($"Trying to unregister version {rhinoVersion.Key}...");

                if (!TryGetPluginsKey(parameters, rhinoVersion.Key, out var rhinoKey))
                    continue;

                using (rhinoKey)
                {
                    // Passing false keeps a missing GUID subtree from throwing, so unregistering
                    // twice does nothing extra.
                    rhinoKey.DeleteSubKeyTree(PluginGuid, false);
                    _logger.LogInformation($"Unregistered version {rhinoVersion.Key} in '{rhinoKey.GetPath()}'.");
                }
            }
            
            _logger.LogInformation("Unregistering Rhino finished.");
        }

        private bool TryGetPluginsKey(PluginRegistrationParameters parameters, string version, out IRegistryKey? registryKey)
        {
            // Only the hive root is disposed when this method returns; the opened child stays with
            // the caller.
            using var key = parameters.ShouldRegisterForAllUsers
                ? _registryProvider.GetLocalMachine()
                : _registryProvider.GetCurrentUser();

            string pathToPluginsKey = $"Software\\McNeel\\Rhinoceros\\{version}\\Plug-Ins";

            // ReadWriteSubTree is requested so the caller can delete the GUID subtree below this
            // key.
            return key.TryOpenSubKey(pathToPluginsKey, RegistryKeyPermissionCheck.ReadWriteSubTree, out registryKey);
        }
        
        private IRegistryKey GetOrCreatePluginsKey(PluginRegistrationParameters parameters, string version)
        {
            using var key = parameters.ShouldRegisterForAllUsers
                ? _registryProvider.GetLocalMachine()
                : _registryProvider.GetCurrentUser();

            string pathToPluginsKey = $@"Software\McNeel\Rhinoceros\{version}\Plug-Ins";

            // CreateSubKey opens the key when it exists and otherwise creates each missing level.
            return key.CreateSubKey(pathToPluginsKey);
        }
        
        public bool TryGetEltadorPluginKey(PluginRegistrationParameters parameters, string version, out IRegistryKey? registryKey)
        {
            if (!TryGetPluginsKey(parameters, version, out var pluginsKey))
            {
                registryKey = null;
                return false;
            }

            // The Plug-Ins key is disposed here, but the GUID key opened from it passes to the
            // caller.
            using (pluginsKey)
            {
                return pluginsKey.TryOpenSubKey(PluginGuid, out registryKey);
            }
        }
        
        public IRegistryKey GetOrCreateEltadorPluginKey(PluginRegistrationParameters parameters, string version)
        {
            using var pluginsKey = GetOrCreatePluginsKey(parameters, version);
            // The Plug-Ins key is disposed on return, and the created or opened GUID key belongs
            // to the caller.
            return pluginsKey.CreateSubKey(PluginGuid);
        }
    }
}
