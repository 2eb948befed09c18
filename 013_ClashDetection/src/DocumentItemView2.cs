/*
 * Second pooled row view for a DocumentNode, carrying the row's action controls. Refresh reads the
 * node's mode flags and picks a single button mode. That mode decides which one of the open
 * button, the normal select toggle, the delete select toggle or the lock icon is shown; in NONE
 * mode none of them is. Button presses are forwarded through public delegates, which the node sets
 * after spawning and ResetEvents clears before recycling.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ui5;

public abstract class DocumentItemView2 : MonoBehaviour, IView5
{
    [SerializeField] RectTransform rect;
    [SerializeField] ColorToggle5 backgroundColorToggle;
    [SerializeField] CanvasGroup notifCanvasGroup;
    [SerializeField] GameObject lockIcon;
    [SerializeField] ButtonToggle5 selectToggle;
    [SerializeField] ButtonToggle5 selectToggleDelete;
    [SerializeField] Button openBtn;
    [SerializeField] public Button clickAreaBtn;
    [SerializeField] DoubleClickButton doubleClickBtn;

    public Action OnClick;
    public Action OnDoubleClick;
    public Action OnOpenClick;

    public bool reparentOnRecycle => true;

    /// <summary>
    /// Clears all three delegates so a recycled row cannot fire into its previous node.
    /// </summary>
    public virtual void ResetEvents()
    {
        OnClick = null;
        OnDoubleClick = null;
        OnOpenClick = null;
    }

    public void Repaint(float y)
    {
        rect.anchoredPosition = new Vector2(0, -y);
    }

    /// <summary>
    /// Listeners are added once per instance, and the delegates they call are swapped per use, so
    /// pooled rows can be reused without piling up listeners.
    /// </summary>
    protected virtual void Awake()
    {
        clickAreaBtn.onClick.AddListener(FireOnClick);
        doubleClickBtn.onDoubleClick.AddListener(FireDoubleClick);
        openBtn.onClick.AddListener(FireOnOpen);
    }

    enum BtnMode
    {
        NONE,
        OPEN,
        SELECT_TOGGLE_NORMAL,
        SELECT_TOGGLE_DELETE,
        LOCKED
    }

    /// <summary>
    /// Rows that are disabled as a move destination are shown at 0.55 alpha instead of fully
    /// opaque.
    /// </summary>
    public void Refresh(DocumentNode model)
    {
        backgroundColorToggle.SetState(model.ShowBlueBackground);
        bool disabled = model.isDisabledAsMoveToDestinaton;
        notifCanvasGroup.alpha = disabled ? 0.55f : 1;

        // Multi-select mode takes precedence, and within it missing rights outrank delete mode.
        // For example, multi-select with rights and no delete mode gives SELECT_TOGGLE_NORMAL, so
        // only selectToggle is shown. Outside multi-select, only filter mode or a file gets the
        // open button; a folder in normal mode shows no control.
        BtnMode mode = BtnMode.NONE;
        if (model.isMultiSelectMode)
        {
            if (!model.hasRightsForCurrentAction)
            {
                mode = BtnMode.LOCKED;
            }
            else if (model.isDeleteMode)
            {
                mode = BtnMode.SELECT_TOGGLE_DELETE;
            }
			else
			{
				mode = BtnMode.SELECT_TOGGLE_NORMAL;
			}
        }
        else if (model.isFilterMode || model.isFile)
        {
            mode = BtnMode.OPEN;
        }

        openBtn.gameObject.SetActive(mode == BtnMode.OPEN);
        selectToggle.gameObject.SetActive(mode == BtnMode.SELECT_TOGGLE_NORMAL);
        selectToggleDelete.gameObject.SetActive(mode == BtnMode.SELECT_TOGGLE_DELETE);
        lockIcon.SetActive(mode == BtnMode.LOCKED);

        // Both toggles are set even when hidden, so whichever one becomes visible later already
        // matches the selection.
        selectToggle.SetState(model.isSelectedInMultiSelectMode);
        selectToggleDelete.SetState(model.isSelectedInMultiSelectMode);
        // A file row that is disabled as a destination keeps its open button visible but not
        // clickable.
        openBtn.interactable = !(model.isFile && disabled);
    }
	
	private void FireOnClick()
	{
		if (OnClick != null)
		{
			OnClick();
		}
	}

	private void FireDoubleClick()
	{
		if (OnDoubleClick != null)
		{
			OnDoubleClick();
		}
	}

	private void FireOnOpen()
	{
		if (OnOpenClick != null)
		{
			OnOpenClick();
		}
	}
}
