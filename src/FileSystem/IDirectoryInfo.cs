/*
 * A directory that the file system provider created or looked up, with its owning user and group.
 */
using Mono.Unix;

namespace Eltador.FileSystem;

public interface IDirectoryInfo : IFileInfo
{
	UnixUserInfo UserInfo { get; }
	UnixGroupInfo GroupInfo { get; }
}
