/*
 * Represents the minimized state. The constructor marks the view as minimized and detaches this
 * context's toolbar connection from the main bottom toolbar, and Close reverses both steps. The
 * mode is not visible, exposes no camera area, and allows no 3D toolbar, walking or navigation. A
 * construction not followed by Close leaves the view minimized and the toolbar detached.
 */
using application.logic;

namespace ui.screens {

public class ModeMinimized : IMode, input2.IConsumer {
    private Context context;

    public bool IsVisible => false;
    public IGetEventedProperty< RectOffsetStruct > cameraConnection => null;

    private readonly EventedProperty< bool > Allows3dToolbar = new EventedProperty< bool >( false );
    private readonly EventedProperty< bool > Allows3dWalk = new EventedProperty< bool >( false );

    IGetEventedProperty< bool > IMode.Allows3dToolbar => Allows3dToolbar;
    IGetEventedProperty< bool > IMode.Allows3dWalk => Allows3dWalk;
    public IClicks3DConnection clicks3DHandler { get; } = null;

    public ModeMinimized( Context context ) {
        this.context = context;
        context.view.Minimized = true;

        MainBottomToolbar.Instance.DisconnectHandler( context.toolbarConnection );
    }

    public void FinishInit() { }

    public void Tick() { }

    public bool IgnoresStateShageTo( ScreensEnum to ) {
        // Unlike the editor modes, this mode ignores no screen change, not even a switch to the
        // progress screen.
        return false;
    }

    public bool IsAllowsNavigation() {
        return false;
    }

    public void Close() {
        context.view.Minimized = false;
        MainBottomToolbar.Instance.ConnectHandler( context.toolbarConnection );
    }

    void input2.IConsumer.Consume( input2.IReusableData inputData ) { }

    void input2.IConsumer.Fill( input2.Input2Log log ) { }
}

}
