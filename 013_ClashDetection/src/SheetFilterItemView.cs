/*
 * View for one filter value. A click on its toggle goes out through onClick, and Refresh sets the
 * toggle and label from the model. The three leading spaces affect only the GameObject name, not
 * the shown text.
 */
using System;
using ui5;
using UnityEngine;
using UnityEngine.UI;

public class SheetFilterItemView : MonoBehaviour, IView5
{
    public event Action onClick;

    [SerializeField]
    RectTransform rect;
    [SerializeField]
    Text nameText;
    public TextButtonToggle5 toggle;

    void Awake()
    {
        toggle.clickCallback += () => { if (onClick != null) onClick(); };
    }

    public bool reparentOnRecycle { get { return true; } }

    /// <summary>
    /// Called by the model before it subscribes again, so only the latest handler remains.
    /// </summary>
    public void ResetEvents()
    {
        onClick = null;
    }

    public void Refresh(SheetFilterItemModel model)
    {
        gameObject.name = "   " + model.nameStr;
        nameText.text = model.nameStr;

        toggle.SetState(model.state);
    }

    /// <summary>
    /// Same layout rule as the category header: the downward y is negated.
    /// </summary>
    public void Repaint(float y)
    {
        rect.anchoredPosition = new Vector2(0, -y);
    }
}
