/*
 * Bundles the all-users flag and the path resolver that Program passes unchanged to every
 * registration's Register or Unregister call.
 */
using Microsoft.Win32;
using Eltador.Registry;

namespace Eltador.PluginRegistration
{
    public class PluginRegistrationParameters
    {
        public PluginRegistrationParameters(bool shouldRegisterForAllUsers, IPathResolver pathResolver)
        {
            ShouldRegisterForAllUsers = shouldRegisterForAllUsers;
            PathResolver = pathResolver;
        }

        public bool ShouldRegisterForAllUsers { get; }
        public IPathResolver PathResolver { get; }
    }
}
