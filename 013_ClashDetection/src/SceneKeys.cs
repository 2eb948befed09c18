using MasterPropertyId = Notifier.protocol.MasterPropertyId;

/// <summary>
/// The master actor's properties that the viewer shares in a collaboration session, under the
/// names NetworkClient uses; the values are the protocol's (MasterPropertyId).
/// </summary>
public enum SceneKeys
{
    ShareFolder = MasterPropertyId.ShareFolder,
    LinkPreset = MasterPropertyId.HeadsLoaded,
    FOV = MasterPropertyId.FOV,
    VisibilityDistance = MasterPropertyId.VisibilityDistance,
    CameraHeight = MasterPropertyId.CameraHeight,
    Clipping = MasterPropertyId.ClippingPlane,
    SheetPort = MasterPropertyId.SheetPort,
    SheetPortPosition = MasterPropertyId.SheetPortPosition,
    ShowObjectInfo = MasterPropertyId.ShowObjectInfo,
    VisualOperations = MasterPropertyId.VisualOps,
    Selection = MasterPropertyId.Selection,
    ClashesShare = MasterPropertyId.Clashes,
}
