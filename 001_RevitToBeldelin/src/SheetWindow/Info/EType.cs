namespace RevitToBeldelin.SheetWindow.Info
{
	/// <summary>The kind of a SheetCategoryValue.</summary>
	internal enum EType
	{
		None,
		String,
		Integer,
	}
}
