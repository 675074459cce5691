/*
 * Tells whether this process runs elevated: as an administrator on Windows, as root elsewhere.
 */
namespace Eltador.PluginRegistration;

public class ApplicationPrivilegeElevationCheck : IApplicationPrivilegeElevationCheck
{
	public bool IsAdmin => Environment.IsPrivilegedProcess;
}
