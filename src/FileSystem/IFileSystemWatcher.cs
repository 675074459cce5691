/*
 * A watcher over a folder that the file system provider created; disposing it stops the watching.
 */
namespace Eltador.FileSystem;

public interface IFileSystemWatcher : IDisposable
{
	event FileSystemEventHandler? Changed;
}
