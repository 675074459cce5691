/*
 * Contract for a Windows command runner with one parameterless Run method.
 */
namespace Eltador.PluginRegistration;

public interface IWindowsCommandRunner
{
    void Run();
}
