/*
 * Writes every entry to standard output with a local timestamp and its level; all levels are
 * enabled, and BeginScope always throws.
 */
namespace Eltador.PluginRegistration;

public class ConsoleLogger : ILogger
{
	public void Log(LogLevel level, string text)
	{
		Console.WriteLine($"{DateTime.Now:yyyy.MM.dd HH:mm:ss.fff zzz} | {level} | {text}");
	}

	public IDisposable BeginScope(string textBegin, string textEnd)
	{
		throw new NotSupportedException();
	}

	public bool IsEnabled(LogLevel level)
	{
		return true;
	}
}
