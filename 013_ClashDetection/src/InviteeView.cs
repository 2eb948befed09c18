using aux;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

/// <summary>
/// Displays one invitee row with a title, an e-mail tooltip and a delete button. It does not
/// position itself when repainted, so its placement follows the sibling index set by its
/// controller.
/// </summary>
public class InviteeView : MonoBehaviour, IView5
{
    [SerializeField] Button deleteElement;
    [SerializeField] ZText titleElement;
    [SerializeField] StaticTooltip emailTootip;

    public void AddOnDeleteWasClickedAction(UnityAction action)
    {
        deleteElement.onClick.AddListener(action);
    }

    public bool reparentOnRecycle
    {
        get { return false; }
    }

    public void ResetEvents()
    {
        deleteElement.onClick.RemoveAllListeners();
    }

    /// <summary>
    /// Intentionally ignores y, since placement comes from sibling order.
    /// </summary>
    public void Repaint(float y)
    {
    }

    public void Refresh(string inviteeName, string tooltip)
    {
        gameObject.name = $"invitee: {inviteeName}";
        
        emailTootip.SetText(tooltip);
        titleElement.text = inviteeName;
    }
}
