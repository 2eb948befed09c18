/*
 * Declares small UI contracts: views that can be positioned and reset, view logic bound to a
 * Component view, legacy drag and hover hooks, a text toggle, and the IView5 and IViewModel5 pair.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public interface ITextElement5
{
    string GetText();
}
public interface IView
{
    GameObject gObject { get; }

    void SetY(float y);
    void ResetEvents();
}
/// <summary>
/// W must be both a Component and an IView, so a single object provides both the Unity component
/// and the view contract.
/// </summary>
public interface IViewLogic<W> where W : Component, IView
{
    W view { get; }

    void ForgetView();
    void SetView(W view);

    bool isFiltered { get; }
}

#region interfaces
public interface ILegacyDragable
{
    bool CanBeDraggedNow();
}
public interface ILegacyDragHoverable
{
    void HighlightHoverOverTop();
    void HighlightHoverOverBottom();
    void RemoveDragHighlight();
}
public interface ITextToggle5 : ui6.IClickable
{
    void Refresh(IGotName data, bool isOn);
}
#endregion
#region models
public interface IView5
{
    void ResetEvents();
    void Repaint(float y);

    bool reparentOnRecycle { get; }
}
public interface IViewModel5<W> where W : Component, IView5
{
    void Repaint(W prefab, Transform parent, float y);
    void Release();

    bool isFiltered { get; set; }
    bool checkForReparent { get; set; }
}
#endregion
