namespace RhinoEvvirelExport5
{
	[System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
	[System.Diagnostics.DebuggerNonUserCode]
	internal class ResourceRev
	{
		private static System.Resources.ResourceManager resourceMan;

		private static System.Globalization.CultureInfo resourceCulture;

		internal ResourceRev()
		{
		}

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static System.Resources.ResourceManager ResourceManager
		{
			get
			{
				if (resourceMan == null)
				{
					resourceMan = new System.Resources.ResourceManager("RhinoEvvirelExport5.ResourceRev", typeof(ResourceRev).Assembly);
				}
				return resourceMan;
			}
		}

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static System.Globalization.CultureInfo Culture
		{
			get { return resourceCulture; }
			set { resourceCulture = value; }
		}

		internal static System.Drawing.Icon evvirel
		{
			get { return (System.Drawing.Icon)ResourceManager.GetObject("evvirel", resourceCulture); }
		}

		internal static System.Drawing.Bitmap evvirelPNG
		{
			get { return (System.Drawing.Bitmap)ResourceManager.GetObject("evvirelPNG", resourceCulture); }
		}
	}
}
