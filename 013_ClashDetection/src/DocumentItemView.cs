/*
 * Base for a pooled row view that shows one DocumentNode. It places the row vertically, shows the
 * node's highlight, and indents the row by the node's offset. Its click and double-click buttons
 * are forwarded to plain events, which the owning node subscribes to after spawning and clears
 * before recycling.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ui5;

public abstract class DocumentItemView : MonoBehaviour, IView5
{
	[SerializeField] public RectTransform rect;
	[SerializeField] public Text textName;
	[SerializeField] ColorToggle5 backgroundColorToggle;
	[SerializeField] HorizontalLayoutGroup horizontal;
	[SerializeField] public Button clickAreaBtn;
    [SerializeField] public DoubleClickButton doubleClickBtn;
    public abstract void BeforeRelease();
    DocumentNode model;

    public event Action OnClick;
	public event Action OnDoubleClick;

    /// <summary>
    /// Rows are recycled through the pool, and this flag asks for each recycled row to be moved
    /// back under the pool.
    /// </summary>
    public bool reparentOnRecycle => true;

    /// <summary>
    /// Clears every subscriber so a recycled row never calls back into the node that used it
    /// before.
    /// </summary>
    public virtual void ResetEvents()
    {
        OnClick = null;
		OnDoubleClick = null;
    }

    /// <summary>
    /// Rows are laid out top to bottom, so a distance y from the top becomes a negative anchored y.
    /// </summary>
    public void Repaint(float y)
	{
		rect.anchoredPosition = new Vector2(0, -y);
    }
		
	protected virtual void Awake()
	{
		clickAreaBtn.onClick.AddListener(FireOnClick);
		doubleClickBtn.onDoubleClick.AddListener(FireOnDoubleClick);
	}

    /// <summary>
    /// The node's offset becomes the layout group's left padding, so deeper nodes are indented
    /// further.
    /// </summary>
    protected void Refresh(DocumentNode data)
	{
		model = data;

		backgroundColorToggle.SetState(model.ShowBlueBackground);
		RectOffset rectOffset = horizontal.padding;
		rectOffset.left = model.offset;
		horizontal.padding = rectOffset;
	}

	protected void FireOnClick()
	{
		if (OnClick != null)
		{
			OnClick();
		}
	}

	protected void FireOnDoubleClick()
	{
		if (OnDoubleClick != null)
		{
			OnDoubleClick();
		}
	}
}
