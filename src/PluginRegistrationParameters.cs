namespace Eltador.PluginRegistration
{
    // Describes how Eltador plugins should be registered with installed CAD applications.
    public record PluginRegistrationParameters(IPathResolver PathResolver, bool ShouldRegisterForAllUsers, bool RegisterForFutureUsers = false);
}
