namespace Eltador.PluginRegistration
{
    // Describes how Eltador plugins should be unregistered from installed CAD applications.
    public record PluginUnregistrationParameters(IPathResolver PathResolver, bool UnregisterCurrentUserOnly = false);
}
