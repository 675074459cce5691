/*
 * Contract pairing plugin installation and removal for one application.
 */
namespace Eltador.PluginRegistration;

public interface IPluginRegistration
{
    void Register(PluginRegistrationParameters parameters);
    void Unregister(PluginUnregistrationParameters parameters);
}
