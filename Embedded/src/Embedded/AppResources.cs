namespace Embedded
{
	using System.CodeDom.Compiler;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Drawing;
	using System.Globalization;
	using System.Resources;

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
					resourceMan = new ResourceManager(StringTable.Get(1), typeof(AppResources).Assembly);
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
				return (byte[])ResourceManager.GetObject(StringTable.Get(8), resourceCulture);
			}
		}

		internal static Bitmap splash
		{
			get
			{
				return (Bitmap)ResourceManager.GetObject(StringTable.Get(21), resourceCulture);
			}
		}

		private static ResourceManager resourceMan;
		private static CultureInfo resourceCulture;
	}
}
