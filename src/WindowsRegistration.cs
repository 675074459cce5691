/*
 * Binds the Windows registration logic to ApplicationPrivilegeElevationCheck, so administrator
 * status comes from that check. Both constructors forward to the base, one of them with a
 * detection instance supplied.
 */
using Eltador.PluginRegistration.Logging;
using System.Runtime.Versioning;

namespace Eltador.PluginRegistration;

public static partial class Archicad
{
	[SupportedOSPlatform(PlatformNames.Win)]
	public class WindowsRegistration : WindowsRegistrationBase<ApplicationPrivilegeElevationCheck>
	{
		public WindowsRegistration(Eltador.Registry.IRegistryProvider registryProvider, WindowsDetection detection, ILogger logger) : base(registryProvider, detection, logger) { }

		public WindowsRegistration(Eltador.Registry.IRegistryProvider registryProvider, ILogger logger) : base(registryProvider, logger) { }

	}
}
