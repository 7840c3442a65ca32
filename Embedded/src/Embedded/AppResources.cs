using System.Drawing;
using System.IO.Compression;
using System.Reflection;

namespace Embedded
{
	using System.CodeDom.Compiler;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Drawing;
	using System.Globalization;
	using System.Resources;
	using System.Runtime;

	[DebuggerNonUserCode]
	[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
	internal sealed class AppResources
	{
		internal AppResources()
		{
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static ResourceManager ResourceManager
		{
			get
			{
				if (object.ReferenceEquals(resourceMan, null))
				{
					ResourceManager resourceManager = new ResourceManager(StringTable.Get(1), typeof(AppResources).Assembly);
					resourceMan = resourceManager;
				}
				return resourceMan;
			}
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static CultureInfo Culture
		{
			get
			{
				return resourceCulture;
			}
			set
			{
				resourceCulture = value;
			}
		}

		internal static byte[] applet
		{
			get
			{
				object @object = ResourceManager.GetObject(StringTable.Get(8), resourceCulture);
				return (byte[])@object;
			}
		}

		internal static Bitmap splash
		{
			get
			{
				object @object = ResourceManager.GetObject(StringTable.Get(21), resourceCulture);
				return (Bitmap)@object;
			}
		}

		private static ResourceManager resourceMan;
		private static CultureInfo resourceCulture;
	}
}
