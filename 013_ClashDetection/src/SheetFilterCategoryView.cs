/*
 * View for a filter category header. Refresh copies the model's name, expanded state and selected
 * count into its widgets. The expand toggle and the clear button are re-raised as events, which
 * the model clears and re-subscribes on each refresh.
 */
using System;
using ui5;
using UnityEngine;
using UnityEngine.UI;

public class SheetFilterCategoryView : MonoBehaviour, IView5
{
    [SerializeField]
    RectTransform rect;
    [SerializeField]
    GameObject topBorder;

    public event Action OnExpandCollapse;
    public event Action OnClear;

    public bool reparentOnRecycle { get { return true; } }

    /// <summary>
    /// Called by the model before it subscribes again, so each view has only one set of handlers.
    /// </summary>
    public void ResetEvents()
    {
        OnExpandCollapse = null;
        OnClear = null;
    }

    public bool DrawTopBorder { set { topBorder.SetActive(value); } }
    public bool DrawBottomBorder { set { bottomBorder.SetActive(value); } }

    void Awake()
    {
        expandCollapseButton.clickCallback += HandleExpandCollpseClick;
        clearButton.onClick.AddListener(OnClearClick);
    }

    [SerializeField]
    Text nameText;
    [SerializeField]
    GameObject bottomBorder;
    [SerializeField]
    Text countElement;
    [SerializeField]
    Button clearButton;

    [SerializeField]
    ButtonToggle5 expandCollapseButton;

    /// <summary>
    /// With a selection, the count shows while collapsed and the clear button while expanded. Both
    /// hide when nothing is selected.
    /// </summary>
    public void Refresh(SheetFilterCategoryModel model)
    {
        gameObject.name = model.nameStr;
        nameText.text = model.nameStr;
        expandCollapseButton.SetState(model.Expanded);
        countElement.text = model.selectedCount.ToString();
        countElement.gameObject.SetActive(model.selectedCount > 0 && !expandCollapseButton.IsOn);
        clearButton.gameObject.SetActive(model.selectedCount > 0 && expandCollapseButton.IsOn);
    }

    void HandleExpandCollpseClick()
    {
        if (OnExpandCollapse != null)
            OnExpandCollapse();
    }

    void OnClearClick()
    {
        if (OnClear != null)
            OnClear();
    }

    /// <summary>
    /// y grows downward in layout terms, so it is negated for the anchored position.
    /// </summary>
    public void Repaint(float y)
    {
        rect.anchoredPosition = new Vector2(0, -y);
    }
}
