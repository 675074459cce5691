/*
 * Writes each log entry to the console as local timestamp with UTC offset, level and text. Every
 * level counts as enabled, and BeginScope throws NotSupportedException.
 */
using System;

namespace Eltador.PluginRegistration
{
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
}
