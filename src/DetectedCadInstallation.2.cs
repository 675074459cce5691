/*
 * Holds name, version and file path strings, settable only during object initialization.
 */
using System;

namespace Eltador.PluginRegistration
{
    public class DetectedCadInstallation
    {
        public string Name { get; init; }
        public string Version { get; init; }
        public string FilePath { get; init; }
    }
}
