/*
 * Builds folder paths under a source checkout's build outputs by joining the repository root and
 * build configuration, both stored at construction, with fixed subfolders. Managed plugins resolve
 * to per-project bin folders that end in a target framework. Native hosts resolve under one shared
 * native build tree, chosen by the runtime identifier of the current OS. Nothing checks that a
 * path exists, so a string comes back even before anything has been built.
 */
namespace Eltador.PluginRegistration
{
    // Resolves plugin folders relative to a local development repository checkout.
    public class LocalRepositoryPathResolver : IPathResolver
    {
        /// <summary>
        /// Every returned path starts here; it is never validated, so a relative root yields
        /// relative paths.
        /// </summary>
        private readonly string _repositoryRootPath;
        /// <summary>
        /// Inserted as a plain folder segment, such as Debug or Release, in every path this class
        /// returns.
        /// </summary>
        private readonly string _configuration;

        /// <summary>
        /// Creates a new local path resolver.
        /// </summary>
        /// <param name="repositoryRootPath">The local Eltador repository root.</param>
        /// <param name="configuration">The local build configuration, such as Debug or Release.</param>
        public LocalRepositoryPathResolver(string repositoryRootPath, string configuration)
        {
            _repositoryRootPath = repositoryRootPath;
            _configuration = configuration;
        }

        /// <summary>
        /// Returns the local folder containing Archicad native plugin assets.
        /// </summary>
        /// <param name="version">The Archicad version.</param>
        /// <returns>The native Archicad plugin asset folder.</returns>
        public string GetArchicadNativeFolder(int version)
        {
            // Any OS other than Windows, Linux included, maps to osx, so the native tree is looked
            // up under out/build/osx.
            var rid = OperatingSystem.IsWindows() ? "win-x64" : "osx";
            return Path.Combine(_repositoryRootPath, "Source", "CAD", "Native", "out", "build", rid, "Eltador.Archicad.Plugin.Host", _configuration);
        }

        /// <summary>
        /// Returns the local Archicad plugin output folder.
        /// </summary>
        /// <param name="version">The Archicad version.</param>
        /// <returns>The local Archicad plugin folder.</returns>
        public string GetArchicadPluginFolder(int version)
        {
            return Path.Combine(_repositoryRootPath, "Source", "CAD", "Eltador.Archicad.Plugin", "bin", _configuration, "net10.0");
        }

        /// <summary>
        /// Returns the local Revit plugin output folder.
        /// </summary>
        /// <param name="version">The Revit version.</param>
        /// <returns>The local Revit plugin folder.</returns>
        public string GetRevitPluginFolder(int version)
        {
            // Arms are tested top-down, so the first threshold met wins. For example, 2027 or
            // later gives net10.0-windows, 2025 or 2026 gives net8.0-windows, and anything lower,
            // including zero or a negative value, falls to net48.
            var framework = version switch
            {
                >= 2027 => "net10.0-windows",
                >= 2025 => "net8.0-windows",
                _ => "net48",
            };

            // The version also becomes part of the bin subfolder name. With version 2025 and
            // configuration Release, the path ends in bin, then the prefixed 2025 folder, then
            // Release/net8.0-windows.
            return Path.Combine(_repositoryRootPath, "Source", "CAD", "Eltador.Revit.Plugin", "bin", $"Revit{version}", _configuration, framework);
        }

        /// <summary>
        /// Returns the local Rhino plugin output folder.
        /// </summary>
        /// <param name="version">The Rhino version.</param>
        /// <returns>The local Rhino plugin folder.</returns>
        public string GetRhinoPluginFolder(int version)
        {
            // The framework segment is always net48; only the version-named bin subfolder changes
            // between versions.
            return Path.Combine(_repositoryRootPath, "Source", "CAD", "Eltador.Rhino.Plugin", "bin", $"Rhino{version}", _configuration, "net48");
        }

        /// <summary>
        /// Returns the local SketchUp plugin output folder.
        /// </summary>
        /// <returns>The local SketchUp plugin folder.</returns>
        public string GetSketchupPluginFolder()
        {
            var rid = OperatingSystem.IsWindows() ? "win-x64" : "osx";
            // Same native build tree and runtime identifier choice as the native asset folder;
            // only the host project folder differs.
            return Path.Combine(_repositoryRootPath, "Source", "CAD", "Native", "out", "build", rid, "Eltador.Sketchup.Plugin.Host", _configuration);
        }

        /// <summary>
        /// Returns the local Vectorworks plugin output folder.
        /// </summary>
        /// <returns>The local Vectorworks plugin folder.</returns>
        public string GetVectorworksPluginFolder()
        {
            // Unlike the native folder below, this is a managed build output with a fixed net10.0
            // framework segment.
            return Path.Combine(_repositoryRootPath, "Source", "CAD", "Eltador.Vectorworks.Plugin", "bin", _configuration, "net10.0");
        }

        /// <summary>
        /// Returns the local Vectorworks native plugin output folder.
        /// </summary>
        /// <returns>The local Vectorworks native plugin folder.</returns>
        public string GetVectorworksNativePluginFolder()
        {
            var rid = OperatingSystem.IsWindows() ? "win-x64" : "osx";
            // Shares the native tree layout, so a Debug build on Windows lands under
            // out/build/win-x64/<host project>/Debug.
            return Path.Combine(_repositoryRootPath, "Source", "CAD", "Native", "out", "build", rid, "Eltador.Vectorworks.Plugin.Host", _configuration);
        }
    }
}
