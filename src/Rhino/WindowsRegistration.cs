/*
 * Registers and unregisters the plugin on Windows by writing a key named after PluginGuid under
 * each supported version's Plug-Ins key, in either the current-user or the local-machine hive.
 * Register builds the key chain through GetOrCreatePluginsKey and GetOrCreateEltadorPluginKey,
 * sets the descriptive values on the GUID key and puts the DLL path on its PlugIn child.
 * Unregister opens the Plug-Ins key with write access through TryGetPluginsKey and deletes the
 * GUID subtree. Each helper disposes the hive and intermediate keys it opens and returns a key the
 * caller must dispose.
 */
using Eltador.PluginRegistration.Logging;
using Eltador.Registry;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.Versioning;

namespace Eltador.PluginRegistration.Rhino;

[SupportedOSPlatform("Windows")]
public class WindowsRegistration : IPluginRegistration
{
    private const string PluginGuid = "ad538828-dfb1-46da-8ace-55e7208ecdcd";

    /// <summary>
    /// Maps the registry's version folder name to the number used in the DLL name and plugin
    /// folder, for example "8.0" to 8.
    /// </summary>
    private static readonly Dictionary<string, int> RhinoVersions = new()
    {
        { "7.0", 7 },
        { "8.0", 8 },
    };

    private readonly IRegistryProvider _registryProvider;
    private readonly ILogger _logger;

    public WindowsRegistration(IRegistryProvider registryProvider, ILogger logger)
    {
        _registryProvider = new RegistryProviderLoggingProxy(registryProvider, logger);
        _logger = logger;
    }

    public void Register(PluginRegistrationParameters parameters)
    {
        _logger.LogInformation($"Registering Rhino... {(parameters.ShouldRegisterForAllUsers ? "<AllUsers>" : "<PerUser>")}");
        foreach (var pair in RhinoVersions)
        {
            using var eltadorKey = GetOrCreateEltadorPluginKey(parameters, pair.Key);
            _logger.LogInformation($"Trying to register version {pair.Key} in '{eltadorKey.GetPath()}'...");
            // If the PlugIn child cannot be created, the version is skipped before any value is
            // written, and the GUID key is still disposed by its using declaration.
            if (!eltadorKey.TryCreateSubKey("PlugIn", out var eltadorPluginKey))
            {
                continue;
            }

            eltadorKey.SetValue("Name", "Eltador.Rhino.Plugin", RegistryValueKind.String);
            eltadorKey.SetValue("LoadMode", 1, RegistryValueKind.DWord);
            eltadorKey.SetValue("Type", 0x10, RegistryValueKind.DWord);
            eltadorKey.SetValue("RegPath", @"\\" + eltadorKey.GetPath(), RegistryValueKind.String);

            using (eltadorPluginKey)
            {
                string pluginDllName = $"Eltador.Rhino{pair.Value}.Plugin.dll";
                // For "8.0" this gives the version-8 DLL inside the folder the resolver returns
                // for 8.
                string pluginDllPath = Path.Combine(parameters.PathResolver.GetRhinoPluginFolder(pair.Value), pluginDllName);
                eltadorPluginKey.SetValue("FileName", pluginDllPath, RegistryValueKind.String);

                _logger.LogInformation($"Registered version {pair.Key} in '{eltadorPluginKey.GetPath()}'.");
            }
        }

        _logger.LogInformation($"Registering Rhino finished.");
    }

    public void Unregister(PluginUnregistrationParameters parameters)
    {
        _logger.LogInformation($"Unregistering Rhino... {(parameters.UnregisterCurrentUserOnly ? "<PerUser>" : "<AllUsers>") + "."}");

        void UnregisterSpecificDirectory(bool unregisterForLocalMachine, string version)
        {
            if (!TryGetPluginsKey(unregisterForLocalMachine, version, out var pluginsKey))
            {
                return;
            }

            using (pluginsKey)
            {
                pluginsKey.DeleteSubKeyTree(PluginGuid, false);
                _logger.LogInformation($"Unregistered version {version} in '{pluginsKey.GetPath()}'.");
            }
        }

        foreach (var pair in RhinoVersions)
        {
            _logger.LogInformation($"Trying to unregister version {pair.Key}...");
            // The current-user hive is always cleaned; the local-machine hive is cleaned only when
            // the request covers all users. A missing Plug-Ins key is skipped without a log line.
            UnregisterSpecificDirectory(false, pair.Key);
            if (!parameters.UnregisterCurrentUserOnly)
            {
                UnregisterSpecificDirectory(true, pair.Key);
            }
        }

        _logger.LogInformation($"Unregistering Rhino finished.");
    }

    private bool TryGetPluginsKey(bool shouldRegisterForAllUsers, string version, [NotNullWhen(true)] out IRegistryKey? registryKey)
    {
        using var baseKey = shouldRegisterForAllUsers ? _registryProvider.GetLocalMachine() : _registryProvider.GetCurrentUser();
        var path = @"Software\McNeel\Rhinoceros\" + version + @"\Plug-Ins";
        // Opened with ReadWriteSubTree so the subtree deletion in Unregister can go through this
        // handle.
        return baseKey.TryOpenSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree, out registryKey);
    }

    private IRegistryKey GetOrCreatePluginsKey(PluginRegistrationParameters parameters, string version)
    {
        using var baseKey = parameters.ShouldRegisterForAllUsers ? _registryProvider.GetLocalMachine() : _registryProvider.GetCurrentUser();
        var path = @"Software\McNeel\Rhinoceros\" + version + @"\Plug-Ins";
        // Unlike TryGetPluginsKey, this goes through CreateSubKey, so Register does not rely on
        // the Plug-Ins key already being present.
        return baseKey.CreateSubKey(path);
    }

    internal bool TryGetEltadorPluginKey(PluginRegistrationParameters parameters, string version, [NotNullWhen(true)] out IRegistryKey? registryKey)
    {
        if (!TryGetPluginsKey(parameters.ShouldRegisterForAllUsers, version, out var pluginsKey))
        {
            registryKey = default;
            return false;
        }

        using (pluginsKey)
        {
            // The Plug-Ins key is disposed on return; only the GUID key, when found, is handed to
            // the caller.
            return pluginsKey.TryOpenSubKey(PluginGuid, out registryKey);
        }
    }

    public IRegistryKey GetOrCreateEltadorPluginKey(PluginRegistrationParameters parameters, string version)
    {
        using var pluginsKey = GetOrCreatePluginsKey(parameters, version);
        // The same ownership applies here: the Plug-Ins key is disposed, and the caller must
        // dispose the returned GUID key, as Register does with using.
        return pluginsKey.CreateSubKey(PluginGuid);
    }
}
