// New in the build: written from its callers (NotificationViewer, which stacks, times and removes the
// notifications, and NotificationBuilder, which makes them).
using System;
using iGUI;
using UnityEngine;

/// <summary>
/// One shown notification: its UI item, the seconds it has left, and its place among the others (a
/// notification compares by the order the viewer gave it, so the oldest is the least).
/// </summary>
public class NotificationModel : IComparable<NotificationModel>
{
    public readonly iGUIElement contentHolder;

    /// <summary>
    /// Seconds until the viewer removes it.
    /// </summary>
    public float FadeTimer;

    private int order;

    public event Action<NotificationModel> OnClose;

    public NotificationModel(iGUIElement contentHolder)
    {
        this.contentHolder = contentHolder;
    }

    public void SetParent(Transform parent)
    {
        contentHolder.transform.SetParent(parent, false);
    }

    public void SetOrder(int order)
    {
        this.order = order;
        contentHolder.order = order;
    }

    /// <summary>
    /// Closed by the user: the viewer removes it.
    /// </summary>
    public void Close()
    {
        OnClose?.Invoke(this);
    }

    public int CompareTo(NotificationModel other)
    {
        return other == null ? 1 : order.CompareTo(other.order);
    }
}
