/*
 * Contract for a logger that writes a text at a level, opens scopes and tells which levels it
 * writes.
 */
namespace Eltador.Core;

public interface ILogger
{
	void Log(LogLevel level, string text);

	IDisposable BeginScope(string textBegin, string textEnd);

	bool IsEnabled(LogLevel level);
}
