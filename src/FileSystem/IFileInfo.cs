/*
 * A file that the file system provider created or looked up, named by its full path.
 */
namespace Eltador.FileSystem;

public interface IFileInfo
{
	string FullName { get; }
}
