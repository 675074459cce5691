/*
 * Shorthands that write a text at one level through ILogger.Log, each only when the logger says
 * that level is enabled. Exceptions are written at Error level as their ToString(), after the
 * message when one is given.
 */
namespace Eltador.Core;

public static class LoggerExtensions
{
	public static void LogDebug(this ILogger logger, string text) => logger.LogIfEnabled(LogLevel.Debug, text);

	public static void LogInformation(this ILogger logger, string text) => logger.LogIfEnabled(LogLevel.Information, text);

	public static void LogWarning(this ILogger logger, string text) => logger.LogIfEnabled(LogLevel.Warning, text);

	public static void LogError(this ILogger logger, string text) => logger.LogIfEnabled(LogLevel.Error, text);

	public static void LogException(this ILogger logger, Exception exception) => logger.LogIfEnabled(LogLevel.Error, exception.ToString());

	public static void LogException(this ILogger logger, Exception exception, string message) =>
		logger.LogIfEnabled(LogLevel.Error, message + Environment.NewLine + exception);

	private static void LogIfEnabled(this ILogger logger, LogLevel level, string text)
	{
		if (logger.IsEnabled(level))
		{
			logger.Log(level, text);
		}
	}
}
