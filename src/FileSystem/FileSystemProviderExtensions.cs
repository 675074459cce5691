/*
 * Operations composed of several provider calls.
 */
namespace Eltador.FileSystem;

public static class FileSystemProviderExtensions
{
	/// <summary>
	/// Deletes the folder with all its contents; a missing folder is left alone.
	/// </summary>
	public static void DeleteDirectoryIfExists(this IFileSystemProvider fileSystemProvider, string path)
	{
		if (fileSystemProvider.DirectoryExists(path))
		{
			fileSystemProvider.DeleteDirectory(path, recursive: true);
		}
	}
}
