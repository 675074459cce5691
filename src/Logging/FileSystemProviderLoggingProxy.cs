/*
 * Wraps another file system provider and writes one debug log line per call, passing every
 * argument on unchanged and returning the inner result as is. Calls whose result is worth
 * recording, such as reads, existence checks, listings, temp names and write times, keep it in a
 * local and log inside finally. Those lines are therefore written even when the inner call throws,
 * showing a null or default result. All other calls log before delegating, so a logged line does
 * not prove the call succeeded. No state is kept beyond the two references given to the
 * constructor.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using Mono.Unix;
using Eltador.FileSystem;

namespace Eltador.PluginRegistration.Logging;

/// <summary>
/// Implementation of <see cref="IFileSystemProvider"/> which logs all method
/// calls to a passed <see cref="_logger"/> before invoking the corresponding
/// method of the passed <see cref="_fileSystemProvider"/>.
/// To log details about the result of the invocation a pattern like this
/// can be used, since the result is not known before the invocation:
/// var result = null;
/// try {
/// result = _fileSystemProvider.<method>();
/// } finally {
///     _logger.LogDebug<method>Result would have been {result});
/// }
/// </summary>
public class FileSystemProviderLoggingProxy : IFileSystemProvider
{
    private readonly IFileSystemProvider _fileSystemProvider;
    private readonly ILogger _logger;

    #region ctor
    /// <summary>
    /// Neither argument is checked for null here.
    /// </summary>
    public FileSystemProviderLoggingProxy(IFileSystemProvider fileSystemProvider, ILogger logger)
    {
        _fileSystemProvider = fileSystemProvider;
        _logger = logger;
    }
    #endregion
    
    #region ReadAllBytes
    public byte[] ReadAllBytes(string filename)
    {
        // Starts as null so that, if the inner read throws, the finally block still logs. A null
        // LongLength interpolates as nothing, which gives '< bytes>'.
        byte[] content = null;
        try
        {
            content = _fileSystemProvider.ReadAllBytes(filename);
        }
        finally
        {
            // A 1024-byte file logs as ReadAllBytes('path') <1024 bytes>.
            _logger.LogDebug(nameof(ReadAllBytes) + $"('{filename}') <{content?.LongLength} bytes>");
        }
        return content;
    }

    public async Task<byte[]> ReadAllBytesAsync(string filename, CancellationToken cancellationToken = default)
    {
        // Only the start of the call is logged; the size read is not recorded. A default token
        // cannot be canceled, so calls made without a token log the second text.
        _logger.LogDebug(nameof(ReadAllBytesAsync) + $"('{filename}', {(cancellationToken.CanBeCanceled ? nameof(cancellationToken.CanBeCanceled) : " CantBeCanceled")})");
        return await _fileSystemProvider.ReadAllBytesAsync(filename, cancellationToken);
    }

    public string ReadAllText(string filename)
    {
        string content = null;
        try
        {
            content = _fileSystemProvider.ReadAllText(filename);
        }
        finally
        {
            // Length counts UTF-16 chars, not bytes, so it can differ from the size of the file on
            // disk.
            _logger.LogDebug(nameof(ReadAllText) + $"('{filename}') <{content?.Length} chars>");
        }
        return content;
    }

    public async Task<string> ReadAllTextAsync(string filename)
    {
        // Async reads log only on entry. A failure surfaces from the awaited task without a second
        // log line.
        _logger.LogDebug(nameof(ReadAllTextAsync) + $"('{filename}')");
        return await _fileSystemProvider.ReadAllTextAsync(filename);
    }

    public Stream OpenRead(string filename, int? bufferSize = null)
    {
        // A null bufferSize renders as an empty argument, for example OpenRead('a.txt', ).
        _logger.LogDebug(nameof(OpenRead) + $"('{filename}', {bufferSize})");
        // The stream is returned unwrapped, so reads through it are not logged.
        return _fileSystemProvider.OpenRead(filename, bufferSize);
    }
    #endregion
    
    #region WriteAllBytes
    public void WriteAllBytes(string filename, byte[] content)
    {
        // content is dereferenced for its length before delegation, so a null array throws here
        // and never reaches the inner provider.
        _logger.LogDebug(nameof(WriteAllBytes) + $"('{filename}', {content.LongLength} bytes)");
        _fileSystemProvider.WriteAllBytes(filename, content);
    }

    public async Task WriteAllBytesAsync(string filename, byte[] content)
    {
        _logger.LogDebug(nameof(WriteAllBytesAsync) + $"('{filename}', {content.LongLength} bytes)");
        await _fileSystemProvider.WriteAllBytesAsync(filename, content);
    }

    public void WriteAllText(string filename, string content)
    {
        // As with the byte overloads, a null string throws while the log text is being built.
        _logger.LogDebug(nameof(WriteAllText) + $"('{filename}', {content.Length} chars)");
        _fileSystemProvider.WriteAllText(filename, content);
    }

    public async Task WriteAllTextAsync(string filename, string content)
    {
        _logger.LogDebug(nameof(WriteAllTextAsync) + $"('{filename}', {content.Length} chars)");
        await _fileSystemProvider.WriteAllTextAsync(filename, content);
    }

    public Stream OpenWrite(string filename)
    {
        _logger.LogDebug(nameof(OpenWrite) + $"('{filename}')");
        // The stream comes straight from the inner provider, so writes through it are not logged;
        // the same holds for Create and CreateText.
        return _fileSystemProvider.OpenWrite(filename);
    }
    #endregion

    #region Create
    public Stream Create(string filename)
    {
        _logger.LogDebug(nameof(Create) + $"('{filename}')");
        return _fileSystemProvider.Create(filename);
    }
    
    public Stream Create(string filename, int bufferSize, FileOptions options)
    {
        _logger.LogDebug(nameof(Create) + $"('{filename}', {bufferSize}, {options})");
        return _fileSystemProvider.Create(filename, bufferSize, options);
    }
    #endregion
    
    #region CreateText
    public StreamWriter CreateText(string filename)
    {
        _logger.LogDebug(nameof(CreateText) + $"('{filename}')");
        return _fileSystemProvider.CreateText(filename);
    }
    #endregion
    
    #region Exists
    public bool Exists(string filename)
    {
        // Defaults to false, so a throwing inner call logs <False>, which looks the same in the
        // log as a missing file.
        var exists = false;
        try
        {
            exists = _fileSystemProvider.Exists(filename);
        }
        finally
        {
            _logger.LogDebug(nameof(Exists) + $"('{filename}') <{exists}>");
        }
        return exists;
    }
    #endregion
    
    #region Move
    public void Move(string currentPath, string newPath)
    {
        _logger.LogDebug(nameof(Move) + $"('{currentPath}', '{newPath}')");
        _fileSystemProvider.Move(currentPath, newPath);
    }
    #endregion
    
    #region Delete
    /// <summary>
    /// Delete and DeleteDirectory are virtual, so a subclass can override the destructive
    /// operations alone.
    /// </summary>
    public virtual void Delete(string filename)
    {
        _logger.LogDebug(nameof(Delete) + $"('{filename}')");
        _fileSystemProvider.Delete(filename);
    }
    #endregion
    
    #region DirectoryExists
    public bool DirectoryExists(string dirName)
    {
        var exists = false;
        try
        {
            exists = _fileSystemProvider.DirectoryExists(dirName);
        }
        finally
        {
            _logger.LogDebug(nameof(DirectoryExists) + $"('{dirName}') <{exists}>)");
        }
        return exists;
    }
    #endregion
    
    #region GetFileInfo
    public IFileInfo GetFileInfo(string filename)
    {
        _logger.LogDebug(nameof(GetFileInfo) + $"('{filename}')");
        // The returned info object comes from the inner provider unwrapped, so operations on it
        // bypass this proxy; the same applies to directory infos and watchers.
        return _fileSystemProvider.GetFileInfo(filename);
    }
    #endregion
    
    #region GetDirectoryInfo
    public IDirectoryInfo GetDirectoryInfo(string dirName)
    {
        _logger.LogDebug(nameof(GetDirectoryInfo) + $"('{dirName}')");
        return _fileSystemProvider.GetDirectoryInfo(dirName);
    }
    #endregion

    #region CreateDirectory
    public void CreateDirectory(string dirName)
    {
        _logger.LogDebug(nameof(CreateDirectory) + $"('{dirName}')");
        _fileSystemProvider.CreateDirectory(dirName);
    }
    #endregion
    
    #region EnumerateFiles
    public IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption searchOption)
    {
        // The line is written when the method is called, not when the returned sequence is
        // enumerated, and no count is logged because the sequence is passed through unchanged.
        _logger.LogDebug(nameof(EnumerateFiles) + $"('{path}', '{searchPattern}', {searchOption})");
        return _fileSystemProvider.EnumerateFiles(path, searchPattern, searchOption);
    }
    
    public IEnumerable<string> EnumerateFiles(string path, string searchPattern, EnumerationOptions enumerationOptions)
    {
        _logger.LogDebug(nameof(EnumerateFiles) + $"('{path}', '{searchPattern}', {enumerationOptions})");
        return _fileSystemProvider.EnumerateFiles(path, searchPattern, enumerationOptions);
    }
    #endregion
    
    #region CreateFileSystemWatcher
    public IFileSystemWatcher CreateFileSystemWatcher(string path, string filter, WatcherSpecs specs)
    {
        _logger.LogDebug(nameof(CreateFileSystemWatcher) + $"('{path}', '{filter}', {specs})");
        return _fileSystemProvider.CreateFileSystemWatcher(path, filter, specs);
    }
    #endregion

    #region DeleteDirectory
    public virtual void DeleteDirectory(string path, bool recursive)
    {
        _logger.LogDebug(nameof(DeleteDirectory) + $"('{path}', {recursive})");
        _fileSystemProvider.DeleteDirectory(path, recursive);
    }
    #endregion
    
    #region GetFiles
    public string[] GetFiles(string sourceDirectory, string pattern = "*", SearchOption searchOption = SearchOption.TopDirectoryOnly)
    {
        // Null on failure logs an empty count, such as GetFiles('dir', '*', TopDirectoryOnly) <
        // count>. A successful call with three matches logs <3 count>.
        string[] resultFiles = null;
        try
        {
            resultFiles = _fileSystemProvider.GetFiles(sourceDirectory, pattern, searchOption);
        }
        finally
        {
            _logger.LogDebug(nameof(GetFiles) + $"('{sourceDirectory}', '{pattern}', {searchOption}) <{resultFiles?.Length} count>");
        }
        return resultFiles;
    }
    
    public string[] GetFiles(string sourceDirectory, string pattern, EnumerationOptions enumerationOptions)
    {
        string[] resultFiles = null;
        try
        {
            resultFiles = _fileSystemProvider.GetFiles(sourceDirectory, pattern, enumerationOptions);
        }
        finally
        {
            // EnumerationOptions does not override ToString, so the log shows its type name rather
            // than its settings.
            _logger.LogDebug(nameof(GetFiles) + $"('{sourceDirectory}', '{pattern}', {enumerationOptions}) <{resultFiles?.Length} count>");
        }
        return resultFiles;
    }
    #endregion
    
    #region GetDirectories
    public string[] GetDirectories(string sourceDirectory)
    {
        string[] resultDirectories = null;
        try
        {
            resultDirectories = _fileSystemProvider.GetDirectories(sourceDirectory);
        }
        finally
        {
            _logger.LogDebug(nameof(GetDirectories) + $"('{sourceDirectory}') <{resultDirectories?.Length} count>");
        }
        return resultDirectories;
    }
    #endregion
    
    #region Copy
    /// <summary>
    /// The defaults of true for overwrite here and of '*' for GetFiles apply only when the call
    /// goes through this class's type. A call through the interface uses the interface's defaults.
    /// </summary>
    public void Copy(string sourceFile, string targetFile, bool overwrite = true)
    {
        _logger.LogDebug(nameof(Copy) + $"('{sourceFile}', '{targetFile}', {overwrite})");
        _fileSystemProvider.Copy(sourceFile, targetFile, overwrite);
    }
    #endregion
    
    #region ReadAllLines
    public string[] ReadAllLines(string filename)
    {
        string[] lines = null;
        try
        {
            lines = _fileSystemProvider.ReadAllLines(filename);
        }
        finally
        {
            _logger.LogDebug(nameof(ReadAllLines) + $"('{filename}') <{lines?.Length} count>");
        }
        return lines;
    }

    public async Task<string[]> ReadAllLinesAsync(string filename)
    {
        _logger.LogDebug(nameof(ReadAllLinesAsync) + $"('{filename}')");
        return await _fileSystemProvider.ReadAllLinesAsync(filename);
    }
    #endregion

    #region WriteAllLines
    public void WriteAllLines(string filename, IReadOnlyCollection<string> lines)
    {
        // lines.Count is read for the log, so a null collection throws before delegation.
        _logger.LogDebug(nameof(WriteAllLines) + $"('{filename}', {lines.Count} lines)");
        _fileSystemProvider.WriteAllLines(filename, lines);
    }

    public async Task WriteAllLinesAsync(string filename, IReadOnlyCollection<string> lines)
    {
        _logger.LogDebug(nameof(WriteAllLinesAsync) + $"('{filename}', {lines.Count} lines)");
        await _fileSystemProvider.WriteAllLinesAsync(filename, lines);
    }
    #endregion
    
    #region GetTempFileName
    public string GetTempFileName()
    {
        string result = null;
        try
        {
            result = _fileSystemProvider.GetTempFileName();
        }
        finally
        {
            // Logs the path the inner provider produced, or an empty value if it threw.
            _logger.LogDebug(nameof(GetTempFileName) + $"() <{result}>");
        }
        return result;
    }
    #endregion
    
    #region GetLastWriteTime
    public DateTime GetLastWriteTime(string filename)
    {
        // default(DateTime) marks failure and is logged as '-' rather than as the minimum
        // DateTime. A file whose real write time equals that minimum also logs as '-'.
        DateTime result = default;
        try
        {
            result = _fileSystemProvider.GetLastWriteTime(filename);
        }
        finally
        {
            _logger.LogDebug(nameof(GetLastWriteTime) + $"('{filename}') <{(result == default ? '-' : result)}>");
        }
        return result;
    }
    #endregion
    
    #region CreateSymbolicLink
    public IFileInfo CreateSymbolicLink(string path, string pathToTarget)
    {
        // The link calls log both the link path and its target but not their result;
        // CreateFileHardLink returns its bool without logging it.
        _logger.LogDebug(nameof(CreateSymbolicLink) + $"('{path}', '{pathToTarget}')");
        return _fileSystemProvider.CreateSymbolicLink(path, pathToTarget);
    }

    public IDirectoryInfo CreateDirectorySymbolicLink(string path, string pathToTarget)
    {
        _logger.LogDebug(nameof(CreateDirectorySymbolicLink) + $"('{path}', '{pathToTarget}')");
        return _fileSystemProvider.CreateDirectorySymbolicLink(path, pathToTarget);
    }

    public bool CreateFileHardLink(string path, string pathToTarget)
    {
        _logger.LogDebug(nameof(CreateFileHardLink) + $"('{path}', '{pathToTarget}')");
        return _fileSystemProvider.CreateFileHardLink(path, pathToTarget);
    }
    #endregion
    
    #region GetShortPathName
    /// <summary>
    /// SupportedOSPlatform only drives analyzer warnings. The method forwards on any OS and leaves
    /// platform behavior to the inner provider.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public string GetShortPathName(string path)
    {
        _logger.LogDebug(nameof(GetShortPathName) + $"('{path}')");
        return _fileSystemProvider.GetShortPathName(path);
    }
    #endregion
    
    #region ChangeDirectoryPermissions
    [SupportedOSPlatform("macos")]
    public void CreateDirectory(string path, long ownerUserId, long ownerGroupId, FileAccessPermissions permissions)
    {
        _logger.LogDebug(nameof(CreateDirectory) + $"('{path}', owner '{ownerUserId}', group {ownerGroupId}, '{permissions}')");
        _fileSystemProvider.CreateDirectory(path, ownerUserId, ownerGroupId, permissions);
    }

    [SupportedOSPlatform("macos")]
    public void SetOwner(string path, long ownerUserId, long ownerGroupId)
    {
        _logger.LogDebug(nameof(SetOwner) + $"('{path}', owner '{ownerUserId}', group {ownerGroupId})");
        _fileSystemProvider.SetOwner(path, ownerUserId, ownerGroupId);
    }

    [SupportedOSPlatform("macos")]
    public void SetPermissions(string path, FileAccessPermissions permissions)
    {
        _logger.LogDebug(nameof(SetPermissions) + $"('{path}', '{permissions}')");
        _fileSystemProvider.SetPermissions(path, permissions);
    }
    #endregion
}
