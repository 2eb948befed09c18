/*
 * Opens the markup editor in edit mode on a pasted texture and passes the result on through OnDone
 * or OnCancel. The editor is opened from the constructor, so FinishInit has nothing to do. The
 * callbacks read the events only when they fire, so handlers subscribed right after construction
 * still get the result. Navigation is not allowed while this mode is active, and Close clears the
 * handlers before closing the editor.
 */
using System;
using issue;
using markup.create;

namespace ui.screens {

public class ModeEditTexture : IMode, input2.IConsumer {
    private readonly EventedProperty< RectOffsetStruct > cameraConnection;
    private readonly Context   context;
    private readonly GUIMarkerChat.PastedTextureData pasteData;

    public          bool        IsVisible => true;
    IGetEventedProperty< RectOffsetStruct > IMode.cameraConnection => cameraConnection;

    private readonly EventedProperty< bool > Allows3dToolbar = new EventedProperty< bool >( false );
    private readonly EventedProperty< bool > Allows3dWalk = new EventedProperty< bool >( false );

    IGetEventedProperty< bool > IMode.Allows3dToolbar => Allows3dToolbar;
    IGetEventedProperty< bool > IMode.Allows3dWalk => Allows3dWalk;
    public IClicks3DConnection clicks3DHandler { get; } = null;

    public ModeEditTexture( Context context, GUIMarkerChat.PastedTextureData pasteData ) {
        this.context = context;
        this.pasteData = pasteData;
        this.cameraConnection = new EventedProperty< RectOffsetStruct >( new RectOffsetStruct( 0, 0, 0, 0 ) );
        Open();
    }

    public void FinishInit() { }
    public void Tick() { }

    public bool IgnoresStateShageTo( application.logic.ScreensEnum to ) {
        return to == application.logic.ScreensEnum.PROGRESS_SCREEN && MarkupEditor.Instance.IgnoresProgressScreenState();
    }

    public bool IsAllowsNavigation() {
        return false;
    }

    public event Action OnCancel;
    public event Action< ReturnData > OnDone;

    public void Close() {
        OnDone = null;
        OnCancel = null;
        MarkupEditor.Instance.Close();
    }

    private void Open() {
        Action< ReturnData > onDone = ( r ) => { OnDone?.Invoke( r ); };
        Action onCancel = () => { OnCancel?.Invoke(); };

        OpenData data = new OpenData( OpenData.Mode.eEDIT, onDone, onCancel );
        // The pasted texture is the background, with an unknown background type and no markups or
        // screenshot properties.
        data.SetTexturePart( new TextureInfo( pasteData.texture, BackgroundType.UNKNOWN ), null, null, true );
        MarkupEditor.Instance.Open( data );
    }

    void input2.IConsumer.Consume( input2.IReusableData inputData ) { }

    void input2.IConsumer.Fill( input2.Input2Log log ) { }
}

}
