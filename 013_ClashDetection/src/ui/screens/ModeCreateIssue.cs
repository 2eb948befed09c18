/*
 * Opens the markup editor in creation mode and passes its result or cancellation on through OnDone
 * and OnCancel. The constructor stores an optional external texture, and FinishInit builds the
 * OpenData. OpenWithTexture then picks the background. With a scene and VR not forced, it enables
 * 3D positioning. With no scene, it uses the external texture or a blank 1024x768 RGB24 texture.
 * Otherwise it uses the external texture or an asynchronous scene screenshot. Close clears the
 * handlers, closes the editor and sets closed, so a screenshot that arrives after Close is
 * dropped.
 */
using System;
using amazon.lib;
using aux;
using issue;
using markup.create;

namespace ui.screens {

public class ModeCreateIssue : IMode, input2.IConsumer {
    private readonly EventedProperty< RectOffsetStruct > cameraConnection;
    private bool                                         closed;
    private readonly Context                             context;
    private readonly TextureInfo? externalTexture;

    public bool IsVisible => true;
    IGetEventedProperty< RectOffsetStruct > IMode.cameraConnection => cameraConnection;

    private readonly EventedProperty< bool > Allows3dToolbar = new EventedProperty< bool >( false );
    private readonly EventedProperty< bool > Allows3dWalk = new EventedProperty< bool >( false );

    IGetEventedProperty< bool > IMode.Allows3dToolbar => Allows3dToolbar;
    IGetEventedProperty< bool > IMode.Allows3dWalk => Allows3dWalk;
    public IClicks3DConnection clicks3DHandler { get; } = null;

    public ModeCreateIssue( Context context, TextureInfo? externalTexture ) {
        this.context = context;
        this.externalTexture = externalTexture;
        this.cameraConnection = new EventedProperty< RectOffsetStruct >( new RectOffsetStruct( 0, 0, 0, 0 ) );
        Subscribe();
    }

    public void FinishInit() {
        // The lambdas read the events only when the editor calls back. Handlers subscribed after
        // FinishInit still get the result, and once Close has cleared them, a late callback raises
        // nothing.
        Action< ReturnData > onDone = ( returnData ) => { OnDone?.Invoke( returnData ); };
        Action onCancel = () => { OnCancel?.Invoke(); };

        OpenData data = new OpenData( OpenData.Mode.eCREATION, onDone, onCancel );
        OpenWithTexture( externalTexture, data );
    }

    public void Tick() { }

    public bool IgnoresStateShageTo( application.logic.ScreensEnum to ) {
        // Only a switch to the progress screen can be ignored, and only while the editor says it
        // ignores that state.
        return to == application.logic.ScreensEnum.PROGRESS_SCREEN && MarkupEditor.Instance.IgnoresProgressScreenState();
    }

    public event Action OnCancel;
    public event Action< ReturnData > OnDone;

    public void Close() {
        // With the events cleared first, a callback from the editor during or after
        // MarkupEditor.Close finds no handlers and reaches no subscriber.
        OnDone = null;
        OnCancel = null;
        Unsubscribe();
        MarkupEditor.Instance.Close();
        closed = true;
    }

    private void Subscribe() { }
    private void Unsubscribe() { }

    private void OpenWithTexture( TextureInfo? externalTexture, OpenData data ) {
        // The texture part is set only for a non-null texture. In the 3D branch with no external
        // texture, the editor opens with the texture part unset.
        Action< TextureInfo? > openEditUI = ( textureInfo ) => {
            if( textureInfo != null ) {
                data.SetTexturePart( textureInfo.Value, null, null, false );
            }

            MarkupEditor.Instance.Open( data );
        };


        // A scene exists and VR is not forced, so the editor starts in 3D set-position mode. The
        // external texture is optional here and may be null.
        if( SceneBuilder.Instance != null && !VRManager.VRForced ) {
            data.enabledPositioning = OpenData.PositionMode.Mode3D;
            data.enterSetPositionMode = true;

            openEditUI( externalTexture );
        } else if( SceneBuilder.Instance == null ) {
            //currently no scene to get texture from -> we need any texture
            if( externalTexture != null ) {
                openEditUI( externalTexture );
                return;
            }

            // With no scene there is nothing to screenshot, so a blank texture stands in as the
            // background. It is built only when no external texture was given.
            UnityEngine.Texture2D blank = TextureHelper.CreateEmpty( "CreateNewIssue blank texture", 1024, 768, UnityEngine.TextureFormat.RGB24, false, false, false );
            TextureInfo textureInfo = new TextureInfo( new LocalTexture( blank ), BackgroundType.UNKNOWN );
            openEditUI( textureInfo );
        } else {
            if( externalTexture != null ) {
                openEditUI( externalTexture );
                return;
            }

            Action< UnityEngine.Texture2D > onTexture = ( texture ) => {
                // The screenshot arrives later. If Close ran in the meantime, the editor is not
                // reopened for a mode that has already been left.
                if( closed ) {
                    return;
                }

                // The screenshot is scaled down only when it is larger than the issue limit, then
                // tagged as a scene background without an issue pin.
                texture = TextureOperations.Scale2FitIfLargerForIssue( texture );
                TextureInfo textureInfo = new TextureInfo( new LocalTexture( texture ), BackgroundType.EVVIREL_SCENE_3D_NO_ISSUE_PIN );
                openEditUI( textureInfo );
            };

            ScreenBaker.Instance.CreateScreenShot( true, onTexture );
        }
    }

    void input2.IConsumer.Consume( input2.IReusableData inputData ) { }

    void input2.IConsumer.Fill( input2.Input2Log log ) { }

    public bool IsAllowsNavigation() {
        return true;
    }
}

}
