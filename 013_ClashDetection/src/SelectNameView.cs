/*
 * Button row of the name list: button clicks raise OnCickEvent, and Repaint places the row at a
 * vertical offset.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ui5;

public class SelectNameView : TextButton5, IView5
{
    [SerializeField] private RectTransform rect = null;

    private void Awake()
    {
        onClick.AddListener(HandleClick);
    }

    public bool reparentOnRecycle => true;

    public void ResetEvents()
    {
        OnCickEvent = () => { };
    }
    public void Repaint(float y)
    {
        // y is measured downward from the top, so it is negated here; x is always 0.
        rect.anchoredPosition = new Vector2(0, -y);
    }
    public event Action OnCickEvent = () => { };
    private void HandleClick()
    {
        Debug.LogWarning("HandleClick");

        OnCickEvent();
    }
}
