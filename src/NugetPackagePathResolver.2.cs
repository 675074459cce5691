/*
 * Resolves plugin folders for a packaged install rooted at the given bin path. Revit and Rhino
 * plugins always sit directly in that path, and the native hosts do too unless the build is
 * portable.
 */
using System;
using System.IO;
namespace Eltador.PluginRegistration
{
    public class NugetPackagePathResolver : IPathResolver
    {
        private readonly string _binPath;
        private readonly bool _isPortableBuild;

        public NugetPackagePathResolver(string binPath, bool isPortableBuild)
        {
            _binPath = binPath;
            _isPortableBuild = isPortableBuild;
        }

        public string GetArchicadPluginFolder(int version)
        {
            // Portable builds keep native binaries in a per-platform subfolder; e.g. a portable
            // build on Windows gives <bin>/runtimes/win-x64/native.
            if (_isPortableBuild)
            {
                // Every platform other than Windows maps to osx.
                var os = OperatingSystem.IsWindows() ? "win-x64" : "osx";
                return Path.Combine(_binPath, "runtimes", os, "native");
            }

            return _binPath;
        }

        public string GetRevitPluginFolder(int version)
        {
            return _binPath;
        }

        public string GetRhinoPluginFolder(int version)
        {
            return _binPath;
        }

        public string GetSketchupPluginFolder()
        {
            if (_isPortableBuild)
            {
                var os = OperatingSystem.IsWindows() ? "win-x64" : "osx";
                return Path.Combine(_binPath, "runtimes", os, "native");
            }

            return _binPath;
        }

        public string GetVectorworksPluginFolder()
        {
            if (_isPortableBuild)
            {
                var os = OperatingSystem.IsWindows() ? "win-x64" : "osx";
                return Path.Combine(_binPath, "runtimes", os, "native");
            }

            return _binPath;
        }
    }
}
