/*
 * Resolves plugin folders inside an installed package by returning the bin directory given at
 * construction. The three methods that branch on _isPortableBuild instead return a
 * runtimes/<rid>/native subfolder when the build is portable. The rid is win-x64 on Windows and
 * osx on every other OS. No path is checked for existence.
 */
namespace Eltador.PluginRegistration
{
    // Resolves plugin folders from downloaded NuGet packages.
    public class NugetPackagePathResolver : IPathResolver
    {
        /// <summary>
        /// Returned unchanged by every method that does not branch, and used as the base of the
        /// portable runtimes path.
        /// </summary>
        private readonly string _binPath;
        /// <summary>
        /// When true, only the branching methods move to the runtimes subfolder; all other folders
        /// stay at the bin root.
        /// </summary>
        private readonly bool _isPortableBuild;

        /// <summary>
        /// Creates a new package path resolver.
        /// </summary>
        /// <param name="binPath">The Eltador installation bin directory.</param>
        /// <param name="isPortableBuild">Whether the installed build is portable.</param>
        public NugetPackagePathResolver(string binPath, bool isPortableBuild)
        {
            _binPath = binPath;
            _isPortableBuild = isPortableBuild;
        }

        /// <summary>
        /// Returns the folder containing Archicad native plugin assets.
        /// </summary>
        /// <param name="version">The Archicad version.</param>
        /// <returns>The native Archicad plugin asset folder.</returns>
        public string GetArchicadNativeFolder(int version)
        {
            if (_isPortableBuild)
            {
                // On macOS, a bin path of /opt/app gives /opt/app/runtimes/osx/native, and Linux
                // maps to osx as well.
                var rid = OperatingSystem.IsWindows() ? "win-x64" : "osx";
                return Path.Combine(_binPath, "runtimes", rid, "native");
            }

            return _binPath;
        }

        /// <summary>
        /// Returns the folder containing the Archicad plugin.
        /// </summary>
        /// <param name="version">The Archicad version.</param>
        /// <returns>The Archicad plugin folder.</returns>
        public string GetArchicadPluginFolder(int version)
        {
            return _binPath;
        }

        /// <summary>
        /// Returns the folder containing the Revit plugin.
        /// </summary>
        /// <param name="version">The Revit version.</param>
        /// <returns>The Revit plugin folder.</returns>
        public string GetRevitPluginFolder(int version)
        {
            return _binPath;
        }

        /// <summary>
        /// Returns the folder containing the Rhino plugin.
        /// </summary>
        /// <param name="version">The Rhino version.</param>
        /// <returns>The Rhino plugin folder.</returns>
        public string GetRhinoPluginFolder(int version)
        {
            return _binPath;
        }

        /// <summary>
        /// Returns the folder containing the SketchUp plugin.
        /// </summary>
        /// <returns>The SketchUp plugin folder.</returns>
        public string GetSketchupPluginFolder()
        {
            if (_isPortableBuild)
            {
                var rid = OperatingSystem.IsWindows() ? "win-x64" : "osx";
                // Same runtimes layout and runtime identifier choice as the native asset folder
                // above.
                return Path.Combine(_binPath, "runtimes", rid, "native");
            }

            return _binPath;
        }

        /// <summary>
        /// Returns the folder containing the Vectorworks plugin.
        /// </summary>
        /// <returns>The Vectorworks plugin folder.</returns>
        public string GetVectorworksPluginFolder()
        {
            if (_isPortableBuild)
            {
                var rid = OperatingSystem.IsWindows() ? "win-x64" : "osx";
                // This managed-folder request also moves under the runtimes subfolder for portable
                // builds.
                return Path.Combine(_binPath, "runtimes", rid, "native");
            }

            return _binPath;
        }

        /// <summary>
        /// Returns the folder containing the Vectorworks native plugin.
        /// </summary>
        /// <returns>The Vectorworks native plugin folder.</returns>
        public string GetVectorworksNativePluginFolder()
        {
            // Unlike the folder above, this one stays at the bin root even for portable builds.
            return _binPath;
        }
    }
}
