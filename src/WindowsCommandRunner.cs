/*
 * Joins a queue of shell commands into one cmd.exe call and runs it elevated through the runas
 * verb, then waits for it to finish. The stop-on-error flag picks the chain operator, which
 * decides whether a failing command halts the rest. A nonzero exit code from the whole chain
 * becomes an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Runtime.Versioning;


namespace Eltador.PluginRegistration
{
    [SupportedOSPlatform("windows")]
    public class WindowsCommandRunner : IWindowsCommandRunner
    {
        private readonly IEnumerable<string> _commands;
        private readonly string _workingDirectory;
        private readonly string _chainOperator;
        private readonly ILogger _logger;
        
        #region ctor
        public WindowsCommandRunner(Queue<string> commands, string workingDirectory = "", bool stopOnError = true, ILogger logger = null)
        {
            _commands = commands;
            _workingDirectory = workingDirectory;
            // With ' && ' the next command runs only if the previous one succeeded; with ' & '
            // every command runs whatever happened before it.
            _chainOperator = stopOnError ? " && " : " & ";
            _logger = logger;
        }
        #endregion
        
        public void Run()
        {
            // Blank and whitespace-only commands are dropped, so they never form an empty link in
            // the chain. If none remain, Run returns without starting any process.
            var commandString = string.Join(_chainOperator, _commands.Where(c => !string.IsNullOrWhiteSpace(c)));
            if (string.IsNullOrEmpty(commandString))
            {
                return;
            }
            
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = _workingDirectory,
                    Arguments = $"/c {commandString}"
                }
            };

            process.Start();
            process.WaitForExit();

            var exitCode = process.ExitCode;
            // The code checked is that of cmd /c for the whole chain, so with ' && ' a failure in
            // any command ends the chain and throws here.
            if (exitCode != 0)
            {
                throw new InvalidOperationException("Failed to run command '" + commandString + "'");
            }
        }
    }
}
