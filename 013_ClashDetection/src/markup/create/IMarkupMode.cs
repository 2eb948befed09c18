/*
 * Declares a top-level markup mode that handles gestures. It has Activate, Tick and Close, one
 * Override hook per toolbar action, and capability flags. It also has hooks for history deletions,
 * issue position changes, paste and photo mode.
 */
using UnityEngine;
using messagesqueue;
using issue;

namespace markup.create
{
  public interface IMarkupMode : IGestureHandler
  {
    void Activate();
    void Close();
    /// <summary>
    /// Each Override hook returns a bool for its matching toolbar action, and the same pattern runs
    /// from the default mode through cancel-all.
    /// </summary>
    bool OverrideDeafultModeClicked();
    bool OverrideArrowModeClicked();
    bool OverrideLineModeClicked();
    bool OverrideCalloutModeClicked();
    bool OverrideRectModeClicked();
    bool OverrideEllipseModeClicked();
    bool OverrideTextModeClicked();
    bool OverridePenModeClicked();
    bool OverridePolygonModeClicked();
    bool OverridePolylineModeClicked();
    bool OverridePinModeClicked();
    bool OverrideCropModeClicked();
    /// <summary>
    /// The image-change hook takes a TextureInfo, unlike the other Override hooks, which take no
    /// arguments.
    /// </summary>
    bool OverrideChangingImageByPhotoOrAttach( TextureInfo info );
    bool OverrideTakeSceneScreenshotClicked();
    bool OverrideFinishAllClicked();
    bool OverrideCancelAllClicked();
    /// <summary>
    /// Undo/redo availability is an evented property, so listeners can follow its changes. The
    /// flags below are plain getters that are read on demand.
    /// </summary>
    IGetEventedProperty<bool> IsUndoRedoAvaliable { get; }
    bool IsAttachmentOrPhotoTakeAvaliable { get; }
    bool IsPosition3DIssueMode { get; }
    bool IsPin2DMode { get; }
    bool IsAllowsOtherSheetMarkups { get; }
    bool IsAllowsPinChange { get; }
    bool IsAllowsHalftone { get; }

    void HandleDeletingMarkupViaHistory( IEditableMarkup shape );
    /// <summary>
    /// The parameter is a nullable DataWithChange&lt;Vector3&gt;. A null argument is therefore
    /// distinct from a value whose changed flag is false.
    /// </summary>
    void HandleIssuePositionChangedViaHistory( DataWithChange<Vector3>? issuePosition3D );
    void Tick();
    IEditableMarkup GetSelectedMarkup();
    IEditableMarkup PasteMarkup( IRawData clipboardMarkup );
    void HandlePhotoMode( bool v );
    bool IgnoresProgressScreenStateChange();
  }
}
