/*
 * Loads one embedded resource into a static byte array the first time the class is used, before
 * any member runs.
 */
using System;

namespace Embedded
{
	using System.IO;
	using System.Reflection;

	internal sealed partial class StringTable
	{
		static StringTable()
		{
			if (payload == null)
			{
				Assembly executingAssembly = Assembly.GetExecutingAssembly();
				// The resource name is the assembly name written twice, so an assembly named App
				// looks up AppApp.
				Stream stream = executingAssembly.GetManifestResourceStream(executingAssembly.GetName().Name + executingAssembly.GetName().Name);
				payload = StreamHelper.ReadAll(stream);
			}
		}

		internal static readonly byte[] payload;

		internal static string Get(int index)
		{
			throw new NotSupportedException();
		}
	}
}
