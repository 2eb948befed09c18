namespace ClashDetection.ResultsPanel
{
	public enum eMarkerState
	{
		/// <summary>
		/// None is member 0, so a default value reads as None.
		/// </summary>
		None,
		Loading,
		Loaded,
		Deleted,
	}
}
