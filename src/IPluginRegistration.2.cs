/*
 * Declares a service that installs or removes a plugin using shared registration parameters.
 */
namespace Eltador.PluginRegistration;

public interface IPluginRegistration
{
    void Register(PluginRegistrationParameters parameters);
    void Unregister(PluginRegistrationParameters parameters);
}
