using System.IO;

namespace Embedded
{
	using System;
	using System.Runtime;
	using System.Threading;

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
