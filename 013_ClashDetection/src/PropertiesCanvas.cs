/*
 * Plain-C# relay between the properties canvas viewer and the properties facade. Its constructor
 * takes the viewer from a singleton and re-raises the viewer's toggle, issue and stamp clicks as
 * its own events. The facade's close and search-set requests are forwarded only while
 * SubscribePropViewerEvents is in effect, and the viewer calls the subscribe/unsubscribe pair when
 * its canvas is shown or hidden. Window visibility, input consumption and log filling are
 * delegated straight to the viewer.
 */
using aux;
using input2;
using PropsHelper;
using System;
using System.Collections.Generic;
using UnityEngine;
using static ralveto.Project.Props5;

public class PropertiesCanvas : IConsumer
{
    /// <summary>
    /// True only when the properties window flag is set and the viewer's canvas is enabled; either
    /// one alone gives false.
    /// </summary>
    public bool IsPropShowed => viewer.IsPropertiesShowed && viewer.IsActive;

    public event Action OnCreateIssue;
    public event Action OnCreateStamp;
    public event Action<List<AttribValue>> OnCreateSearchSetRequested;
    public event Action<List<AttribValue>> OnAddToCurrentSearchSetRequested;
    public event Action<List<AttribValue>> OnFindSamePropRequested;

    PropertiesCanvasViewer viewer;

    public PropertiesCanvas()
    {
        viewer = Singleton<PropertiesCanvasViewer>.Instance;
        viewer.OnToggleClicked += Viewer_OnToggleClicked;
        viewer.OnCreateIssue += Viewer_OnCreateIssue;
        viewer.OnCreateStamp += Viewer_OnCreateStamp;
    }

    /// <summary>
    /// Guards against adding the facade handlers twice, which would raise each forwarded event
    /// twice for a single facade request.
    /// </summary>
    bool subscribed;
    public void SubscribePropViewerEvents(PropertiesFacade facade)
    {
        if (subscribed)
            return;

        subscribed = true;
        facade.OnClose += PropViewer_OnCloseBtnClicked;
        facade.CreateNewSearchSetRequested += PropViewer_CreateNewSearchSetRequested;
        facade.AddToCurrentSearchSetRequested += PropViewer_AddToCurrentSearchSetRequested;
        facade.FindSamePropRequested += PropViewer_FindSamePropRequested;
    }

    public void UnsubscribePropViewerEvents(PropertiesFacade facade)
    {
        // Если отписались до подписки, то всё равно помечаем, что вьювер не подписан.
        subscribed = false;

        facade.OnClose -= PropViewer_OnCloseBtnClicked;
        facade.CreateNewSearchSetRequested -= PropViewer_CreateNewSearchSetRequested;
        facade.AddToCurrentSearchSetRequested -= PropViewer_AddToCurrentSearchSetRequested;
        facade.FindSamePropRequested -= PropViewer_FindSamePropRequested;
    }


    void PropViewer_CreateNewSearchSetRequested(List<AttribValue> obj) => OnCreateSearchSetRequested?.Invoke(obj);
    void PropViewer_AddToCurrentSearchSetRequested(List<AttribValue> obj) => OnAddToCurrentSearchSetRequested?.Invoke(obj);
    void PropViewer_FindSamePropRequested(List<AttribValue> obj) => OnFindSamePropRequested?.Invoke(obj);
    private void Viewer_OnCreateStamp() => OnCreateStamp?.Invoke();
    private void Viewer_OnCreateIssue() => OnCreateIssue?.Invoke();
    /// <summary>
    /// Closing from the facade always hides the window rather than toggling it.
    /// </summary>
    void PropViewer_OnCloseBtnClicked() => TogglePropertiesWindow(false);

    /// <summary>
    /// Reads the viewer's current flag and inverts it, so each click flips the window between shown
    /// and hidden.
    /// </summary>
    private void Viewer_OnToggleClicked() => TogglePropertiesWindow(!viewer.IsPropertiesShowed);

    public void TogglePropertiesWindow(bool value) => viewer.SetPropertiesWindowIsVisible(value);

    public void Consume(IReusableData inputData) => viewer.Consume(inputData);

    public void Fill(Input2Log log) => viewer.Fill(log);
}
