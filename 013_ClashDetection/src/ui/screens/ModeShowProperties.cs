/*
 * Shows the properties window as a scene mode. FinishInit looks up the scene screen's properties
 * facade, subscribes to its close and search-set events and makes it visible. Those events are
 * re-raised as this mode's own. Close unsubscribes, hides the window and clears every subscriber.
 * Input given to the mode goes on to the facade when the facade is an input consumer, so the
 * window receives input only while the mode is active.
 */
using System;
using System.Collections.Generic;
using PropsHelper;
using static ralveto.Project.Props5;

namespace ui.screens {

/// <summary>
/// Scene mode showing the properties of the selection in the scene screen's properties window;
/// closing the window closes the mode, and its search-set requests are passed on.
/// </summary>
public class ModeShowProperties : IMode, input2.IConsumer {
    private readonly EventedProperty< RectOffsetStruct > cameraConnection = new EventedProperty< RectOffsetStruct >( new RectOffsetStruct( 0, 0, 0, 0 ) );
    private readonly EventedProperty< bool > Allows3dToolbar = new EventedProperty< bool >( true );
    private readonly EventedProperty< bool > Allows3dWalk = new EventedProperty< bool >( true );
    /// <summary>
    /// Null when no facade was found, and after Close; every use checks for it.
    /// </summary>
    private PropertiesFacade facade;

    public event Action OnRequestClose;
    public event Action< List< AttribValue > > CreateNewSearchSetRequested;
    public event Action< List< AttribValue > > AddToCurrentSearchSetRequested;
    public event Action OnCreateStamp;
    public event Action OnCreateIssue;
    public event Action OnRequestOpenMultiselectMode;

    public bool IsVisible => true;
    IGetEventedProperty< RectOffsetStruct > IMode.cameraConnection => cameraConnection;
    IGetEventedProperty< bool > IMode.Allows3dToolbar => Allows3dToolbar;
    IGetEventedProperty< bool > IMode.Allows3dWalk => Allows3dWalk;
    public IClicks3DConnection clicks3DHandler { get; } = null;

    public void FinishInit() {
        facade = PropertiesController.GetFacade( PropertiesFacadeLocationEnum.SceneScreenMode );
        // Without a facade the mode stays open but shows nothing and raises none of the
        // facade-driven events.
        if( facade == null ) {
            return;
        }
        facade.OnClose += Facade_OnClose;
        facade.CreateNewSearchSetRequested += Facade_CreateNewSearchSetRequested;
        facade.AddToCurrentSearchSetRequested += Facade_AddToCurrentSearchSetRequested;
        facade.SetIsVisible( true );
    }

    /// <summary>
    /// Closing the window only requests a close; the owner decides and then calls Close.
    /// </summary>
    private void Facade_OnClose() => OnRequestClose?.Invoke();
    private void Facade_CreateNewSearchSetRequested( List< AttribValue > list ) => CreateNewSearchSetRequested?.Invoke( list );
    private void Facade_AddToCurrentSearchSetRequested( List< AttribValue > list ) => AddToCurrentSearchSetRequested?.Invoke( list );

    public void Close() {
        // Subscribers are cleared even when no facade was found.
        OnRequestClose = null;
        CreateNewSearchSetRequested = null;
        AddToCurrentSearchSetRequested = null;
        OnCreateStamp = null;
        OnCreateIssue = null;
        OnRequestOpenMultiselectMode = null;
        if( facade == null ) {
            return;
        }
        facade.OnClose -= Facade_OnClose;
        facade.CreateNewSearchSetRequested -= Facade_CreateNewSearchSetRequested;
        facade.AddToCurrentSearchSetRequested -= Facade_AddToCurrentSearchSetRequested;
        // Hiding the window here ties its visibility to the mode's lifetime.
        facade.SetIsVisible( false );
        facade = null;
    }

    public void Tick() { }

    public bool IgnoresStateShageTo( application.logic.ScreensEnum to ) => false;

    public bool IsAllowsNavigation() => true;

    /// <summary>
    /// Forwarded only when the facade implements input2.IConsumer; otherwise the input is ignored.
    /// </summary>
    void input2.IConsumer.Consume( input2.IReusableData inputData ) => ( facade as input2.IConsumer )?.Consume( inputData );

    void input2.IConsumer.Fill( input2.Input2Log log ) => ( facade as input2.IConsumer )?.Fill( log );
}

}
