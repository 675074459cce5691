/*
 * Returns the current-user, local-machine and users registry roots from an inner provider, each
 * wrapped in a RegistryKeyLoggingProxy that shares this logger. Every call builds a new wrapper,
 * and because the wrapper's constructor reads the root's path, each call queries that path once.
 */
using System.Runtime.Versioning;
using Eltador.Registry;

namespace Eltador.PluginRegistration.Logging;

/// <summary>
/// Implementation of <see cref="IRegistryProvider"/> which wraps every
/// registry key returned by the passed <see cref="_registryProvider"/>
/// in a <see cref="RegistryKeyLoggingProxy"/> logging to the passed
/// <see cref="_logger"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public class RegistryProviderLoggingProxy : IRegistryProvider
{
    private readonly IRegistryProvider _registryProvider;
    private readonly ILogger _logger;

    #region ctor
    public RegistryProviderLoggingProxy(IRegistryProvider registryProvider, ILogger logger)
    {
        _registryProvider = registryProvider;
        _logger = logger;
    }
    #endregion

    #region GetCurrentUser
    public IRegistryKey GetCurrentUser()
    {
        // The caller owns the returned wrapper, and disposing it also disposes the root key
        // obtained from the inner provider.
        return new RegistryKeyLoggingProxy(_registryProvider.GetCurrentUser(), _logger);
    }
    #endregion

    #region GetLocalMachine
    public IRegistryKey GetLocalMachine()
    {
        return new RegistryKeyLoggingProxy(_registryProvider.GetLocalMachine(), _logger);
    }
    #endregion

    #region GetUsers
    public IRegistryKey GetUsers()
    {
        return new RegistryKeyLoggingProxy(_registryProvider.GetUsers(), _logger);
    }
    #endregion
}
