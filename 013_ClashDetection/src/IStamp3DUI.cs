/// <summary>
/// Contracts for the 3D stamp screens. The selection UI exposes its right panel and buttons, and
/// the creation UI exposes a stamp prefab, a cancel button and an Update event.
/// </summary>
public interface IStamp3DSelectUI
{
    void ToggleVisible(bool visible);
    StampModeRightPanel rightPanel { get; }

    UnityEngine.UI.Button manageStamps { get; }
    UnityEngine.UI.Button createStamp { get; }
    UnityEngine.UI.Button createMultipleStamps { get; }
    UnityEngine.UI.Button close { get; } 
}
public interface IStamp3DCreateUI
{
    SceneStampPositionningGO stampPrefab { get; }
    void ToggleVisible(bool visible);

    UnityEngine.UI.Button cancel { get; }
    event System.Action Update;
}
