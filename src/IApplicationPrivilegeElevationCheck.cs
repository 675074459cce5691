/*
 * Exposes one flag, IsAdmin, for checking administrator privileges.
 */
namespace Eltador.PluginRegistration;

public interface IApplicationPrivilegeElevationCheck
{
    bool IsAdmin { get; }
}
