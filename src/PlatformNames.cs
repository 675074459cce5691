/*
 * Platform names that SupportedOSPlatform attributes take.
 */
namespace Eltador.PluginRegistration;

public static class PlatformNames
{
	public const string Win = "windows";
	public const string Mac = "macos";
}
