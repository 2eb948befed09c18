/*
 * Opens the markup editor in edit mode for an existing issue marker and reports the result
 * together with the background texture it started from. FinishInit calls EditIssue3d, which
 * captures the current selection. When the marker has markups over a texture, EditIssue3d requests
 * the snapshot and downloads its image before calling EditIssue3D; otherwise it calls EditIssue3D
 * at once with no texture. EditIssue3D builds the OpenData and enables 3D positioning unless VR is
 * forced. In forced VR with no texture, it opens the editor from a scene screenshot instead. The
 * closed flag and a check on the selected comment keep a late download from opening a stale
 * editor.
 */
using System;
using amazon.lib;
using aux;
using issue;
using markup;
using markup.create;
using UnityEngine;
using vim;


namespace ui.screens {
    using Marker = vim.Marker;

public class ModeEditIssue3D : IMode, input2.IConsumer {
    private readonly EventedProperty<RectOffsetStruct> cameraConnection;
    private bool               closed;
    private readonly Context   context;
    private readonly MarkerComponent issue;

    public          bool          IsVisible => true;
    IGetEventedProperty< RectOffsetStruct > IMode.cameraConnection => cameraConnection;

    private readonly EventedProperty< bool > Allows3dToolbar = new EventedProperty< bool >( false );
    private readonly EventedProperty< bool > Allows3dWalk = new EventedProperty< bool >( false );

    IGetEventedProperty< bool > IMode.Allows3dToolbar => Allows3dToolbar;
    IGetEventedProperty< bool > IMode.Allows3dWalk => Allows3dWalk;
    private static IssueTrackerScreen issueTracker => Singleton< IssueTrackerScreen >.Instance;

    public IClicks3DConnection clicks3DHandler { get; } = null;

    public ModeEditIssue3D( Context context, MarkerComponent issue ) {
        this.context = context;
        this.issue = issue;
        this.cameraConnection = new EventedProperty< RectOffsetStruct >( new RectOffsetStruct( 0, 0, 0, 0 ) );
        Subscribe();
    }

    public void FinishInit() {
        EditIssue3d( issue );
    }

    public void Tick() { }

    public bool IgnoresStateShageTo( application.logic.ScreensEnum to ) {
        return to == application.logic.ScreensEnum.PROGRESS_SCREEN && MarkupEditor.Instance.IgnoresProgressScreenState();
    }

    public event Action OnCancel;
    public event Action< markup.create.ReturnData, TextureInfo? > OnDone;

    public void Close() {
        OnDone = null;
        OnCancel = null;
        Unsubscribe();
        MarkupEditor.Instance.Close();
        closed = true;
    }

    public bool IsAllowsNavigation() {
        return true;
    }

    private void Subscribe() { }
    private void Unsubscribe() { }

    private void EditIssue3d( MarkerComponent issue ) {
        // With a null marker, the mode stays active with no editor opened and no event raised.
        if( issue == null ) {
            return;
        }

        // The selection is copied now because the snapshot request and download finish later. The
        // callback compares the live selection against this copy.
        Marker selectedData = issue.selectedData;
        Marker.Comment selectedComment = issue.selectedComment;
        IssueMarkupPacks selectedMarkups = issue.selectedMarkups;

        Action< TextureInfo? > OpenEditGui = ( originalTexture ) => {
            if( closed ) {
                return;
            }

            // If the user selected another comment while the image was loading, this result
            // belongs to the old comment and is dropped.
            if( selectedComment != issue.selectedComment ) {
                return;
            }

            EditIssue3D( issue, selectedData, selectedMarkups.markupsOverTexture, originalTexture );
        };

        //...get image from server...
        if( MarkersHelper.IsOverTexture( issue ) ) {
            Action< ResultInfo, string, string, int > onReceiveSnapshot = ( result, path, backgroundName, backgroundType ) => {
                // A snapshot with no path still opens the editor, only without a background
                // texture.
                if( string.IsNullOrEmpty( path ) ) {
                    OpenEditGui.Invoke( null );
                } else {
                    Action< UnityEngine.Texture > onDownloadTexture = ( texture ) => {
                        if( texture != null ) {
                            // A texture that is not a Texture2D leaves textureInfo null, so the
                            // editor opens without a background, the same as when the download
                            // fails.
                            UnityEngine.Texture2D texture2d = texture as UnityEngine.Texture2D;

                            TextureInfo? textureInfo = null;
                            if( texture2d != null ) {
                                textureInfo = new TextureInfo( new CacheTexture( texture2d ), MarkersHelper.ConvertToSnapshotBackgroundType( backgroundType ) );
                            }

                            OpenEditGui.Invoke( textureInfo );
                        } else {
                            OpenEditGui.Invoke( null );
                        }
                    };

                    ProjectHelper.RequestToDownloadImage( path, false, FilterMode.Point, onDownloadTexture );
                }
            };

            MarkerSnapshotPreview.RequestSnapshot( issue, selectedComment, false, onReceiveSnapshot );
        } else {
            OpenEditGui.Invoke( null );
        }
    }
    
    
    
    private void EditIssue3D( MarkerComponent issue, Marker selectedData, markup.IMarkupsPack selectedMarkups,
                              TextureInfo? originalTexture = null ) {
        _ = issueTracker.Visible;

        Action< ReturnData > onDone = ( returnData ) => {
            // The texture the editor was opened with goes out with the result, so the subscriber
            // can compare it with the texture in returnData.
            OnDone?.Invoke( returnData, originalTexture );
        };

        Action onCancel = () => { OnCancel?.Invoke(); };

        OpenData data = new OpenData( OpenData.Mode.eEDIT, onDone, onCancel );
        data.issueWrapper = new OpenData.IssueObject( issue, selectedData );
        data.allowTakeSceneScreenshot = true;

        if( !VRManager.VRForced ) {
            data.enabledPositioning = OpenData.PositionMode.Mode3D;
            data.enterSetPositionMode = true;
        }

        // In forced VR there is no 3D positioning; if neither a texture nor the original snapshot
        // is set, a scene screenshot is taken and the editor opens from its callback, so the code
        // below is skipped.
        if( VRManager.VRForced ) {
            if( !data.texture.HasValue && originalTexture == null ) {
                Action< UnityEngine.Texture2D > snapshotCallback = ( texture ) => {
                    // The forced-VR screenshot gets the same treatment as in creation mode: it is
                    // scaled down only if too large and tagged as a scene background without an
                    // issue pin.
                    texture = TextureOperations.Scale2FitIfLargerForIssue( texture );
                    data.SetTexturePart( new TextureInfo( new LocalTexture( texture ), BackgroundType.EVVIREL_SCENE_3D_NO_ISSUE_PIN ), null, null, false );
                    MarkupEditor.Instance.Open( data );
                };

                ScreenBaker.Instance.CreateScreenShot( true, snapshotCallback );

                return;
            }
        }

        // The selected markups are passed only together with the original texture. Without one,
        // the editor opens with no texture part and, outside forced VR, relies on 3D positioning.
        if( originalTexture != null ) {
            data.SetTexturePart( originalTexture.Value, selectedMarkups, null, false );
        }

        MarkupEditor.Instance.Open( data );
    }

    void input2.IConsumer.Consume( input2.IReusableData inputData ) { }

    void input2.IConsumer.Fill( input2.Input2Log log ) { }
}

}
