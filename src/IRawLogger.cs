/*
 * Extends ILogger with raw output of one line or many lines.
 */
namespace Eltador.PluginRegistration;

public interface IRawLogger : ILogger
{
    void LogRaw(string line);
    void LogRaw(string[] lines);
}
