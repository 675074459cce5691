/*
 * Contract for every file and directory operation the registrations perform, so that they can be
 * logged by a proxy and pointed at another file system.
 */
using Mono.Unix;

namespace Eltador.FileSystem;

public interface IFileSystemProvider
{
	byte[] ReadAllBytes(string filename);
	Task<byte[]> ReadAllBytesAsync(string filename, CancellationToken cancellationToken = default);
	string ReadAllText(string filename);
	Task<string> ReadAllTextAsync(string filename);
	Stream OpenRead(string filename, int? bufferSize = null);

	void WriteAllBytes(string filename, byte[] content);
	Task WriteAllBytesAsync(string filename, byte[] content);
	void WriteAllText(string filename, string content);
	Task WriteAllTextAsync(string filename, string content);
	Stream OpenWrite(string filename);

	Stream Create(string filename);
	Stream Create(string filename, int bufferSize, FileOptions options);
	StreamWriter CreateText(string filename);

	/// <summary>
	/// Exists answers for files only: File.Exists gives false for a folder path, so folders are
	/// checked through DirectoryExists.
	/// </summary>
	bool Exists(string filename);
	void Move(string currentPath, string newPath);
	void Delete(string filename);
	bool DirectoryExists(string dirName);

	IFileInfo GetFileInfo(string filename);
	IDirectoryInfo GetDirectoryInfo(string dirName);
	void CreateDirectory(string dirName);

	IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption searchOption);
	IEnumerable<string> EnumerateFiles(string path, string searchPattern, EnumerationOptions enumerationOptions);
	IFileSystemWatcher CreateFileSystemWatcher(string path, string filter, WatcherSpecs specs);
	/// <summary>
	/// With recursive false a folder that still has entries makes Directory.Delete throw;
	/// DeleteDirectoryIfExists passes true and checks existence first.
	/// </summary>
	void DeleteDirectory(string path, bool recursive);
	string[] GetFiles(string sourceDirectory, string pattern = "*", SearchOption searchOption = SearchOption.TopDirectoryOnly);
	string[] GetFiles(string sourceDirectory, string pattern, EnumerationOptions enumerationOptions);
	string[] GetDirectories(string sourceDirectory);
	/// <summary>
	/// With overwrite left false, copying onto a file that already exists throws instead of
	/// replacing it.
	/// </summary>
	void Copy(string sourceFile, string targetFile, bool overwrite = false);

	string[] ReadAllLines(string filename);
	Task<string[]> ReadAllLinesAsync(string filename);
	void WriteAllLines(string filename, IReadOnlyCollection<string> lines);
	Task WriteAllLinesAsync(string filename, IReadOnlyCollection<string> lines);

	string GetTempFileName();
	DateTime GetLastWriteTime(string filename);

	IFileInfo CreateSymbolicLink(string path, string pathToTarget);
	IDirectoryInfo CreateDirectorySymbolicLink(string path, string pathToTarget);
	/// <summary>
	/// Answers false instead of throwing when the link can't be made, so a caller can fall back to
	/// Copy.
	/// </summary>
	bool CreateFileHardLink(string path, string pathToTarget);

	/// <summary>
	/// Where short names don't exist the path comes back unchanged, so callers can use the result
	/// on every platform.
	/// </summary>
	string GetShortPathName(string path);

	/// <summary>
	/// Creates the folder first, then sets owner and mode, so the ids and permissions also land on
	/// a folder that already existed.
	/// </summary>
	void CreateDirectory(string path, long ownerUserId, long ownerGroupId, FileAccessPermissions permissions);
	void SetOwner(string path, long ownerUserId, long ownerGroupId);
	void SetPermissions(string path, FileAccessPermissions permissions);
}
