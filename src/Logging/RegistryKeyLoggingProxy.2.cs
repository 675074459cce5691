/*
 * Wraps a registry key so each operation on it, and on any subkey reached through it, writes a
 * debug line to the logger with the key's path appended. Keys returned by the create and open
 * methods are wrapped in new proxies sharing the same logger, so logging follows the caller down
 * the tree. Queries log in a finally block with their result, or its placeholder if the inner call
 * threw; changes log before forwarding. The proxy owns the wrapped key and disposes it with
 * itself.
 */
using Eltador.Registry;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace Eltador.PluginRegistration.Logging;

[SupportedOSPlatform("windows")]
public class RegistryKeyLoggingProxy : Disposable, IRegistryKey
{
    private readonly IRegistryKey _registryKey;
    private readonly ILogger _logger;
    /// <summary>
    /// Built once in the constructor from the inner key's path, read directly rather than through
    /// this proxy's GetPath so that constructing a proxy writes no log line.
    /// </summary>
    private readonly string _pathSuffix;

    public RegistryKeyLoggingProxy(IRegistryKey registryKey, ILogger logger)
    {
        _registryKey = registryKey;
        _logger = logger;
        _pathSuffix = $"in '{registryKey.GetPath()}'";
    }

    public IRegistryKey? CreateSubKey(string subkey)
    {
        IRegistryKey? result = null;
        // The property pattern matches only a non-null key, so a null answer stays null and logs
        // False; an exception also logs False and then propagates.
        try { if (_registryKey.CreateSubKey(subkey) is { } temp) result = new RegistryKeyLoggingProxy(temp, _logger); }
        finally { _logger.LogDebug($"{nameof(CreateSubKey)}({subkey}) <{result is not null}> {_pathSuffix}"); }
        return result;
    }

    public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
    {
        _logger.LogDebug($"{nameof(DeleteSubKeyTree)}({subkey}, {throwOnMissingSubKey}) {_pathSuffix}");
        _registryKey.DeleteSubKeyTree(subkey, throwOnMissingSubKey);
    }

    public void DeleteValue(string name)
    {
        _logger.LogDebug($"{nameof(DeleteValue)}({name}) {_pathSuffix}");
        _registryKey.DeleteValue(name);
    }

    public string? GetPath()
    {
        // Unlike the other queries this logs after the call without a finally block, so an
        // exception writes nothing; the suffix is left off because the result is the path itself.
        string? result = _registryKey.GetPath();
        _logger.LogDebug($"{nameof(GetPath)}() <'{result}'>");
        return result;
    }

    public string[]? GetSubKeyNames()
    {
        string[]? result = null;
        try { return result = _registryKey.GetSubKeyNames(); }
        finally { _logger.LogDebug($"{nameof(GetSubKeyNames)}() <{result?.Length} count> {_pathSuffix}"); }
    }

    public object? GetValue(string name)
    {
        object? result = null;
        // A null value and a thrown exception both log as "null".
        try { return result = _registryKey.GetValue(name); }
        finally { _logger.LogDebug($"{nameof(GetValue)}({name}) <{result ?? "null"}> {_pathSuffix}"); }
    }

    public RegistryValueKind GetValueKind(string name)
    {
        // Unknown doubles as the placeholder, so a failure logs the same as a value whose kind is
        // reported as Unknown.
        RegistryValueKind result = RegistryValueKind.Unknown;
        try { return result = _registryKey.GetValueKind(name); }
        finally { _logger.LogDebug($"{nameof(GetValueKind)}({name}) <{result}> {_pathSuffix}"); }
    }

    public string[]? GetValueNames()
    {
        string[]? result = null;
        try { return result = _registryKey.GetValueNames(); }
        finally { _logger.LogDebug($"{nameof(GetValueNames)}() <{result?.Length} count> {_pathSuffix}"); }
    }

    public void SetValue(string name, object value, RegistryValueKind valueKind)
    {
        _logger.LogDebug($"{nameof(SetValue)}({name}, {value}, {valueKind}) {_pathSuffix}");
        _registryKey.SetValue(name, value, valueKind);
    }

    public bool TryCreateSubKey(string subkey, out IRegistryKey? registryKey)
    {
        bool result = false;
        registryKey = null;

        try
        {
            // The inner out key is wrapped whenever it is non-null, whatever the bool says.
            // Calling GetPath on that wrapper inside the finally block logs its own GetPath line,
            // which therefore appears just before this method's line.
            result = _registryKey.TryCreateSubKey(subkey, out var temp);
            if (temp is not null)
                registryKey = new RegistryKeyLoggingProxy(temp, _logger);

            return result;
        }
        finally
        {
            _logger.LogDebug($"{nameof(TryCreateSubKey)}({subkey}, out '{registryKey?.GetPath()}') <{result}> {_pathSuffix}");
        }
    }

    public bool TryOpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck, out IRegistryKey? registryKey)
    {
        bool result = false;
        registryKey = null;
        try
        {
            result = _registryKey.TryOpenSubKey(name, permissionCheck, out var temp);
            if (temp is not null)
                registryKey = new RegistryKeyLoggingProxy(temp, _logger);

            return result;
        }
        finally
        {
            _logger.LogDebug($"{nameof(TryOpenSubKey)}({name}, {permissionCheck}, out '{registryKey?.GetPath()}') <{result}> {_pathSuffix}");
        }
    }

    public bool TryOpenSubKey(string name, out IRegistryKey? registryKey)
    {
        bool result = false;
        registryKey = null;
        try
        {
            result = _registryKey.TryOpenSubKey(name, out var temp);
            if (temp is not null)
                registryKey = new RegistryKeyLoggingProxy(temp, _logger);

            return result;
        }
        finally
        {
            _logger.LogDebug($"{nameof(TryOpenSubKey)}({name}, out '{registryKey?.GetPath()}') <{result}> {_pathSuffix}");
        }
    }

    public override string ToString() => _registryKey.ToString()!;

    /// <summary>
    /// Disposes the wrapped key regardless of the disposing flag, so disposing the proxy is what
    /// releases the key it was given.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        _registryKey.Dispose();
    }
}
