namespace Eltador.PluginRegistration;

/// <summary>
/// Central class for determining the current build configuration.
/// </summary>
public static class BuildMode
{
	/// <summary>
	/// Runtime property indicating whether the application is being built in Debug configuration.
	/// </summary>
	public static bool IsDebug =>
#if DEBUG
		true;
#else
		false;
#endif

	/// <summary>
	/// Name of the current build configuration, either "Debug" or "Release".
	/// </summary>
	public static string Configuration => IsDebug ? "Debug" : "Release";

	/// <summary>
	/// Indicates whether the application is built for .NET (Core).
	/// </summary>
	public static bool IsNetCore =>
#if NET
		true;
#else
		false;
#endif
}
