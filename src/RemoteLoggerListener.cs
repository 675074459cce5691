/*
 * The parent-side counterpart of RemoteLoggerWriter hosts the named pipe server, starts the child
 * process and gathers every non-empty line the child writes. Lines are buffered in _logs and
 * handed to the local logger only in the finally block. They therefore arrive as one batch, even
 * when the process fails to start or reading throws.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;

namespace Eltador.PluginRegistration;

/// <summary>
/// Helper to pass logging info between processes via a named pipe.
/// </summary>
public class RemoteLoggerListener : Disposable
{
	#region Public Constructors
	/// <inheritdoc />
	public RemoteLoggerListener(string serverName)
	{
		this._server = new NamedPipeServerStream(serverName);
		this._reader = new StreamReader(this._server);
	}
	#endregion

	#region Private Fields
	private readonly NamedPipeServerStream _server;
	private readonly StreamReader _reader;
	private readonly List<string> _logs = [];
	private Task? _connection;
	#endregion

	#region Public Methods
	/// <summary>
	/// Start a process with console interception.
	/// </summary>
	/// <param name="processStartInfo">The process start info describing the process to start.</param>
	/// <param name="localLogger">Local logger to write the remote logs to.</param>
	public bool RunWithProcess(ProcessStartInfo processStartInfo, IRawLogger localLogger)
	{
		try
		{
			using var process = new Process();
			process.StartInfo = processStartInfo;
			if (!process.Start())
			{
				localLogger.LogError("Process didn't start.");
				return false;
			}

			// Reads whatever is available, then waits up to 20 ms for the child to exit, repeating
			// until it does.
			do
			{
				this.ReadProcessOutput();
			} while (!process.WaitForExit(20));

			// Output any remaining logs, also of a child that connected and wrote just before exiting
			this.ReadProcessOutput();
			return process.ExitCode == 0;
		}
		finally
		{
			localLogger.LogRaw(_logs.ToArray());
		}
	}
	#endregion

	#region Private Methods
	private void ReadProcessOutput()
	{
		// By making the connection wait at the beginning and only in one place, we can support relatively
		// long-running processes.
		if (!this._server.IsConnected)
		{
			// Waits up to 20 ms for a client and returns when none came, so the caller's loop
			// ends when a child exits without connecting; later calls skip this once the
			// connection is up.
			this._connection ??= this._server.WaitForConnectionAsync();
			if (!this._connection.Wait(20))
				return;
		}

		while (this._reader.Peek() != -1)
		{
			var text = this._reader.ReadLine();
			// Empty lines are dropped rather than stored.
			if (!String.IsNullOrEmpty(text))
			{
				this._logs.Add(text);
			}
		}
	}
	#endregion

	#region Destructors
	/// <inheritdoc />
	protected override void Dispose(bool disposing)
	{
		this._reader.Dispose();
		this._server.Dispose();
	}
	#endregion
}
