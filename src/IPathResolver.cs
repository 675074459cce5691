/*
 * Supplies plugin folders for each supported CAD application. The Archicad, Revit and Rhino
 * folders depend on a version number.
 */
namespace Eltador.PluginRegistration;

public interface IPathResolver
{
    string GetArchicadNativeFolder(int version);
    string GetArchicadPluginFolder(int version);
    string GetRevitPluginFolder(int version);
    string GetRhinoPluginFolder(int version);
    string GetSketchupPluginFolder();
    string GetVectorworksPluginFolder();
    string GetVectorworksNativePluginFolder();
}
