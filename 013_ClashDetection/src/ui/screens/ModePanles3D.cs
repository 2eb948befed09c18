/*
 * Runs the 3D panels mode. It opens the shared Panels3D instance, applies any panels requested in
 * OpenData, and publishes the panels' camera area through cameraConnection. Issue and stamp
 * creation events from the panels are raised again as this mode's events. A second click in the 3D
 * view opens properties, and a context-menu click shows a menu that can open properties or request
 * multiselect. Size and resolution changes only set a flag, and Tick refreshes the camera area on
 * the next frame. Input goes to the panels, and Close unsubscribes before closing them.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;

namespace ui.screens {

public class ModePanles3D : IMode, input2.IConsumer {
    private Context context;
    private readonly EventedProperty< RectOffsetStruct > cameraConnection;
    private bool           updateCameraAreaNextFrame;


    public bool IsVisible => true;

    private SceneScreen view => context.view;
    private Panels3D    panels3d => LSingleton< Panels3D >.Instance;

    IGetEventedProperty< RectOffsetStruct > IMode.cameraConnection => cameraConnection;

    private readonly EventedProperty< bool > Allows3dToolbar = new EventedProperty< bool >( true );
    private readonly EventedProperty< bool > Allows3dWalk = new EventedProperty< bool >( true );

    IGetEventedProperty< bool > IMode.Allows3dToolbar => Allows3dToolbar;
    IGetEventedProperty< bool > IMode.Allows3dWalk => Allows3dWalk;
    public IClicks3DConnection clicks3DHandler { get; private set; }
    
    public event Action OnCreateIssue;
    public event Action OnStampsClick;
    public event Action< HelperV5.IPostSelectionCountStrategy > OnCreateIssueFromSI;
    public event Action< HelperV5.IPostSelectionCountStrategy > OnCreateStampFromSI;
    public event Action OnRequestOpenMultiselectMode;

    public bool IsAllowsNavigation() {
        // Navigation is blocked only while a panel is being dragged.
        return !panels3d.IsDragging();
    }

    public struct OpenData
    {
        public FindItems.Params?          findItemsParams;
        public SelectionInspector.Params? selectionInspectorParams;

        /// <summary>
        /// An empty ClashTestGuid means no clash panel is opened. ClashNumber is read only when a
        /// test is given.
        /// </summary>
        public Guid ClashTestGuid;
        public long ClashNumber;

        public bool openOrExpandViewpoints;
    }

    public ModePanles3D( Context context, OpenData data ) {
        this.context = context;
        // The camera area starts with the default value and gets its first real value from
        // RefreshCameraArea at the end of the constructor.
        this.cameraConnection = new EventedProperty< RectOffsetStruct >();
        InitClicksHandler();
        // Subscribing before panels3d.Open means any size change raised by Open or ProcessOpenData
        // is caught. The camera area is read only after the panels are open and the requests are
        // applied.
        Subscribe();
        panels3d.Open();
        ProcessOpenData( data );
        RefreshCameraArea();
    }

    public bool IgnoresStateShageTo( application.logic.ScreensEnum to ) {
        return false;
    }

    public void Close() {
        Unsubscribe();
        panels3d.Close();
    }

    public void FinishInit() { }

    public void Tick() {
        if( updateCameraAreaNextFrame ) {
            updateCameraAreaNextFrame = false;
            RefreshCameraArea();
        }
    }

    private void InitClicksHandler() {
        Clicks3DConnectionDefault tmpHandler = new Clicks3DConnectionDefault();
        tmpHandler.OnSecondClick += Clicks3DHandler_OnSecondClick;
        tmpHandler.OnContextMenu += Clicks3DHandler_OnContextMenu;

        clicks3DHandler = tmpHandler;
    }

    private void ProcessOpenData( OpenData data ) {
        // Each request is applied on its own, in this order. One OpenData can open several panels.
        if( data.findItemsParams != null ) {
            panels3d.ApplyFindItemsParams( data.findItemsParams.Value );
        }

        if( data.selectionInspectorParams != null ) {
            panels3d.ApplySelectionInspectorParams( data.selectionInspectorParams.Value );
        }

        if( data.openOrExpandViewpoints ) {
            panels3d.Open_Viewpoints();
        }
        
        if( !data.ClashTestGuid.Equals( Guid.Empty ) ) {
            panels3d.Open_ClashDetection( data.ClashTestGuid, data.ClashNumber );
        }
    }

    private void Clicks3DHandler_OnSecondClick() {
        void OpenProperties() {
            panels3d.Open_Properties();
        }

        Clicks3DHelper.SecondClickStrategy( OpenProperties );
    }

    private void Clicks3DHandler_OnContextMenu( UnityEngine.Vector2 positionUI ) {
        void OpenProperties() {
            panels3d.Open_Properties();
        }

        void OpenMultiselect() {
            OnRequestOpenMultiselectMode?.Invoke();
        }
        
        // The menu actions are passed as a function rather than a list, and that function builds
        // them from the two local actions.
        Clicks3DHelper.ClickAndShowContextMenu( positionUI, ContextMenuActionsGetter );

        
        List<ContextMenu_3D.DropdownActon> ContextMenuActionsGetter() {
            return Clicks3DHelper.Get3DMenuActions( OpenProperties, OpenMultiselect );
        }
    }


    private void Subscribe() {
        panels3d.OnCreateIssue += Toolbar_OnCreateIssue;
        panels3d.OnStampsClick += Toolbar_OnStampsClick;
        panels3d.On3dSizeChanged += Panels3d_On3dSizeChanged;
        panels3d.OnCreateIssueFromSI += Panels3d_OnCreateIssueFromSI;
        panels3d.OnCreateStampFromSI += Panels3d_OnCreateStampFromSI;

        // Unsubscribe removes each of these subscriptions. One added here without a matching
        // removal would keep calling a closed mode.
        Events.Subscribe< ResolutionChange >( HandleResolutionChanged );
    }
    
    private void Unsubscribe() {
        panels3d.OnCreateIssue -= Toolbar_OnCreateIssue;
        panels3d.OnStampsClick -= Toolbar_OnStampsClick;
        panels3d.On3dSizeChanged -= Panels3d_On3dSizeChanged;
        panels3d.OnCreateIssueFromSI -= Panels3d_OnCreateIssueFromSI;
        panels3d.OnCreateStampFromSI -= Panels3d_OnCreateStampFromSI;

        Events.Unsubscribe< ResolutionChange >( HandleResolutionChanged );
    }

    private void HandleResolutionChanged( ResolutionChange e ) {
        panels3d.HandleResolutionChanged();
        updateCameraAreaNextFrame = true; //since resolution updates, the area will also be updated - update it one frame later to avoid getting a wrong screen size
    }

    private void Panels3d_On3dSizeChanged() {
        // Only a flag is set, so several size changes in one frame lead to a single refresh in the
        // next Tick.
        updateCameraAreaNextFrame = true;
    }

    private void RefreshCameraArea() {
        cameraConnection.Value = panels3d.GetCameraArea();
    }

    private void Panels3d_OnCreateStampFromSI( HelperV5.IPostSelectionCountStrategy sel ) {
        OnCreateStampFromSI?.Invoke( sel );
    }

    private void Panels3d_OnCreateIssueFromSI( HelperV5.IPostSelectionCountStrategy sel ) {
        OnCreateIssueFromSI?.Invoke( sel );
    }

    private void Toolbar_OnCreateIssue() {
        OnCreateIssue?.Invoke();
    }

    private void Toolbar_OnStampsClick() {
        OnStampsClick?.Invoke();
    }

    void input2.IConsumer.Consume( input2.IReusableData inputData ) {
        // All input for this mode goes to the panels. The editor modes instead leave Consume and
        // Fill empty.
        input2.Input2.Consume( inputData, panels3d );
    }

    void input2.IConsumer.Fill( input2.Input2Log log ) {
        input2.Input2.Fill( log, panels3d );
    }
}

}
