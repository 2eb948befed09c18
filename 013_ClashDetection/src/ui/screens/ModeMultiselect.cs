/*
 * Runs the multiselect toolbar as a scene mode. FinishInit takes the shared view singleton, shows
 * its canvas, wires the four buttons and reserves the toolbar's height for the camera; Close
 * undoes all of it. Close, create issue and create stamp clicks are only passed on as events for
 * the owner to act on. The properties button toggles the scene screen's properties window through
 * the properties controller and keeps the button's state in step. The mode consumes no input and
 * never blocks navigation or screen changes.
 */
using System;
using aux;
using PropsHelper;

namespace ui.screens {

/// <summary>
/// Scene mode for selecting many objects: the multiselect toolbar (close, properties, create
/// issue, create stamp) over the 3D view, which stays walkable; the camera keeps clear of the
/// toolbar. The properties button shows or hides the scene screen's properties window.
/// </summary>
public class ModeMultiselect : IMode, input2.IConsumer {
    /// <summary>
    /// Starts at zero and gets the toolbar height in FinishInit, so the camera frame is inset only
    /// once the toolbar is shown.
    /// </summary>
    private readonly EventedProperty< RectOffsetStruct > cameraConnection = new EventedProperty< RectOffsetStruct >( new RectOffsetStruct( 0, 0, 0, 0 ) );
    private readonly EventedProperty< bool > Allows3dToolbar = new EventedProperty< bool >( true );
    private readonly EventedProperty< bool > Allows3dWalk = new EventedProperty< bool >( true );
    /// <summary>
    /// Whether the properties window opens with the mode; it is applied once, in FinishInit.
    /// </summary>
    private readonly bool openPropertiesWindow;
    /// <summary>
    /// Null before FinishInit and after Close. The click handlers read it without a check, and they
    /// are attached only while it is set.
    /// </summary>
    private ModeMultiselectView view;

    public event Action OnCreateStampRequested;
    public event Action OnCreateIssueRequested;
    public event Action OnCloseRequested;

    public bool IsVisible => true;
    IGetEventedProperty< RectOffsetStruct > IMode.cameraConnection => cameraConnection;
    IGetEventedProperty< bool > IMode.Allows3dToolbar => Allows3dToolbar;
    IGetEventedProperty< bool > IMode.Allows3dWalk => Allows3dWalk;
    public IClicks3DConnection clicks3DHandler { get; } = null;

    public ModeMultiselect( bool openPropertiesWindow ) {
        this.openPropertiesWindow = openPropertiesWindow;
    }

    public void FinishInit() {
        // The view is a shared singleton, so the listeners added below must be removed in Close;
        // otherwise a later use of the view would still fire this mode's handlers.
        view = Singleton< ModeMultiselectView >.Instance;
        view.Canvas.enabled = true;
        view.ButtonClose.onClick.AddListener( Close_Click );
        view.ButtonCreateIssue.onClick.AddListener( CreateIssue_Click );
        view.ButtonCreateStamp.onClick.AddListener( CreateStamp_Click );
        view.ButtonProperties.OnClick.AddListener( Properties_Click );
        // Only the toolbar height is reserved, in the third value, read from its rect at this
        // moment.
        cameraConnection.Value = new RectOffsetStruct( 0, 0, (int)view.ToolbarRT.rect.height, 0 );
        SetPropertiesVisible( openPropertiesWindow );
    }

    public void Close() {
        // Subscribers are dropped first, so a second Close, or one before FinishInit, only clears
        // the events and skips the view part.
        OnCreateStampRequested = null;
        OnCreateIssueRequested = null;
        OnCloseRequested = null;
        if( view == null ) {
            return;
        }
        view.ButtonClose.onClick.RemoveListener( Close_Click );
        view.ButtonCreateIssue.onClick.RemoveListener( CreateIssue_Click );
        view.ButtonCreateStamp.onClick.RemoveListener( CreateStamp_Click );
        view.ButtonProperties.OnClick.RemoveListener( Properties_Click );
        view.Canvas.enabled = false;
        view = null;
    }

    private void Close_Click() => OnCloseRequested?.Invoke();
    private void CreateIssue_Click() => OnCreateIssueRequested?.Invoke();
    private void CreateStamp_Click() => OnCreateStampRequested?.Invoke();
    /// <summary>
    /// Toggles from the button's current IsOn value rather than from a field of its own, so the
    /// window always follows the button.
    /// </summary>
    private void Properties_Click() => SetPropertiesVisible( !view.ButtonProperties.IsOn.Value );

    private void SetPropertiesVisible( bool value ) {
        view.ButtonProperties.SetState( value );
        // When no facade is registered for the scene screen mode, only the button state changes.
        PropertiesController.GetFacade( PropertiesFacadeLocationEnum.SceneScreenMode )?.SetIsVisible( value );
    }

    public void Tick() { }

    /// <summary>
    /// This mode never asks to be ignored on a change to any screen.
    /// </summary>
    public bool IgnoresStateShageTo( application.logic.ScreensEnum to ) => false;

    public bool IsAllowsNavigation() => true;

    /// <summary>
    /// Input is neither consumed nor logged by this mode.
    /// </summary>
    void input2.IConsumer.Consume( input2.IReusableData inputData ) { }

    void input2.IConsumer.Fill( input2.Input2Log log ) { }
}

}
