/*
 * Tree model for the document browser, with folders and files sharing one base node that holds its
 * children, parent link and UI state flags. Recursive helpers walk the subtree pre-order or
 * children-first, and use them to move selected nodes, delete matching nodes and search for the
 * next visible item. Each node spawns its three row views lazily on its first Repaint and forwards
 * their clicks to its own events. Release returns those views to the pool, and Clear and DeleteBy
 * call it before unlinking a node from its parent.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;
using UnityEngine.UI;
using ui5;
using static ralveto.Project;

public abstract class DocumentNode
{
	public string name { get; protected set; }
    /// <summary>
    /// Count of selected items below this node, filled in by subclasses through
    /// UpdateSelectedInChildren.
    /// </summary>
    public int selectedInChildren;
    public int notifications;
    public bool hasNewNotifications;
    public bool IsRenameView;

    public bool isMultiSelectMode;

	public bool isDeleteMode;

	public bool hasRightsForCurrentAction;

	public bool isSelectedInMultiSelectMode;
	public bool isDisabledAsMoveToDestinaton;

	public List<DocumentNode> children = new List<DocumentNode>();

	public DocumentFolder parent { get; private set; }

	/// <summary>
	/// Indentation in pixels, applied as the left padding of View1.
	/// </summary>
	public int offset;

	public bool inPlace;

    bool _isSelected;

    public bool isFilterMode;

    /// <summary>
    /// Initialised with empty delegates so they can be invoked without a null check.
    /// </summary>
    public event Action OnClick = delegate { };
    public event Action OnOpenClick = delegate { };
	public event Action OnDoubleClick = delegate { };

    public abstract Dictionary<string, string> description { get; }
	public abstract Sheet nodeDocument { get; }

    public virtual string GetCashedDescription() { return null; }
	public abstract bool isOpen { get; set; }

	public DocumentNode(string folderName)
	{
		name = folderName;
	}

	/// <summary>
	/// A null folder is ignored, so this call can never detach a node.
	/// </summary>
	public void SetParent(DocumentFolder elem)
	{
		if (elem == null)
		{
			return;
		}

		parent = elem;
	}

    public bool isFile => !isFolder;
    public abstract bool isFolder { get; }

    public abstract int UpdateNotifications();

    public abstract int GetSelectedFilesCount();

    /// <summary>
    /// Multi-select uses its own selection flag instead of isSelected, and rename view always
    /// highlights. For example, isMultiSelectMode true with isSelected true but
    /// isSelectedInMultiSelectMode false gives no highlight.
    /// </summary>
    public bool ShowBlueBackground
    {
        get
        {
            return (isMultiSelectMode && isSelectedInMultiSelectMode) || (!isMultiSelectMode && isSelected) || IsRenameView;
        }
    }

    public bool isSelected
    {
        get { return _isSelected; }
        set
        {
            // Views are repainted only when the value actually changes, so setting the same value
            // again costs nothing.
            bool isChangeSelectedState = _isSelected != value;
            _isSelected = value;

            if (isChangeSelectedState)
            {
                RefreshViews();
            }
        }
    }
    public bool isFiltered { get; set; }

    /// <summary>
    /// Pre-order walk: the action runs on this node before its children.
    /// </summary>
    public void RunAction(Action<DocumentNode> act)
    {
        act(this);

        for (int i = 0; i < children.Count; i++)
        {
            children[i].RunAction(act);
        }
    }

    /// <summary>
    /// Post-order walk: the action runs on every descendant before this node.
    /// </summary>
    public void RunActionChildrenFirst(Action<DocumentNode> act)
    {
        for (int i = 0; i < children.Count; i++)
        {
            children[i].RunActionChildrenFirst(act);
        }
        act(this);
    }

    /// <summary>
    /// Opens every ancestor folder, up to the root, so the element becomes visible. The element
    /// itself is left as it is.
    /// </summary>
    public static void OpenHierarchyToElement(DocumentNode element)
	{
		DocumentFolder elem = element.parent;
		while (elem != null)
		{
			elem.isOpen = true;
			elem = elem.parent;
		}
	}

    public bool HasSelectedParent()
    {
        DocumentFolder parent = this.parent;

        while (parent != null)
        {
            if (parent.isSelectedInMultiSelectMode)
            {
                return true;
            }

            parent = parent.parent;
        }
        
        return false;
    }

    /// <summary>
    /// The first selected node on each branch is moved as a whole, and its subtree selection is
    /// cleared first, so selected descendants travel with it rather than being moved on their own.
    /// Children are walked from the end because a moved child removes itself from this list. A node
    /// that is the destination itself is only deselected.
    /// </summary>
    public void MoveSelectedTo(DocumentFolder destinationFolder)
    {
        if (isSelectedInMultiSelectMode)
        {
            RunAction(t => t.isSelectedInMultiSelectMode = false);

            if (destinationFolder != this)
            {
                if (parent != null)
                {
                    parent.RemoveChild(this);
                }
                destinationFolder.AddChild(this);
            }
        }
        else
        {
            for (int i = children.Count - 1; i >= 0; i--)
            {
                children[i].MoveSelectedTo(destinationFolder);
            }
        }
    }

    /// <summary>
    /// Post-order teardown: children release and unlink themselves first, from the back, because
    /// each one removes itself from this list. A node without a parent, such as the root, stays in
    /// place with its views.
    /// </summary>
    public void Clear()
    {
        for (int i = children.Count - 1; i >= 0; i--)
        {
            children[i].Clear();
        }

        if (parent != null)
        {
            Release();
            parent.RemoveChild(this);
        }
    }

    /// <summary>
    /// Returns how many nodes matched, descendants included. A matching node that has no parent is
    /// counted but stays attached. The OnRemove hook runs only when localOnly is false.
    /// </summary>
    public int DeleteBy(Func<DocumentNode, bool> check2Delete, bool localOnly = true)
	{
		int count = 0;

        for (int i = children.Count - 1; i >= 0; i--)
		{
            count += children[i].DeleteBy(check2Delete, localOnly);
		}

		if (check2Delete(this))
		{
            count++;

            if (parent != null)
			{
				Release();
				parent.RemoveChild(this);
				parent = null;
				if(!localOnly)
				{
					OnRemove();
				}
			}
		}

		return count;
	}

    /// <summary>
    /// Depth-first search from child index from, forward or backward, that returns the first
    /// suitable child or, failing that, the first suitable node in that child's subtree.
    /// Descendants are entered from their first child when searching forward and from their last
    /// child when searching backward. For example, with 3 children, next true and from 3, the loop
    /// ends at once and the result is null.
    /// </summary>
    public DocumentNode FindNextChildElementInOrder(int from, bool next, bool searchForFilesOnly, bool onlyVisible)
	{
		if (!isFolder)
		{
			return null;
		}

		if (children.Count == 0)
		{
			return null;
		}

        int to;
        Func<int, int> consequent;
        if (next)
        {
            to = children.Count;
            consequent = i => i + 1;
        }
        else
        {
            to = -1;
            consequent = i => i - 1;
        }


        // A start already past the end in the search direction is logged and rejected.
        if (next && from > to || !next && to > from)
		{
			Debug.LogError("next, from -> to : " + next + " " + from + " -> " + to);
			return null;
		}

		for (int i = from; i != to; i = consequent(i))
		{
			DocumentNode element = children[i];

			if (element.IsSuitable(searchForFilesOnly, onlyVisible))
			{
				return element;
			}

			// recursion
			if (element.children.Count > 0)
			{
                int nextFrom = next? 0 : element.children.Count - 1;
                DocumentNode child = element.FindNextChildElementInOrder(nextFrom, next, searchForFilesOnly, onlyVisible);
				if (child != null)
				{
					return child;
				}
			}
		}

		return null;
	}

    /// <summary>
    /// Filtered-out nodes fail only when onlyVisible is set, and folders fail only when
    /// searchForFilesOnly is set.
    /// </summary>
    public bool IsSuitable(bool searchForFilesOnly, bool onlyVisible)
    {
		bool result = true;
        if (result && onlyVisible && isFiltered)
        {
            result = false;
        }

        if (result && searchForFilesOnly && isFolder)
        {
            result = false;
        }

        return result;
    }

    /// <summary>
    /// True if this node or any descendant is checked in multi-select.
    /// </summary>
    public bool HasSelectedElements()
    {
        for (int i = 0; i < children.Count; ++i)
        {
            if (children[i].HasSelectedElements())
                return true;
        }
        
        return isSelectedInMultiSelectMode;
    }

    public virtual void OnRemove() {}

	#region * Work with Services Gameobjects

    public DocumentItemView View1 { get; private set; }
    public DocumentItemView2 View2Prefab;
	/// <summary>
	/// Takes an instance from the pool and parents it without keeping world position, so the layout
	/// comes from the parent.
	/// </summary>
	protected T SpawnView<T>(T prefab, RectTransform prnt) where T : Component
	{
		GameObject go = prefab.gameObject.Spawn();
		go.transform.SetParent (prnt, false);
		return go.GetComponent<T>();
	}

    public DocumentItemView2 View2;
    public ColorToggle5 grdientPrefab;
    public ColorToggle5 View3;

    /// <summary>
    /// View1 stands in for all three views, since they are created together in Repaint and cleared
    /// together in Release.
    /// </summary>
    public bool ViewsExists
    {
        get
        {
            return View1 != null;
        }
    }

    public DocumentItemView View1Prefab;
    public RectTransform parent1;
    public RectTransform parent2;
    public RectTransform parent3;
    protected RectTransform view3rect;

    /// <summary>
    /// On the first call the views are created and the width applied to View1. Events are
    /// subscribed before the first refresh. Later calls only move the three views to the new y.
    /// </summary>
    public void Repaint(float y, float width)
    {
        if (!ViewsExists)
		{
			View1 = SpawnView(View1Prefab, parent1);
			SetWidth (width);
			View2 = SpawnView(View2Prefab, parent2);
			View3 = SpawnView(grdientPrefab, parent3);
			view3rect = View3.transform as RectTransform;
			SubscribeForView1();
			SubscribeForView2();
            RefreshViews();
		}
		View1.Repaint(y);
		View2.Repaint(y);
		view3rect.anchoredPosition = new Vector2(0, -y);
	}

    /// <summary>
    /// ResetEvents runs first so the view forwards only to this node, even if it came out of the
    /// pool still subscribed.
    /// </summary>
    protected virtual void SubscribeForView1()
    {
        View1.ResetEvents();
		View1.OnClick += delegate 
		{
			OnClick();
		};
        View1.OnDoubleClick += delegate
        {
            OnDoubleClick();
        };
    }

    protected virtual void SubscribeForView2() 
    {
        View2.ResetEvents();
        View2.OnClick += delegate
        {
            OnClick();
        };
        View2.OnDoubleClick += delegate
        {
            OnDoubleClick();
        };
        View2.OnOpenClick += delegate
        {
            OnOpenClick();
        };
    }

    /// <summary>
    /// Changes only the horizontal size of View1, and writes it back only when it differs from
    /// width.
    /// </summary>
    public virtual void SetWidth(float width)
	{
		if (View1 != null) { 
			Vector2 newSize = View1.rect.sizeDelta;
			if(newSize.x != width)
			{
				newSize.x = width;
				View1.rect.sizeDelta = newSize;
			}
		}
	}

    /// <summary>
    /// BeforeRelease lets the subclass clean up before events are dropped. All three views are then
    /// recycled and nulled, so the next Repaint spawns new ones.
    /// </summary>
    public virtual void Release()
    {
        if (ViewsExists)
        {
            View1.BeforeRelease();
            View1.ResetEvents();
            View2.ResetEvents();
            View1.gameObject.Recycle(true);
            View2.gameObject.Recycle(true);
            View3.gameObject.Recycle(true);

            View1 = null;
            View2 = null;
            View3 = null;
        }
    }

    /// <summary>
    /// View3 is the highlight strip: it is hidden in rename view, and otherwise follows the same
    /// highlight rule as the rows.
    /// </summary>
    public virtual void RefreshViews()
    {
        if (ViewsExists)
        {
            RefreshView1();
            RefreshView2();

            View3.gameObject.SetActive (!IsRenameView);
            View3.SetState(ShowBlueBackground);
        }
    }

    protected abstract void RefreshView1();
    protected abstract void RefreshView2();

    /// <summary>
    /// Requires the views to exist, since it reads View1 directly.
    /// </summary>
    public virtual float GetPreferredWidth()
    {
        return LayoutUtility.GetPreferredWidth(View1.rect);
    }

    public abstract void RecalculateFilesPath();
    public abstract void ResortChildren(IComparer<DocumentNode> comparer);
    public abstract DocumentFile Find(Document doc);
    public abstract int UpdateSelectedInChildren();
	/// <summary>
	/// Renaming changes path data, so the file paths of the subtree are recalculated straight
	/// after.
	/// </summary>
	public void SetName(string newName)
	{
		name = newName;
		RecalculateFilesPath();
	}

    public virtual void UpdateFoldersSelectedStatus() {}

    public virtual void UnselectFoldersIfNotAllChildrenSelected() { }
    #endregion
}
