/*
 * The real file system through System.IO. Hard links go through kernel32 on Windows and through
 * Mono.Unix elsewhere; owners and modes of folders go through Mono.Unix. Short path names exist
 * only on Windows, so elsewhere a path is returned unchanged.
 */
using System.Runtime.InteropServices;
using System.Text;
using Mono.Unix;

namespace Eltador.FileSystem;

public class NativeFileSystemProvider : IFileSystemProvider
{
	/// <summary>
	/// Only CreateFileHardLink uses the logger, to record why a link failed before it answers
	/// false.
	/// </summary>
	private readonly ILogger _logger;

	public NativeFileSystemProvider(ILogger logger)
	{
		_logger = logger;
	}

	public byte[] ReadAllBytes(string filename) => File.ReadAllBytes(filename);

	public Task<byte[]> ReadAllBytesAsync(string filename, CancellationToken cancellationToken = default) => File.ReadAllBytesAsync(filename, cancellationToken);

	public string ReadAllText(string filename) => File.ReadAllText(filename);

	public Task<string> ReadAllTextAsync(string filename) => File.ReadAllTextAsync(filename);

	/// <summary>
	/// With a size, the stream is opened with the same read access and read sharing as
	/// File.OpenRead, but with that buffer size, for example 81920 bytes instead of the default.
	/// </summary>
	public Stream OpenRead(string filename, int? bufferSize = null) =>
		bufferSize is { } size ? new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read, size) : File.OpenRead(filename);

	public void WriteAllBytes(string filename, byte[] content) => File.WriteAllBytes(filename, content);

	public Task WriteAllBytesAsync(string filename, byte[] content) => File.WriteAllBytesAsync(filename, content);

	public void WriteAllText(string filename, string content) => File.WriteAllText(filename, content);

	public Task WriteAllTextAsync(string filename, string content) => File.WriteAllTextAsync(filename, content);

	public Stream OpenWrite(string filename) => File.OpenWrite(filename);

	public Stream Create(string filename) => File.Create(filename);

	public Stream Create(string filename, int bufferSize, FileOptions options) => File.Create(filename, bufferSize, options);

	public StreamWriter CreateText(string filename) => File.CreateText(filename);

	public bool Exists(string filename) => File.Exists(filename);

	public void Move(string currentPath, string newPath) => File.Move(currentPath, newPath);

	public void Delete(string filename) => File.Delete(filename);

	public bool DirectoryExists(string dirName) => Directory.Exists(dirName);

	/// <summary>
	/// Path.GetFullPath only resolves the text against the current directory, so the file need not
	/// exist and nothing is read from disk.
	/// </summary>
	public IFileInfo GetFileInfo(string filename) => new NativeFileInfo(Path.GetFullPath(filename));

	public IDirectoryInfo GetDirectoryInfo(string dirName) => new NativeDirectoryInfo(Path.GetFullPath(dirName));

	public void CreateDirectory(string dirName) => Directory.CreateDirectory(dirName);

	public IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption searchOption) =>
		Directory.EnumerateFiles(path, searchPattern, searchOption);

	public IEnumerable<string> EnumerateFiles(string path, string searchPattern, EnumerationOptions enumerationOptions) =>
		Directory.EnumerateFiles(path, searchPattern, enumerationOptions);

	/// <summary>
	/// EnableRaisingEvents is set in the initializer, so events start at once; the caller owns the
	/// watcher and stops it by disposing.
	/// </summary>
	public IFileSystemWatcher CreateFileSystemWatcher(string path, string filter, WatcherSpecs specs) =>
		new NativeFileSystemWatcher(path, filter)
		{
			NotifyFilter = specs.NotifyFilter,
			IncludeSubdirectories = specs.IncludeSubdirectories,
			EnableRaisingEvents = true,
		};

	public void DeleteDirectory(string path, bool recursive) => Directory.Delete(path, recursive);

	public string[] GetFiles(string sourceDirectory, string pattern = "*", SearchOption searchOption = SearchOption.TopDirectoryOnly) =>
		Directory.GetFiles(sourceDirectory, pattern, searchOption);

	public string[] GetFiles(string sourceDirectory, string pattern, EnumerationOptions enumerationOptions) =>
		Directory.GetFiles(sourceDirectory, pattern, enumerationOptions);

	public string[] GetDirectories(string sourceDirectory) => Directory.GetDirectories(sourceDirectory);

	public void Copy(string sourceFile, string targetFile, bool overwrite = false) => File.Copy(sourceFile, targetFile, overwrite);

	public string[] ReadAllLines(string filename) => File.ReadAllLines(filename);

	public Task<string[]> ReadAllLinesAsync(string filename) => File.ReadAllLinesAsync(filename);

	public void WriteAllLines(string filename, IReadOnlyCollection<string> lines) => File.WriteAllLines(filename, lines);

	public Task WriteAllLinesAsync(string filename, IReadOnlyCollection<string> lines) => File.WriteAllLinesAsync(filename, lines);

	/// <summary>
	/// Path.GetTempFileName also creates the empty file on disk, so the caller ends up with a file
	/// to delete later.
	/// </summary>
	public string GetTempFileName() => Path.GetTempFileName();

	public DateTime GetLastWriteTime(string filename) => File.GetLastWriteTime(filename);

	/// <summary>
	/// The returned info is for the new link, so FullName is the link's own path and not its
	/// target's.
	/// </summary>
	public IFileInfo CreateSymbolicLink(string path, string pathToTarget) =>
		new NativeFileInfo(File.CreateSymbolicLink(path, pathToTarget).FullName);

	public IDirectoryInfo CreateDirectorySymbolicLink(string path, string pathToTarget) =>
		new NativeDirectoryInfo(Directory.CreateSymbolicLink(path, pathToTarget).FullName);

	/// <summary>
	/// Returns false, with the reason logged, when the link can't be made, for example across
	/// volumes, so that the caller can copy instead.
	/// </summary>
	public bool CreateFileHardLink(string path, string pathToTarget)
	{
		try
		{
			if (OperatingSystem.IsWindows())
			{
				// CreateHardLinkW takes the new name first and the existing file second, the same
				// order as this method's parameters.
				if (!CreateHardLinkW(path, pathToTarget, IntPtr.Zero))
				{
					// SetLastError on the import keeps the error code readable here; the throw
					// sends Windows failures into the same catch and log as Unix ones.
					throw new IOException($"CreateHardLink failed with error {Marshal.GetLastPInvokeError()}.");
				}
			}
			else
			{
				// The info is built on the existing target, and CreateLink makes path a second
				// name for it.
				new UnixFileInfo(pathToTarget).CreateLink(path);
			}

			return true;
		}
		catch (Exception exception)
		{
			_logger.LogException(exception, $"Could not create the hard link '{path}' to '{pathToTarget}'.");
			return false;
		}
	}

	public string GetShortPathName(string path)
	{
		if (!OperatingSystem.IsWindows())
		{
			return path;
		}

		// 32767 characters is the longest path the wide Windows calls accept, so the buffer can
		// hold any result.
		var shortPath = new StringBuilder(32767);
		uint length = GetShortPathNameW(path, shortPath, (uint)shortPath.Capacity);
		// A zero return means the call failed, for example because the path does not exist.
		if (length == 0)
		{
			throw new IOException($"GetShortPathName failed for '{path}' with error {Marshal.GetLastPInvokeError()}.");
		}

		return shortPath.ToString();
	}

	public void CreateDirectory(string path, long ownerUserId, long ownerGroupId, FileAccessPermissions permissions)
	{
		Directory.CreateDirectory(path);
		SetOwner(path, ownerUserId, ownerGroupId);
		SetPermissions(path, permissions);
	}

	/// <summary>
	/// GetFileSystemEntry accepts a file or a folder, so SetOwner and SetPermissions work on both.
	/// </summary>
	public void SetOwner(string path, long ownerUserId, long ownerGroupId) =>
		UnixFileSystemInfo.GetFileSystemEntry(path).SetOwner(ownerUserId, ownerGroupId);

	public void SetPermissions(string path, FileAccessPermissions permissions) =>
		UnixFileSystemInfo.GetFileSystemEntry(path).FileAccessPermissions = permissions;

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern bool CreateHardLinkW(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern uint GetShortPathNameW(string lpszLongPath, StringBuilder lpszShortPath, uint cchBuffer);

	/// <summary>
	/// Being a record, two infos are equal when their FullName is equal.
	/// </summary>
	private record NativeFileInfo(string FullName) : IFileInfo;

	private record NativeDirectoryInfo(string FullName) : IDirectoryInfo
	{
		/// <summary>
		/// Each access builds a new UnixDirectoryInfo, so the owner is read at that moment and is
		/// not cached from creation time.
		/// </summary>
		public UnixUserInfo UserInfo => new UnixDirectoryInfo(FullName).OwnerUser;

		public UnixGroupInfo GroupInfo => new UnixDirectoryInfo(FullName).OwnerGroup;
	}

	/// <summary>
	/// The class adds nothing of its own: FileSystemWatcher's Changed event and Dispose already
	/// fulfil IFileSystemWatcher.
	/// </summary>
	private class NativeFileSystemWatcher(string path, string filter) : FileSystemWatcher(path, filter), IFileSystemWatcher;
}
