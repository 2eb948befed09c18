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
		NoMarker = None, NotExist = None, // the clash views' names: no issue
		Created = Loaded, // the sort comparer's name: the issue is there
	}
}
