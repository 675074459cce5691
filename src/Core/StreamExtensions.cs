/*
 * Reads a stream from its current position to its end into a byte array.
 */
namespace Eltador.Core;

public static class StreamExtensions
{
	public static byte[] ReadToEnd(this Stream stream)
	{
		using var memoryStream = new MemoryStream();
		stream.CopyTo(memoryStream);
		return memoryStream.ToArray();
	}
}
