/*
 * Shared add-marker logic. On Start each subclass wires its click to AddMarker, and SetSate is
 * registered against GlobalObservers.createIssueInteractableFlags. A click hands onCreateMarker to
 * Markers2.
 */
using aux;
using System;
using UnityEngine;

public abstract class AddMarkerButtonBase : MonoBehaviour
{
    public event Action onCreateMarker;
    protected abstract void SetSate(bool state);
    protected abstract void Subscribe();
    public abstract void ToggleVisible(bool enabled);

    private void Start()
    {
        Subscribe();
        TypeHelper.SetHandlerAndRefresh<bool>(GlobalObservers.createIssueInteractableFlags, SetSate);
    }

    protected void AddMarker()
    {
        Markers2.CallActionOrShowUnavaliableMessage(onCreateMarker);
    }
}
