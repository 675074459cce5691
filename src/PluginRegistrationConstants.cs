/*
 * Holds one shared string constant naming the all-users registration setting.
 */
namespace Eltador.PluginRegistration;

public static class PluginRegistrationConstants
{
    public const string RegisterForAllUsers = "ELTADOR_REGISTER_FOR_ALL_USERS";
}
