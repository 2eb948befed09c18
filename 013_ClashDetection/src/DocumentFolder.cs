/*
 * An inner node of the document tree that keeps its children sorted by a comparer. It aggregates
 * selection and notification state from its descendants for the folder views. It also provides
 * depth-first navigation to the next or previous file or element. Adding a child inserts it at its
 * sorted position and rewrites the stored paths of every sheet beneath it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static ralveto.Project;

public class DocumentFolder : DocumentNode
{
	public string inputNameString = string.Empty;
	
	public event Action OnOpenCloseFolder = () => {};
	public event Action <string> OnRenameFinished = a => {};
	
	public DocumentFolder (string name, IComparer <DocumentNode> comparer)
	: base (name)
	{
		this.comparer = comparer;
	}
	
	public override void ResortChildren (IComparer <DocumentNode> comparer)
	{
		this.comparer = comparer;
		// Re-sorts with the new comparer so that later binary searches in AddChild stay valid.
		children?.Sort (comparer);
	}
	
	public override Dictionary <string, string> description { get { return null; } }
	
	public override Sheet nodeDocument { get { return null; } }
	
	IComparer <DocumentNode> comparer;
	
	bool _isOpen;
	public override bool isOpen {
		get { return _isOpen; }
		set {
			if (_isOpen != value) {
				_isOpen = value;
				// Refreshes the views only on a real change, so repeated assignments cost nothing.
				RefreshViews ();
			}
		}
	}
	
	public bool HideTriangle { get; set; }
	
	public override bool isFolder { get { return true; } }
	
	public List <string> GetPath ()
	{
		List <string> list = new List <string> ();
		// Collects names from this folder up to the root, drops the root's name, and reverses.
		// Folder "B" inside "A" under root "R" yields [A, B], and the root itself yields an empty
		// list.
		for (var afol = this; afol != null; afol = afol.parent)
			list.Add (afol.name);
		if (list.Any ())
			list.RemoveAt (list.Count - 1);
		list.Reverse ();
		return list;
	}
	
	public void AddChild (DocumentNode elem)
	{
		if (elem == null)
			return;
		elem.SetParent (this);

		 // BinarySearch assumes children are already sorted by the same comparer, which AddChild
		 // and ResortChildren keep true.
		 int placeIdx = children.BinarySearch (elem, comparer);
		if (placeIdx < 0) {
			// there's no such an element, placeIdx already inv(first_gt idx)
			placeIdx = ~placeIdx;
			children.Insert (placeIdx, elem);
		}
		else {
			// there's another element, place before placeIdx
			children.Insert (placeIdx, elem);
		}
		// Updates the stored path of the new child, or of every sheet beneath it when the child is
		// a folder.
		elem.RecalculateFilesPath ();
	}
	
	public bool RemoveChild (DocumentNode elem)
	{
		return children.Remove (elem);
	}

	public bool ShowBlueCircle
	{
		get
		{
			// The circle stands in for hidden contents, so it only shows in filter mode or when
			// the folder is collapsed. Blue means that in multi-select mode some descendants are
			// selected but the folder itself is not.
			if (isFilterMode || !isOpen)
			{
				if (isMultiSelectMode && !isSelectedInMultiSelectMode)
				{
					return selectedInChildren > 0;
				}
			}
			return false;
		}
	}

	public bool ShowGreenCircle
	{
		get
		{
			if (isFilterMode || !isOpen)
			{
				// Green is only for normal mode and needs both a new notification and a positive
				// count among descendants.
				if (!isMultiSelectMode && hasNewNotifications)
				{
					return notifications > 0;
				}
			}
			return false;
		}
	}

	public override void UnselectFoldersIfNotAllChildrenSelected ()
	{
		for (int i = 0; i < children.Count; ++i) {
			DocumentNode child = children [i];
			// Recurses first, so child folders are deselected before this folder checks them. A
			// folder stays selected only if every direct child is still selected.
			child.UnselectFoldersIfNotAllChildrenSelected ();
			if (isSelectedInMultiSelectMode && !child.isSelectedInMultiSelectMode) {
				isSelectedInMultiSelectMode = false;
			}
		}
	}
	
	public override int UpdateSelectedInChildren ()
	{
		int cnt = 0;
		for (int i = 0; i < children.Count; ++i) {
			DocumentNode child = children [i];
			if (child.isSelectedInMultiSelectMode) {
				++ cnt;
			} 
			// Counts selected nodes of every kind at all depths. A selected subfolder holding two
			// selected files adds 3 here, while GetSelectedFilesCount gives 2.
			cnt += child.UpdateSelectedInChildren ();
		}
		selectedInChildren = cnt;
		return selectedInChildren;
	}
	
	public override int GetSelectedFilesCount ()
	{
		int cnt = 0;
		for (int i = 0; i < children.Count; ++i) {
			cnt += children [i].GetSelectedFilesCount ();
		}
		return cnt;
	}
	
	public int CountSheets ()
	{
		int counter = 0;
		for (int i = 0; i < children.Count; ++i) {
			var ch = children [i];
			// Counts file children directly and recurses into folders; nodes that are neither are
			// ignored.
			if (ch.isFile) {
				++ counter;
			} else {
				DocumentFolder chFolder = ch as DocumentFolder;
				if (chFolder != null) {
					counter += chFolder.CountSheets ();
				}
			}
		}
		return counter;
	}
	
	public override DocumentFile Find (Document doc)
	{
		for (int i = 0; i < children.Count; ++i) {
			DocumentFile ff = children [i].Find (doc);
			if (ff != null) {
				return ff;
			}
		}
		return null;
	}

	public DocumentFile FindNextFile (Document doc)
	{
		DocumentNode tchild = Find (doc);
		// Searches across folder boundaries and skips folders, returning null when doc is not
		// under this folder or no later file exists.
		return tchild == null ? null : FindNextInOrder (tchild, true, true, true) as DocumentFile;
	}

	public DocumentFile FindPreviousFile (Document doc)
	{
		DocumentNode tchild = Find (doc);
		return tchild == null ? null : FindNextInOrder (tchild, false, true, true) as DocumentFile;
	}
	
	public DocumentNode FindPreviousElem (DocumentNode doc)
	{
		// A null start means this folder itself is the previous element.
		return doc == null ? this : FindNextInOrder (doc, false, false, true);
	}
	
	public DocumentNode FindNextInOrder (DocumentNode fchild, bool next, bool searchForFilesOnly, bool onlyVisible)
	{
		// A root node has no siblings, so the search starts at its own first child, or returns
		// null for a file.
		if (fchild.parent == null) {
			if (fchild.isFolder)
				return fchild.FindNextChildElementInOrder (0, next, searchForFilesOnly, onlyVisible);
			return null;
		}
		// Climbs one level per pass and tries the siblings after or before the current node, so
		// the closest following element in tree order wins.
		for (var fparent = fchild.parent; fparent != null; fchild = fparent, fparent = fparent.parent) {
			int cidx = fparent.children.IndexOf (fchild);
			// A node that its parent does not list cannot be placed in order, so the search gives
			// up.
			if (cidx < 0)
				return null;

			int posChild;
			if (next)
				posChild = cidx + 1;
			else
				posChild = cidx - 1;

			var nextfchild = fparent.FindNextChildElementInOrder (posChild, next, searchForFilesOnly, onlyVisible);
			if (nextfchild != null)
				return nextfchild;
		}
		return null;
	}
	
	public override int UpdateNotifications ()
	{
		// Reset first, because the flag is rebuilt by ORing every child's flag after that child
		// has refreshed its own counts.
		hasNewNotifications = false;
		int totalNotifs = 0;
		for (int i = 0; i < children.Count; ++i) {
			totalNotifs += children [i].UpdateNotifications ();
			hasNewNotifications |= children [i].hasNewNotifications;
		}
		notifications = totalNotifs;
		return notifications;
	}

	protected override void SubscribeForView1 ()
	{
		base.SubscribeForView1 ();
		(View1 as DocumentFolderItemView).OnOpenClose += delegate {
			OnOpenCloseFolder ();
		};
		(View1 as DocumentFolderItemView).OnRenameFinished += delegate (string str) {
			OnRenameFinished (str);
		};
	}
	
	protected override void RefreshView1 ()
	{
		(View1 as DocumentFolderItemView).Refresh (this);
	}
	
	protected override void RefreshView2 ()
	{
		(View2 as DocumentFolderItemView2).Refresh (this);
	}
	
	public override void RecalculateFilesPath ()
	{
		// Recurses so every file beneath rewrites its path, for example after this folder is
		// renamed or moved.
		foreach (var f in children)
			f.RecalculateFilesPath ();
	}
}
