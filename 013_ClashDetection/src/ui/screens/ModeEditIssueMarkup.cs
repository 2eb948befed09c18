/*
 * Edits the markups of an existing issue over its stored snapshot and saves the changes.
 * FinishInit calls TryOpen, which raises OnCancel at once when the marker has no markups over a
 * texture. Otherwise TryOpen requests the snapshot, downloads its image and opens the editor in
 * edit mode using the markups, screenshot properties and position options from Input. When the
 * editor finishes, the done handler updates the issue position, decides whether the background
 * texture must be sent again, sends the markups with a new screenshot and raises OnDone. Close
 * clears the events, closes the editor and sets closed so a late download does not reopen it.
 */
using System;
using amazon.lib;
using aux;
using issue;
using markup;
using markup.create;
using UnityEngine;
using vim;
using Vector3 = UnityEngine.Vector3;

namespace ui.screens {
    using Marker = vim.Marker;

public class ModeEditIssueMarkup : IMode, input2.IConsumer {
    private readonly EventedProperty< RectOffsetStruct > cameraConnection;
    private bool                   closed;
    private readonly Context       context;
    private readonly MarkerComponent issue;
    private readonly Input    input;

    public          bool        IsVisible => true;
    IGetEventedProperty< RectOffsetStruct > IMode.cameraConnection => cameraConnection;

    private readonly EventedProperty< bool > Allows3dToolbar = new EventedProperty< bool >( false );
    private readonly EventedProperty< bool > Allows3dWalk = new EventedProperty< bool >( false );

    IGetEventedProperty< bool > IMode.Allows3dToolbar => Allows3dToolbar;
    IGetEventedProperty< bool > IMode.Allows3dWalk => Allows3dWalk;
    private static IssueTrackerScreen issueTracker => Singleton< IssueTrackerScreen >.Instance;
    private static Markers2 markers2 => Singleton< Markers2 >.Instance;

    public IClicks3DConnection clicks3DHandler { get; } = null;

    public bool IsAllowsNavigation() {
        return true;
    }

    public ModeEditIssueMarkup( Context context, MarkerComponent issue, Input input ) {
        this.context = context;
        this.issue = issue;
        this.input = input;
        this.cameraConnection = new EventedProperty< RectOffsetStruct >( new RectOffsetStruct( 0, 0, 48, 0 ) );
        Subscribe();
    }

    public void FinishInit() {
        // False means nothing was requested, so the mode cancels at once. True only means the
        // snapshot request started: a failed snapshot or download later opens nothing and raises
        // neither event.
        if( !TryOpen() ) {
            OnCancel?.Invoke();
        }
    }

    public void Tick() { }

    public bool IgnoresStateShageTo( application.logic.ScreensEnum to ) {
        return to == application.logic.ScreensEnum.PROGRESS_SCREEN && MarkupEditor.Instance.IgnoresProgressScreenState();
    }

    public event Action OnCancel;
    public event Action OnDone;

    public void Close() {
        OnDone = null;
        OnCancel = null;
        Unsubscribe();
        MarkupEditor.Instance.Close();
        closed = true;
    }

    private void Subscribe() { }
    private void Unsubscribe() { }

    private bool TryOpen() {
        Action< TextureInfo, string > OpenEditGui = ( tex, backgroundName ) => {
            if( closed ) {
                return;
            }

            // If the editor is already open, a second download result does not open it again over
            // the current session.
            if( MarkupEditor.Instance.Visible ) {
                return;
            }

            void OnDoneCreateIssue( markup.create.ReturnData returnData ) {
                // The issue history is prepared before the position is changed and the markup is
                // sent below.
                IssueInHistory.Instance.PrepareForNewMarkup( this.issue );

                Marker marker = input.marker;

                Vector3? newPos = null;
                
                // The new position is chosen in this order. A position the editor reports as
                // changed comes first. Otherwise, in history mode, input.issuePos is used.
                // Otherwise the position is not updated. For example, an unchanged editor position
                // outside history mode sends no position change.
                markup.create.DataWithChange< Vector3 >? newIssuePosition = returnData.issuePosition3D;
                if( newIssuePosition.HasValue && newIssuePosition.Value.changed ) {
                    newPos = newIssuePosition.Value.data;
                }

                if( newPos == null && input.isHistoryMode ) {
                    newPos = input.issuePos;
                }

                if( newPos != null ) {
                    markers2.UserChangedIssuePosition( this.issue, newPos.Value );
                }
                
                TextureInfo? markupTexture = null;

                //if texture was modified, then everything needs to be updated
                if( !TextureInfo.IsTexturesEqual( tex, returnData.texture ) ) {
                    markupTexture = returnData.texture;
                }
                else if( string.IsNullOrEmpty( backgroundName ) ||
                         !MarkersHelper.IsLastMarkupBackground( marker, backgroundName ) ) {
                    bool workedRemoveMarkupsOverTexture = Marker.api.ChangeToPrevSnapshot( marker, backgroundName );
                    if( !workedRemoveMarkupsOverTexture ) {
                        markupTexture = tex;
                    }
                }

                // The editor's scene screenshot is stored as a JPG snapshot with a preview and
                // sent together with the converted markups.
                SnapshotAndPreview stapshotAndPreview = new SnapshotAndPreview( returnData.screenShotTexture, toJpg: true );
                var markupsList = MarkupHelper.ConvertMarkupsForIssueSave( returnData.markupsOverImage );
                
                Markers2.SendMarkup( marker, markupsList, markupTexture, stapshotAndPreview );

                OnDone?.Invoke();
            }

            Action onCancelMarkupEditor = () => {
                OnCancel?.Invoke();
            };
								
            OpenData data = new OpenData( OpenData.Mode.eEDIT,
                OnDoneCreateIssue,
                onCancelMarkupEditor );

            // The markups shown come from the caller's Input, not from the downloaded snapshot.
            // Only the background image is fetched here.
            data.SetTexturePart( tex, input.selectedMarkups.markupsOverTexture, input.screenshotProps, false );
            
            data.issueWrapper = new OpenData.IssueObject( this.issue, input.selectedIssueData );
            data.setIssueViewOnOpenScene = true;
            data.allowTakeSceneScreenshot = true;
            data.enterSetPositionMode = input.openEditPosition;
            data.enabledPositioning = OpenData.PositionMode.Mode3D;

            MarkupEditor.Instance.Open( data );
        };

        //...get image from server...
        if( MarkersHelper.IsOverTexture( input.marker ) ) {
            Action< ResultInfo, string, string, int > onReceiveSnapshot = ( result, path, backgroundName, backgroundType ) => {
                // An empty path opens nothing and raises no event, so the mode stays open without
                // an editor.
                if( string.IsNullOrEmpty( path ) == false ) {
                    Action< UnityEngine.Texture > onDownloadTexture = ( texture ) => {
                        if( texture != null ) {
                            UnityEngine.Texture2D texture2d = texture as UnityEngine.Texture2D;
                            // A downloaded texture that is not a Texture2D is likewise ignored,
                            // and the editor never opens.
                            if( texture2d != null ) {
                                TextureInfo tex = new TextureInfo( new CacheTexture( texture2d ), MarkersHelper.ConvertToSnapshotBackgroundType( backgroundType ) );
                                OpenEditGui( tex, backgroundName );
                            }
                        }
                    };

                    ProjectHelper.RequestToDownloadImage( path, false, FilterMode.Point, onDownloadTexture );
                }
            };

            // The method returns true once the request is made, before the snapshot arrives.
            MarkerSnapshotPreview.RequestSnapshot( this.issue, input.lastSelectedComment, false, onReceiveSnapshot );
            return true;
        } else {
            Debug.LogError( "issue does not have a screenshot to show markups on" );
            return false;
        }
    }

    void input2.IConsumer.Consume( input2.IReusableData inputData ) { }

    void input2.IConsumer.Fill( input2.Input2Log log ) { }

    /// <summary>
    /// Values supplied by the caller when the mode is created. issuePos is used only in history
    /// mode when the editor reports no position change. openEditPosition decides whether the editor
    /// starts in set-position mode. selectedMarkups and screenshotProps seed the editor's texture
    /// part.
    /// </summary>
    public struct Input
    {
        public  bool                         isHistoryMode;
        public  Vector3?                 issuePos;
        public  bool                         issueTrackerWasOpen;
        public  Marker                   marker;
        public  Marker                   selectedIssueData;
        public  Marker.Comment           lastSelectedComment;
        public  IssueMarkupPacks selectedMarkups;
        public  ImageGestureHandler.ImgProps screenshotProps;
        public  bool                         openEditPosition;
    }
}

}
