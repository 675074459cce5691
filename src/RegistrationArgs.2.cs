/*
 * Parses command-line options into an immutable argument set. The three location options each
 * consume the following argument as a base directory and pick a path resolver for it. The flags
 * --all-users and --unregister are plain switches, and any other token throws ArgumentException.
 */
using System;
using System.IO;

namespace Eltador.PluginRegistration
{
    public class RegistrationArgs
    {
        public IPathResolver Resolver { get; init; }
        public string BaseDirectory { get; init; }
        public bool AllUser { get; init; }
        public bool Unregister { get; init; }

        public static RegistrationArgs Parse(string[] args)
        {
            // Without a location option the resolver stays null and the base directory defaults to
            // the current directory ".".
            IPathResolver resolver = null;
            var baseDirectory = ".";
            var allUser = false;
            var unregister = false;

            for (var i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                switch (arg)
                {
                    case "--nuget":
                        // The ++i consumes the value, so the loop skips it. If several location
                        // options appear, the last one sets both the resolver and the directory.
                        baseDirectory = args[++i];
                        resolver = new NugetPackagePathResolver(baseDirectory, isPortableBuild: false);
                        break;
                    case "--nuget-portable":
                        baseDirectory = args[++i];
                        resolver = new NugetPackagePathResolver(baseDirectory, isPortableBuild: true);
                        break;
                    case "--local-repo":
                        baseDirectory = args[++i];
                        resolver = new LocalRepositoryPathResolver(baseDirectory, BuildMode.Configuration);
                        break;
                    case "--all-users":
                        allUser = true;
                        break;
                    case "--unregister":
                        unregister = true;
                        break;
                    default:
                        throw new ArgumentException($"Unknown argument '{arg}'");
                }
            }

            // Path.GetFullPath resolves the directory against the current working directory; e.g.
            // "." becomes that directory's absolute path.
            return new RegistrationArgs
            {
                Resolver = resolver,
                BaseDirectory = Path.GetFullPath(baseDirectory),
                AllUser = allUser,
                Unregister = unregister,
            };
        }
    }
}
