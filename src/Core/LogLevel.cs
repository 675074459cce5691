/*
 * The levels a log entry can have, from the most detailed to the most severe.
 */
namespace Eltador.Core;

public enum LogLevel
{
	Debug,
	Information,
	Warning,
	Error,
}
