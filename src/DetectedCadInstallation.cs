/*
 * Immutable value holding a found CAD application's name, version text and path.
 */
namespace Eltador.PluginRegistration;

public readonly record struct DetectedCadInstallation(string Name, string Version, string FilePath);
