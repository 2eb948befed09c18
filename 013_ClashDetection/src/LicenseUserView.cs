/*
 * Unity row component for one license user: it shows the title text, switches a MultiStateAnimator
 * between normal and highlighted, and places itself in the list. Click, pointer-enter and
 * pointer-exit all come from the NotifierButton area, and the two events pass subscriptions
 * straight through to it.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[RequireComponent(typeof(RectTransform))]
public class LicenseUserView : MonoBehaviour, IView5
{
    [SerializeField]
    private MultiStateAnimator multistate;
    [SerializeField]
    private NotifierButton area;
    [SerializeField]
    private ZText titleElement;

    private RectTransform rect;

    void Awake()
    {
        rect = transform as RectTransform;
    }

    public bool reparentOnRecycle => false;

    public void ResetEvents()
    {
        area.ResetEvents();
    }

    public void Repaint(float y)
    {
        // rect is set in Awake, so a Repaint that arrives earlier is ignored.
        if (rect == null)
            return;

        // y is an offset downward, so it is negated. A y of 40 puts the row at -40.
        rect.anchoredPosition = new Vector2(0, -y);
    }

    public void Refresh(string name, bool isHighlighted)
    {
        gameObject.name = $"licenseUser: {name}";
        titleElement.text = name;
        // State 1 is highlighted and state 0 is normal.
        multistate.SetState(isHighlighted ? 1 : 0);
    }

    public void AddOnWasSelectedAction(UnityAction action)
    {
        area.onClick.AddListener(action);
    }
    public event Action OnWasHigglighted
    {
        add { area.onPointerEnter += value; }
        remove { area.onPointerEnter -= value; }
    }
    public event Action OnPointerExit
    {
        add { area.onPointerExit += value; }
        remove { area.onPointerExit -= value; }
    }
}
