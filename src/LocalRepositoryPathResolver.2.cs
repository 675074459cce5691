/*
 * Maps each host plugin to its build output folder inside a source checkout, using the root and
 * configuration given at construction. The native hosts (Archicad, SketchUp, Vectorworks) share
 * the Source/Native/out/build/<rid> tree, while Revit and Rhino use per-version folders under
 * their own project's bin.
 */
using System;
using System.IO;

namespace Eltador.PluginRegistration
{
    public class LocalRepositoryPathResolver : IPathResolver
    {
        private readonly string _repositoryRootPath;
        private readonly string _configuration;

        public LocalRepositoryPathResolver(string repositoryRootPath, string configuration)
        {
            _repositoryRootPath = repositoryRootPath;
            _configuration = configuration;
        }

        public string GetArchicadPluginFolder(int version)
        {
            // Any platform other than Windows, not only macOS, maps to the osx output folder.
            var os = OperatingSystem.IsWindows() ? "win-x64" : "osx";
            return Path.Combine(_repositoryRootPath, "Source", "Native", "out", "build", os, "Eltador.Archicad.Plugin.Host", _configuration);
        }

        public string GetRevitPluginFolder(int version)
        {
            // Revit 2025 and later use the net8.0-windows build and earlier versions use net48;
            // e.g. version 2024 with Release gives
            // Source/Eltador.Revit.Plugin/bin/Revit2024/Release/net48.
            var frameworkExtension = version >= 2025 ? "net8.0-windows" : "net48";

            return Path.Combine(_repositoryRootPath, "Source", "Eltador.Revit.Plugin", "bin", $"Revit{version}", _configuration, frameworkExtension);
        }

        public string GetRhinoPluginFolder(int version)
        {
            return Path.Combine(_repositoryRootPath, "Source", "Eltador.Rhino.Plugin", "bin", $"Rhino{version}", _configuration, "net48");
        }

        public string GetSketchupPluginFolder()
        {
            var os = OperatingSystem.IsWindows() ? "win-x64" : "osx";
            return Path.Combine(_repositoryRootPath, "Source", "Native", "out", "build", os, "Eltador.Sketchup.Plugin.Host", _configuration);
        }

        public string GetVectorworksPluginFolder()
        {
            var os = OperatingSystem.IsWindows() ? "win-x64" : "osx";
            return Path.Combine(_repositoryRootPath, "Source", "Native", "out", "build", os, "Eltador.Vectorworks.Plugin.Host", _configuration);
        }
    }
}
