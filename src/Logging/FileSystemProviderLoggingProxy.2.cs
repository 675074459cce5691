/*
 * Wraps another file-system provider, forwards every call to it with the same arguments, and
 * writes one debug line per call to the logger. Several synchronous reads and queries log in a
 * finally block after the inner call, so the line carries the result, or the initial placeholder
 * if the call threw. All other calls, including every async one, log before forwarding, so the
 * line records the attempt even when the inner call then fails. Returned streams, writers, info
 * objects, sequences and watchers are handed back unwrapped, so using them afterwards is not
 * logged here.
 */
using Eltador.FileSystem;
using System.Runtime.CompilerServices;

namespace Eltador.PluginRegistration.Logging;

public class FileSystemProviderLoggingProxy : IFileSystemProvider
{
    /// <summary>
    /// Every method forwards to this provider; the proxy adds logging and never changes arguments
    /// or results.
    /// </summary>
    private readonly IFileSystemProvider _fileSystemProvider;
    private readonly ILogger _logger;

    public FileSystemProviderLoggingProxy(IFileSystemProvider fileSystemProvider, ILogger logger)
    {
        _fileSystemProvider = fileSystemProvider;
        _logger = logger;
    }

    /// <summary>
    /// Assigning inside the return keeps the array in result for the finally log. On success this
    /// logs e.g. "ReadAllBytes('a.bin') &lt;12 bytes&gt;"; if the inner read throws, result stays
    /// null, the count interpolates as empty ("&lt; bytes&gt;"), and the exception still
    /// propagates.
    /// </summary>
    public byte[] ReadAllBytes(string filename)
    {
        byte[]? result = null;
        try { return result = _fileSystemProvider.ReadAllBytes(filename); }
        finally { _logger.LogDebug($"{nameof(ReadAllBytes)}('{filename}') <{result?.Length} bytes>"); }
    }

    /// <summary>
    /// Logs before awaiting, so only the call and whether the token can be canceled are recorded,
    /// not the byte count; a default token reports as not cancelable. Failures or cancellation from
    /// the inner task surface after this line is written.
    /// </summary>
    public async Task<byte[]> ReadAllBytesAsync(string filename, CancellationToken cancellationToken = default)
    {
        string state = cancellationToken.CanBeCanceled ? nameof(cancellationToken.CanBeCanceled) : " CantBeCanceled";
        _logger.LogDebug($"{nameof(ReadAllBytesAsync)}('{filename}', {state})");
        return await _fileSystemProvider.ReadAllBytesAsync(filename, cancellationToken);
    }

    /// <summary>
    /// Same finally pattern as ReadAllBytes; the logged length counts chars of the decoded string,
    /// not bytes on disk.
    /// </summary>
    public string ReadAllText(string filename)
    {
        string? result = null;
        try { return result = _fileSystemProvider.ReadAllText(filename); }
        finally { _logger.LogDebug($"{nameof(ReadAllText)}('{filename}') <{result?.Length} chars>"); }
    }

    public async Task<string> ReadAllTextAsync(string filename)
    {
        _logger.LogDebug($"ReadAllTextAsync('{filename}')");
        return await _fileSystemProvider.ReadAllTextAsync(filename);
    }

    /// <summary>
    /// A null bufferSize prints as nothing after the comma. The stream is returned as is, so reads
    /// from it bypass this logger.
    /// </summary>
    public Stream OpenRead(string filename, int? bufferSize = null)
    {
        _logger.LogDebug($"{nameof(OpenRead)}('{filename}', {bufferSize})");
        return _fileSystemProvider.OpenRead(filename, bufferSize);
    }

    /// <summary>
    /// Logged before the write, so a failed write still leaves this line. Null content logs an
    /// empty count instead of throwing here; what null means is left to the inner provider.
    /// </summary>
    public void WriteAllBytes(string filename, byte[] content)
    {
        _logger.LogDebug($"{nameof(WriteAllBytes)}('{filename}', {content?.Length} bytes)");
        _fileSystemProvider.WriteAllBytes(filename, content);
    }

    public async Task WriteAllBytesAsync(string filename, byte[] content)
    {
        _logger.LogDebug($"{nameof(WriteAllBytesAsync)}('{filename}', {content?.Length} bytes)");
        await _fileSystemProvider.WriteAllBytesAsync(filename, content);
    }

    public void WriteAllText(string filename, string content)
    {
        _logger.LogDebug($"{nameof(WriteAllText)}('{filename}', {content?.Length} chars)");
        _fileSystemProvider.WriteAllText(filename, content);
    }

    public async Task WriteAllTextAsync(string filename, string content)
    {
        _logger.LogDebug($"{nameof(WriteAllTextAsync)}('{filename}', {content?.Length} chars)");
        await _fileSystemProvider.WriteAllTextAsync(filename, content);
    }

    public Stream OpenWrite(string filename)
    {
        _logger.LogDebug($"OpenWrite('{filename}')");
        return _fileSystemProvider.OpenWrite(filename);
    }

    public Stream Create(string filename)
    {
        _logger.LogDebug($"Create('{filename}')");
        return _fileSystemProvider.Create(filename);
    }

    public Stream Create(string filename, int bufferSize, FileOptions options)
    {
        _logger.LogDebug($"{nameof(Create)}('{filename}', {bufferSize}, {options})");
        return _fileSystemProvider.Create(filename, bufferSize, options);
    }

    public StreamWriter CreateText(string filename)
    {
        _logger.LogDebug($"CreateText('{filename}')");
        return _fileSystemProvider.CreateText(filename);
    }

    /// <summary>
    /// The log cannot tell a thrown exception from a false answer, because both leave result at
    /// false.
    /// </summary>
    public bool Exists(string filename)
    {
        bool result = false;
        try { return result = _fileSystemProvider.Exists(filename); }
        finally { _logger.LogDebug($"{nameof(Exists)}('{filename}') <{result}>"); }
    }

    public void Move(string currentPath, string newPath)
    {
        _logger.LogDebug($"{nameof(Move)}('{currentPath}', '{newPath}')");
        _fileSystemProvider.Move(currentPath, newPath);
    }

    /// <summary>
    /// Virtual, like DeleteDirectory, so a subclass can change delete behavior; an override that
    /// does not call base also drops this log line and the forwarding.
    /// </summary>
    public virtual void Delete(string filename)
    {
        _logger.LogDebug($"Delete('{filename}')");
        _fileSystemProvider.Delete(filename);
    }

    public bool DirectoryExists(string dirName)
    {
        bool result = false;
        try { return result = _fileSystemProvider.DirectoryExists(dirName); }
        finally { _logger.LogDebug($"{nameof(DirectoryExists)}('{dirName}') <{result}>"); }
    }

    public IFileInfo GetFileInfo(string filename)
    {
        _logger.LogDebug($"GetFileInfo('{filename}')");
        return _fileSystemProvider.GetFileInfo(filename);
    }

    public IDirectoryInfo GetDirectoryInfo(string dirName)
    {
        _logger.LogDebug($"GetDirectoryInfo('{dirName}')");
        return _fileSystemProvider.GetDirectoryInfo(dirName);
    }

    public void CreateDirectory(string dirName)
    {
        _logger.LogDebug($"CreateDirectory('{dirName}')");
        _fileSystemProvider.CreateDirectory(dirName);
    }

    /// <summary>
    /// The sequence is returned exactly as the inner provider built it; if it is lazy, enumeration
    /// and any errors from it happen after this line, outside the proxy.
    /// </summary>
    public IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption searchOption)
    {
        _logger.LogDebug($"{nameof(EnumerateFiles)}('{path}', '{searchPattern}', {searchOption})");
        return _fileSystemProvider.EnumerateFiles(path, searchPattern, searchOption);
    }

    public IFileSystemWatcher CreateFileSystemWatcher(string path, string filter, WatcherSpecs specs)
    {
        _logger.LogDebug($"{nameof(CreateFileSystemWatcher)}('{path}', '{filter}', {specs})");
        return _fileSystemProvider.CreateFileSystemWatcher(path, filter, specs);
    }

    public virtual void DeleteDirectory(string path, bool recursive)
    {
        _logger.LogDebug($"{nameof(DeleteDirectory)}('{path}', {recursive})");
        _fileSystemProvider.DeleteDirectory(path, recursive);
    }

    /// <summary>
    /// The defaults match every name in the top directory only. The logged count is the number of
    /// paths returned, empty if the inner call threw.
    /// </summary>
    public string[] GetFiles(
        string sourceDirectory,
        string pattern = "*",
        SearchOption searchOption = SearchOption.TopDirectoryOnly)
    {
        string[]? result = null;
        try { return result = _fileSystemProvider.GetFiles(sourceDirectory, pattern, searchOption); }
        finally { _logger.LogDebug($"{nameof(GetFiles)}('{sourceDirectory}', '{pattern}', {searchOption}) <{result?.Length} count>"); }
    }

    public string[] GetDirectories(string sourceDirectory)
    {
        string[]? result = null;
        try { return result = _fileSystemProvider.GetDirectories(sourceDirectory); }
        finally { _logger.LogDebug($"{nameof(GetDirectories)}('{sourceDirectory}') <{result?.Length} count>"); }
    }

    public void Copy(string sourceFile, string targetFile, bool overwrite = true)
    {
        _logger.LogDebug($"{nameof(Copy)}('{sourceFile}', '{targetFile}', {overwrite})");
        _fileSystemProvider.Copy(sourceFile, targetFile, overwrite);
    }

    public string[] ReadAllLines(string filename)
    {
        string[]? result = null;
        try { return result = _fileSystemProvider.ReadAllLines(filename); }
        finally { _logger.LogDebug($"{nameof(ReadAllLines)}('{filename}') <{result?.Length} count>"); }
    }

    public async Task<string[]> ReadAllLinesAsync(string filename)
    {
        _logger.LogDebug($"ReadAllLinesAsync('{filename}')");
        return await _fileSystemProvider.ReadAllLinesAsync(filename);
    }

    public void WriteAllLines(string filename, IReadOnlyCollection<string> lines)
    {
        _logger.LogDebug($"{nameof(WriteAllLines)}('{filename}', {lines?.Count} lines)");
        _fileSystemProvider.WriteAllLines(filename, lines);
    }

    public async Task WriteAllLinesAsync(string filename, IReadOnlyCollection<string> lines)
    {
        _logger.LogDebug($"{nameof(WriteAllLinesAsync)}('{filename}', {lines?.Count} lines)");
        await _fileSystemProvider.WriteAllLinesAsync(filename, lines);
    }

    /// <summary>
    /// Nothing is passed in, so the generated name is the only detail worth logging; it is empty in
    /// the log if the inner call threw.
    /// </summary>
    public string GetTempFileName()
    {
        string? result = null;
        try { return result = _fileSystemProvider.GetTempFileName(); }
        finally { _logger.LogDebug($"GetTempFileName() <{result}>"); }
    }

    /// <summary>
    /// The cast to object lets the conditional mix a char and a DateTime. The default DateTime
    /// serves as the failure marker, so an exception logs "&lt;-&gt;"; a real timestamp equal to
    /// DateTime.MinValue would log the same way.
    /// </summary>
    public DateTime GetLastWriteTime(string filename)
    {
        DateTime result = default;
        try { return result = _fileSystemProvider.GetLastWriteTime(filename); }
        finally { _logger.LogDebug($"{nameof(GetLastWriteTime)}('{filename}') <{(result == default ? (object)'-' : result)}>"); }
    }

    /// <summary>
    /// The link info comes back unwrapped, as with GetFileInfo, so later use of it is not logged.
    /// </summary>
    public IFileInfo CreateSymbolicLink(string path, string pathToTarget)
    {
        _logger.LogDebug($"{nameof(CreateSymbolicLink)}('{path}', '{pathToTarget}')");
        return _fileSystemProvider.CreateSymbolicLink(path, pathToTarget);
    }

    public IDirectoryInfo CreateDirectorySymbolicLink(string path, string pathToTarget)
    {
        _logger.LogDebug($"{nameof(CreateDirectorySymbolicLink)}('{path}', '{pathToTarget}')");
        return _fileSystemProvider.CreateDirectorySymbolicLink(path, pathToTarget);
    }

}
