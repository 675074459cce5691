/*
 * This child-side logger sends each message as one timestamped line over a named pipe client, and
 * can also mirror it to a console logger. It connects in the constructor. If the pipe is not
 * connected when a message arrives, it tries again, and each attempt waits up to 30 seconds.
 * WaitUntilAllRead is meant to be called before disposal, so the reader can take the written lines
 * before the pipe closes.
 */
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace Eltador.PluginRegistration;

/// <summary>
/// Logger implementation which sends all messages via a named pipe.
/// </summary>
public class RemoteLoggerWriter : Disposable, ILogger
{
	#region Public Constructors
	/// <summary>
	/// Initializes a new instance of the <see cref="RemoteLoggerWriter"/> class.
	/// </summary>
	/// <param name="serverName">Name of the pipe to connect to.</param>
	/// <param name="localLogger">Optional local logger that also receives all messages.</param>
	public RemoteLoggerWriter(string serverName, ConsoleLogger? localLogger = null)
	{
		this._serverName = serverName;
		this._localLogger = localLogger;

		// After a failed connect both fields are null, so IsConnected is false and the next Log
		// call retries.
		if (!this.TryConnect())
		{
			this._client = null;
			this._writer = null;
		}
	}
	#endregion

	#region Private Fields
	private readonly string _serverName;
	private readonly ConsoleLogger? _localLogger;
	private NamedPipeClientStream? _client;
	private StreamWriter? _writer;
	#endregion

	#region Private Properties
	private bool IsConnected => _client?.IsConnected ?? false;
	#endregion

	#region Private Methods
	private bool TryConnect()
	{
		// A client left from a broken connection is released before it is replaced.
		this._client?.Dispose();
		this._client = new NamedPipeClientStream(this._serverName);
		try
		{
			this._client.Connect(TimeSpan.FromSeconds(30));
		}
		catch (TimeoutException)
		{
			// No listener came within the time; the client stays unconnected.
		}

		if (this._client.IsConnected)
		{
			// AutoFlush pushes each line into the pipe as it is written, so the listener's polling
			// sees it without waiting for disposal.
			this._writer = new StreamWriter(this._client) { AutoFlush = true };
			return true;
		}

		this._localLogger?.LogError("Failed to connect to remote logging endpoint.");
		this._client.Dispose();
		return false;
	}
	#endregion

	#region Public Methods
	/// <inheritdoc />
	public void Log(LogLevel level, string text)
	{
		this._localLogger?.Log(level, text);
		// The writer is non-null here because IsConnected or a successful TryConnect both mean a
		// writer was created. Each line is local time with milliseconds and UTC offset, the level
		// and the text, separated by " | ".
		if (this.IsConnected || this.TryConnect())
		{
			this._writer!.WriteLine($"{DateTime.Now:yyyy.MM.dd HH:mm:ss.fff zzz} | {level} | {text}");
		}
		else
		{
			this._localLogger?.LogError("Remote Logger disconnected.");
		}
	}

	/// <inheritdoc />
	public IDisposable BeginScope(string textBegin, string textEnd)
	{
		// Scopes are not supported, and every call throws.
		throw new NotSupportedException();
	}

	/// <inheritdoc />
	public bool IsEnabled(LogLevel level) => true;

	/// <summary>
	/// Waits for the remote endpoint to read the written data.
	/// </summary>
	/// <param name="timeout">The timeout.</param>
	public void WaitUntilAllRead(TimeSpan timeout)
	{
		// Only Windows and macOS are handled; any other platform throws
		// PlatformNotSupportedException.
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
		{
			RunWithTimeoutAsync(Task.Run(() =>
			{
				// This blocks until the remote process has read the full data in the pipe.
				this._client?.WaitForPipeDrain();
				return true;
			}), timeout).GetAwaiter().GetResult();
		}
		else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
		{
			// .NET Core does not support WaitForPipeDrain (so far, as of v1).
			// See https://github.com/dotnet/corefx/issues/36372
			// See https://github.com/dotnet/corefx/issues/36373
			// So we have to approximate the behavior, by simply waiting a while.
			Task.Delay(TimeSpan.FromMilliseconds(100)).Wait();
		}
		else
		{
			throw new PlatformNotSupportedException("Running on unknown platform.");
		}
	}

	/// <summary>
	/// Races the task against a delay. If the task wins, the delay is cancelled and the task is
	/// awaited, so its result or exception comes through. If the delay wins, a TimeoutException is
	/// thrown and the task is left running.
	/// </summary>
	private static async Task<TResult> RunWithTimeoutAsync<TResult>(Task<TResult> task, TimeSpan timeout)
	{
		var timeoutCancellationTokenSource = new CancellationTokenSource();

		try
		{
			var completedTask = await Task.WhenAny(task, Task.Delay(timeout, timeoutCancellationTokenSource.Token));
			if (completedTask == task)
			{
				timeoutCancellationTokenSource.Cancel();
				return await task;  // Very important in order to propagate exceptions
			}
			else
			{
				throw new TimeoutException("The operation has timed out.");
			}
		}
		finally
		{
			timeoutCancellationTokenSource?.Dispose();
		}
	}
	#endregion

	#region Destructors
	/// <inheritdoc />
	protected override void Dispose(bool disposing)
	{
		// The writer is disposed first, so its buffered text is flushed before the client stream
		// closes.
		this._writer?.Dispose();
		this._client?.Dispose();
	}
	#endregion
}
