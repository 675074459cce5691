/*
 * Declares a service that maps each CAD product, some by an integer version, to its plugin folder
 * path.
 */
namespace Eltador.PluginRegistration;

public interface IPathResolver
{
    string GetArchicadPluginFolder(int version);
    string GetRevitPluginFolder(int version);
    string GetRhinoPluginFolder(int version);
    string GetSketchupPluginFolder();
    string GetVectorworksPluginFolder();
}
