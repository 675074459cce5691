/*
 * Hands out the three root registry keys of another provider, each wrapped in a
 * RegistryKeyLoggingProxy with the shared logger, so every key opened from those roots logs its
 * operations. Getting a root writes no log line itself.
 */
using Eltador.Registry;
using System.Runtime.Versioning;

namespace Eltador.PluginRegistration.Logging;

[SupportedOSPlatform("windows")]
public class RegistryProviderLoggingProxy : IRegistryProvider
{
    private readonly IRegistryProvider _registryProvider;
    private readonly ILogger _logger;

    public RegistryProviderLoggingProxy(IRegistryProvider registryProvider, ILogger logger)
    {
        _registryProvider = registryProvider;
        _logger = logger;
    }

    public IRegistryKey GetCurrentUser() => new RegistryKeyLoggingProxy(_registryProvider.GetCurrentUser(), _logger);

    public IRegistryKey GetLocalMachine() =>  new RegistryKeyLoggingProxy(_registryProvider.GetLocalMachine(), _logger);

    public IRegistryKey GetUsers() =>  new RegistryKeyLoggingProxy(_registryProvider.GetUsers(), _logger);
}
