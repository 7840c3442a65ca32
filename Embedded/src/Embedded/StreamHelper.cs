/*
 * Copies whatever remains of a stream into memory and returns it as an array.
 */
using System.IO;

namespace Embedded
{
	internal sealed partial class StreamHelper
	{
		internal static byte[] ReadAll(Stream stream)
		{
			MemoryStream buffer = new MemoryStream();
			stream.CopyTo(buffer);
			return buffer.ToArray();
		}
	}
}
