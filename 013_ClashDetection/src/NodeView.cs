/*
 * Base row view: Refresh places it by sibling index, highlight, left padding and y. It stamps the
 * rendered frame that ListController checks to release stale rows. Release recycles the view and
 * detaches it from its controller.
 */
using UnityEngine;
using UnityEngine.UI;
using ui5;

[RequireComponent(typeof(RectTransform))]
public abstract class NodeView : MonoBehaviour
{
	[SerializeField]
	LayoutGroup contentElement;
	[SerializeField]
	protected ColorToggle5 backgroundColorToggle;
	[SerializeField]
	protected Area5 clickArea;

	public RectTransform rect
	{
		get;
		protected set;
	}

	public CollectionController Controller { get; set; }
	public int WasRenderedInFrame { get; private set; }

	void RefreshY(float y)
	{
		var anchoredPosition = rect.anchoredPosition;
		anchoredPosition.y = y;
		rect.anchoredPosition = anchoredPosition;
	}

	void RefreshPadding(int left)
	{
		RectOffset ro = contentElement.padding;
		ro.left = left;
		contentElement.padding = ro;
		// Forces a horizontal layout pass so the new padding applies at once.
		contentElement.SetLayoutHorizontal();
	}

	void RefreshHighlighting(bool isHighlighted)
	{
		if (isHighlighted)
		{
			backgroundColorToggle.On();
		}
		else
		{
			backgroundColorToggle.Off();
		}
	}

	public virtual void Refresh(float y, int siblingIndex, int contentOffsetX, bool isHighlighted)
	{
		rect.SetSiblingIndex(siblingIndex);
		RefreshHighlighting(isHighlighted);
		RefreshPadding(contentOffsetX);
		RefreshY(y);

		WasRenderedInFrame = Time.renderedFrameCount;
	}

	protected virtual void Awake()
	{
		rect = this.transform as RectTransform;
	}

	protected virtual void Start()
	{
	}

	public virtual void Release()
	{
		this.Recycle(true);
		// Named from the sibling index at this point, e.g. index 7 gives "007: TreeNodeView pool
		// object".
		this.UnityObjectName = "TreeNodeView pool object";
		this.Controller = null;
	}

	protected string UnityObjectName
	{
		get
		{
			return name;
		}
		set
		{
			this.name = string.Format("{0:000}: {1}", rect.GetSiblingIndex(), value);
		}
	}

	protected void FocusCollection()
	{
		// Does nothing once Release has cleared Controller.
		this.Controller?.FocusCollection();
	}
}
