/*
 * A leaf node of the document tree that wraps one Sheet. It caches the sheet's description
 * dictionary and description text, and counts open markers placed on the sheet as notifications.
 * It also writes its position in the folder tree back into the sheet's path. The two input strings
 * hold rename text typed into DocumentFileItemView until the rename is finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static ralveto.Project;
using aux;

public class DocumentFile : DocumentNode
{
	/// <summary>
	/// Forwards the name and description entered in the row view when renaming ends; initialised to
	/// an empty delegate so raising it needs no null check.
	/// </summary>
	public event Action <string, string> OnRenameFinished = (a, b) => {};
	
	private Dictionary <string, string> _desc;
	
	public Sheet document { get; private set; }
	
	public override Sheet nodeDocument { get { return document; } }
	
	public override Dictionary <string, string> description { get { return _desc; } }
	
	public string cachedDescription { get; private set; }
	
	public override string GetCashedDescription () { return cachedDescription; }
	
	public string inputNameString = string.Empty;
	public string inputDescString = string.Empty;
	
	/// <summary>
	/// The node name comes from the last element of the sheet's path, which RefreshAndSavePath
	/// keeps as the file's own name.
	/// </summary>
	public DocumentFile (Sheet doc)
	: base (doc.path.Last ())
	{
		document = doc;
		_desc = document.GetDescriptions ();
		RefreshCachedDescription ();
	}
	
	/// <summary>
	/// Call after the sheet changes so the displayed name and both description caches match it
	/// again.
	/// </summary>
	public void UpdateOnFileChanged ()
	{
		if (document != null) {
			name = document.Name ();
			_desc = document.GetDescriptions ();
			RefreshCachedDescription ();
		}
	}
	
	private void RefreshCachedDescription ()
	{
		if (document != null)
			cachedDescription = document.GetDescription ();
	}
	
	public override bool isFolder { get { return false; } }
	
	public override bool isOpen { get { return false; } set {} }
	
	public override int UpdateSelectedInChildren ()
	{
		return 0;
	}
	
	public override int GetSelectedFilesCount ()
	{
		// A file counts as one selected file only when it is itself selected in multi-select mode.
		return isSelectedInMultiSelectMode ? 1 : 0;
	}
	
	public override void OnRemove ()
	{
		document.Remove ();
	}
	
	public override int UpdateNotifications ()
	{
		// Only markers created on this sheet (matched by UUID) count. For example, 3 such markers
		// with one carrying a notification give notifications = 3 and hasNewNotifications = true.
		List <IssueSheetCache.MarkerCreateData> list = Singleton <Markers2>.Instance.GetNonClosedSheetMarkers (document);
		int hasNew = 0;
		notifications = 0;
		foreach (var datapair in list) {
			var marker = datapair.marker.data;
			if (MarkersHelper.IsMarkerCreatedOnSheet (datapair.marker.selectedData, document.UUID)) {
				++ notifications;
				if (MarkersHelper.HasAnyNotification (marker)) {
					++ hasNew;
				}
			}
		}
		hasNewNotifications = hasNew > 0;
		return notifications;
	}
	
	public override DocumentFile Find (Document doc)
	{
		// Matches by UUID rather than by reference, so a different Document object for the same
		// sheet is still found.
		return document != null && document.UUID == doc.UUID ? this : null;
	}
	
	protected override void SubscribeForView1 ()
	{
		base.SubscribeForView1 ();
		(View1 as DocumentFileItemView).OnRenameFinished += delegate (string nm, string dsc) {
			OnRenameFinished (nm, dsc);
		};
	}
	
	protected override void RefreshView1 ()
	{
		(View1 as DocumentFileItemView).Refresh (this);
	}
	
	protected override void RefreshView2 ()
	{
		(View2 as DocumentFileItemView2).Refresh (this);
	}
	
	public void RefreshAndSavePath ()
	{
		// Collects names from this file up to the root, then copies them back reversed while
		// leaving out the root. File "a" in folder "F" under root "R" gives lp = [a, F, R] and
		// path = [F, a].
		var lp = new List <string> ();
		lp.Add (name);
		for (var afol = parent; afol != null; afol = afol.parent)
			lp.Add (afol.name);
		document.path.Clear ();
		for (var i = lp.Count - 2; i >= 0; -- i) {
			document.path.Add (lp [i]);
		}
		// Saves only when the rebuilt path actually differs from what was stored.
		if (document.IsChanged ())
			document.SaveChanges ();
	}
	
	public override void RecalculateFilesPath ()
	{
		RefreshAndSavePath ();
	}
	
	/// <summary>
	/// A file has no children, so there is nothing to resort.
	/// </summary>
	public override void ResortChildren (IComparer <DocumentNode> comparer)
	{
	}
}
