/*
 * What a file system watcher reports, and whether it also watches the subfolders.
 */
namespace Eltador.FileSystem;

public record WatcherSpecs(NotifyFilters NotifyFilter, bool IncludeSubdirectories = false);
