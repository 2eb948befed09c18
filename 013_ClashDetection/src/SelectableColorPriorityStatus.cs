/*
 * Row view for a selectable item: it shows the item's name on a text button and marks selection
 * through a two-state animator. Its position is set by a downward y offset, and ResetEvents drops
 * every click listener.
 */
using UnityEngine;
using UnityEngine.Events;
using ui5;

public class SelectableView : MonoBehaviour, IView5
{
    [SerializeField]
    private RectTransform rect;
    [SerializeField]
    private MultiStateAnimator multistate;
    public TextButton5 btn;

    public virtual bool reparentOnRecycle => true;
    public void ResetEvents()
    {
        btn.onClick.RemoveAllListeners();
    }

    public void Repaint(float y)
    {
        rect.anchoredPosition = new Vector2(0, -y);
    }

    public virtual void Refresh(IGotName data, bool selected = false)
    {
        btn.text = data.nameStr;
        multistate.SetState(selected ? 1 : 0);
    }
}
