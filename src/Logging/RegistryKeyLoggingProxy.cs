/*
 * Wraps a registry key so that every operation writes one debug line ending with the key's path,
 * which is read once at construction. Any subkey returned by a create or open call is itself
 * wrapped, so logging follows the caller down the key tree. Read calls log their result inside
 * finally, while write and delete calls log before delegating. Disposing the proxy disposes the
 * wrapped key, so the proxy owns it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Eltador.Registry;

namespace Eltador.PluginRegistration.Logging;

/// <summary>
/// Implementation of <see cref="IRegistryKey"/> which logs all method
/// calls to a passed <see cref="_logger"/> before invoking the corresponding
/// method of the passed <see cref="_registryKey"/>.
/// To log details about the result of the invocation a pattern like this
/// can be used, since the result is not known before the invocation:
/// var result = null;
/// try {
/// result = _fileSystemProvider.<method>();
/// } finally {
///     _logger.LogDebug<method>Result would have been {result});
/// }
/// </summary>
[SupportedOSPlatform("windows")]
public class RegistryKeyLoggingProxy : Disposable, IRegistryKey
{
    private readonly IRegistryKey _registryKey;
    private readonly ILogger _logger;
    private readonly string _pathSuffix;

    #region ctor
    public RegistryKeyLoggingProxy(IRegistryKey registryKey, ILogger logger)
    {
        _registryKey = registryKey;
        _logger = logger;
        // The path is read once here, not on every call, and a null registryKey makes this
        // constructor throw.
        _pathSuffix = "in '" + registryKey.GetPath() + "'";
    }
    #endregion

    #region CreateSubKey
    public IRegistryKey CreateSubKey(string subkey)
    {
        IRegistryKey subKey = null;
        try
        {
            // If the inner call returns null, the new proxy's constructor throws on GetPath, and
            // the finally block then logs <False>.
            subKey = new RegistryKeyLoggingProxy(_registryKey.CreateSubKey(subkey), _logger);
        }
        finally
        {
            _logger.LogDebug(nameof(CreateSubKey) + $"({subkey}) <{subKey != null}> {_pathSuffix}");
        }
        return subKey;
    }
    #endregion

    #region DeleteSubKeyTree
    public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
    {
        _logger.LogDebug(nameof(DeleteSubKeyTree) + $"({subkey}, {throwOnMissingSubKey}) {_pathSuffix}");
        _registryKey.DeleteSubKeyTree(subkey, throwOnMissingSubKey);
    }
    #endregion

    #region DeleteValue
    public void DeleteValue(string name)
    {
        _logger.LogDebug(nameof(DeleteValue) + $"({name}) {_pathSuffix}");
        _registryKey.DeleteValue(name);
    }
    #endregion
    
    #region GetPath
    public string GetPath()
    {
        // Unlike the other members, this logs after the call and leaves out the path suffix,
        // because the result is the path itself.
        var result = _registryKey.GetPath();
        _logger.LogDebug(nameof(GetPath) + $"() <'{result}'>");
        return result;
    }
    #endregion

    #region GetSubKeyNames
    public string[] GetSubKeyNames()
    {
        // Starts as an empty array rather than null, so the finally block can read Length and join
        // the names even if the inner call throws; it then logs <0 count> and <>.
        string[] subKeys = [];
        try
        {
            subKeys = _registryKey.GetSubKeyNames();
        }
        finally
        {
            _logger.LogDebug(nameof(GetSubKeyNames) + $"() <{subKeys.Length} count> {_pathSuffix}" +
                             " <" + string.Join(", ", subKeys.Select(s => $"'{s}'")) + ">");
        }
        return subKeys;
    }
    #endregion

    #region GetValue
    public object? GetValue(string name)
    {
        object? value = null;
        try
        {
            value = _registryKey.GetValue(name);
        }
        finally
        {
            // A missing value logs as <null>. Other values use ToString, so binary and
            // multi-string values show only their type name; SetValue formats its value the same
            // way.
            _logger.LogDebug(nameof(GetValue) + $"({name}) <{value ?? "null"}> {_pathSuffix}");
        }
        return value;
    }
    #endregion

    #region GetValueKind
    public RegistryValueKind GetValueKind(string name)
    {
        // Unknown is the value logged and returned when the inner call throws.
        var valueKind = RegistryValueKind.Unknown;
        try
        {
            valueKind = _registryKey.GetValueKind(name);
        }
        finally
        {
            _logger.LogDebug(nameof(GetValueKind) + $"({name}) <{valueKind}> {_pathSuffix}");
        }
        return valueKind;
    }
    #endregion
    
    #region GetValueNames
    public string[] GetValueNames()
    {
        string[] valueNames = [];
        try
        {
            valueNames = _registryKey.GetValueNames();
        }
        finally
        {
            _logger.LogDebug(nameof(GetValueNames) + $"() <{valueNames.Length} count> {_pathSuffix}" +
                             " <" + string.Join(", ", valueNames.Select(s => $"'{s}'")) + ">");
        }
        return valueNames;
    }
    #endregion

    #region SetValue
    public void SetValue(string name, object value, RegistryValueKind valueKind)
    {
        _logger.LogDebug(nameof(SetValue) + $"({name}, {value}, {valueKind}) {_pathSuffix}");
        _registryKey.SetValue(name, value, valueKind);
    }
    #endregion
    
    #region TryCreateSubKey
    public bool TryCreateSubKey(string subkey, [NotNullWhen(true)] out IRegistryKey registryKey)
    {
        var result = false;
        registryKey = null;
        try
        {
            result = _registryKey.TryCreateSubKey(subkey, out var key);
            // A wrapper is built whenever a key comes back, whatever the boolean says; otherwise
            // the out parameter stays null.
            if (key != null)
            {
                registryKey = new RegistryKeyLoggingProxy(key, _logger);
            }
        }
        finally
        {
            // GetPath on the new wrapper writes its own log line before this one, so each
            // successful create or open produces two lines.
            _logger.LogDebug(nameof(TryCreateSubKey) + $"({subkey}, out '{registryKey?.GetPath()}') <{result}> {_pathSuffix}");
        }
        return result;
    }
    #endregion
    
    #region TryOpenSubKey
    public bool TryOpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck, [NotNullWhen(true)] out IRegistryKey registryKey)
    {
        var result = false;
        registryKey = null;
        try
        {
            result = _registryKey.TryOpenSubKey(name, permissionCheck, out var key);
            if (key != null)
            {
                registryKey = new RegistryKeyLoggingProxy(key, _logger);
            }
        }
        finally
        {
            _logger.LogDebug(nameof(TryOpenSubKey) + $"({name}, {permissionCheck}, out '{registryKey?.GetPath()}') <{result}> {_pathSuffix}");
        }
        return result;
    }

    public bool TryOpenSubKey(string name, [NotNullWhen(true)] out IRegistryKey registryKey)
    {
        var result = false;
        registryKey = null;
        try
        {
            result = _registryKey.TryOpenSubKey(name, out var key);
            if (key != null)
            {
                registryKey = new RegistryKeyLoggingProxy(key, _logger);
            }
        }
        finally
        {
            _logger.LogDebug(nameof(TryOpenSubKey) + $"({name}, out '{registryKey?.GetPath()}') <{result}> {_pathSuffix}");
        }
        return result;
    }
    #endregion
    
    #region ToString
    public override string ToString()
    {
        // Forwarded without logging.
        return _registryKey.ToString();
    }
    #endregion
    
    protected override void Dispose(bool disposing)
    {
        // The inner key is disposed regardless of the disposing flag.
        _registryKey.Dispose();
    }
}
