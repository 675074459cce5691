/*
 * Fixed build flags: IsDebug is false, so Configuration is always "Release"; IsNetCore is true.
 */
namespace Eltador.PluginRegistration
{
    public static class BuildMode
    {
        public static bool IsDebug => false;

        public static string Configuration => IsDebug ? "Debug" : "Release";

        public static bool IsNetCore => true;
    }
}
