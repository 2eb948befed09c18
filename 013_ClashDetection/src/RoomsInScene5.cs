/*
 * Shows a name label for each room from DBScenesManager over the 3D view and, outside VR, turns
 * clicks on those labels into calls on a connected IConnection. When a scene loads, the component
 * subscribes to OnWasChanged. UpdateData then resets one label slot per room, and roomsLabels
 * stays index-aligned with rooms. While labels are enabled, LateUpdate spawns, positions, sizes
 * and orders pooled labels for rooms near the camera and recycles the rest. Update advances the
 * click iterator by hand. In VR the labels are placed in world space instead, and no click
 * handling runs.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project.Props5;
using aux;
using static SceneBuilder;
using static aux.UnityHelpers;
using System;


public sealed class RoomsInScene5 : MonoBehaviour {
    const float DetectionDistRegular = 28f;
    const float DetectionDistVR = 34f;
    float detectionDist;
    float detectionDistSqr;

    /// <summary>
    /// Same index as rooms; a null slot means that room currently has no label.
    /// </summary>
    readonly IList<SceneRoom5> roomsLabels = new List<SceneRoom5>();
    [SerializeField] Canvas canvas;
    [SerializeField] RectTransform roomsContainer;
    [SerializeField] SceneRoom5 roomLabelPrefab;
    IReadOnlyList<SceneBuilder.RoomData> rooms;
    /// <summary>
    /// Advanced manually in Update rather than with StartCoroutine, so it runs only while labels
    /// are enabled; it stays null in VR, which disables clicks.
    /// </summary>
    IEnumerator clicksHandler;
    bool labelsEnabled;
    IConnection currentConnection;

    public static RoomsInScene5 Instance { get { return aux.Singleton<RoomsInScene5>.Instance; } }

    void Start() {

        detectionDist = VRManager.VRForced ? DetectionDistVR : DetectionDistRegular;
        detectionDistSqr = detectionDist * detectionDist;

        roomLabelPrefab.CreatePool(10);
        SceneLoader.Instance.SceneLoaded += SceneWasLoadedHandler;

        if (VRManager.VRForced) {
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.worldCamera = Singleton<VRManager>.Instance.GetUI5Camera();
        } else {
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.pixelPerfect = true;
            clicksHandler = ClicksHandler(FirstClickAction, SecondClickAction);
        }
    }

    public bool IsVisible {
        get {
            return labelsEnabled;
        }
        set {
            if(labelsEnabled == value) {
                return;
            }

            labelsEnabled = value;

            // Hiding recycles the labels but keeps the slots, so LateUpdate respawns them once
            // IsVisible is true again.
            if(!labelsEnabled) {
                HideAllLabels();
            }
        }
    }

    public void Connect(IConnection connection) {
        if(connection == null) {
            Debug.LogError("can't connect null, disconnect previour handler if you want events to not be handled");
            return;
        }

        SetConnection(connection);
    }

    /// <summary>
    /// Only the current connection can clear itself, so a late Disconnect from a replaced handler
    /// leaves the newer one in place.
    /// </summary>
    public void Disconnect(IConnection connection) {
        if(currentConnection == connection) {
            SetConnection(null);
        }
    }

    void SetConnection(IConnection connection) {
        currentConnection = connection;
    }

    void HideAllLabels() {
        for(int i = 0; i < roomsLabels.Count; ++i) {
            RecycleLabel(i);
        }
    }

    void SceneWasLoadedHandler() {
        Scene.vimRoot.DBScenesManager.OnWasChanged += UpdateData;
        UpdateData();
    }

    void UpdateData() {
        // All pooled labels are recycled before the slots are cleared, so no spawned label is left
        // without a slot.
        roomLabelPrefab.RecycleAll(true);
        roomsLabels.Clear();
        rooms = Scene.vimRoot?.DBScenesManager.Rooms;
        if(rooms == null) {
            return;
        }
        foreach(var _ in rooms) {
            roomsLabels.Add(null);
        }
    }

    void Update() {
        if(labelsEnabled && clicksHandler != null) {
            clicksHandler.MoveNext();
        }
    }

    void LateUpdate() {
        if(labelsEnabled) {
            PositionRoomsLabels();
        }
    }

    bool RecycleLabel(int i) {
        if(roomsLabels[i] != null) {
            roomsLabels[i].Recycle(true);
            roomsLabels[i] = null;
            return true;
        }
        return false;
    }

    void SpawnLabelIfNull(int i) {
        if(roomsLabels[i] == null) {
            var labelOtherAddr = roomLabelPrefab.Spawn(roomsContainer.transform);
            string roomName = rooms[i].Name;
            labelOtherAddr.label.text = roomName;
            labelOtherAddr.name = roomName;
            roomsLabels[i] = labelOtherAddr;
        }
    }

    IEnumerator ClicksHandler(Action<Vector2> onSingleClick, Action<Vector2> onSecondClick) {
        const float doubleClickThresholdDistanceSqr = 40f * 40f;
        const float doubleClickInterval = 0.35f;
        var doubleClickOrigin = Vector3.zero;
        float firstClickTime = 0;
        while(true) {
            if(Input.GetMouseButtonDown(0)) {
                // A click more than 0.35 s after the last first click counts as a first click. A
                // quicker one resets the timer and fires the double-click only within 40 px.
                // Example: clicks at 1.00 s and 1.20 s close together make a double-click, and a
                // third click at 1.30 s counts as a first click again.
                if(Time.time - firstClickTime > doubleClickInterval) {
                    doubleClickOrigin = UnityHelpers.screenMousePosition;
                    onSingleClick?.Invoke(doubleClickOrigin);
                    firstClickTime = Time.time;
                } else {
                    firstClickTime = 0;
                    if((UnityHelpers.screenMousePosition - doubleClickOrigin).sqrMagnitude < doubleClickThresholdDistanceSqr) {
                        onSecondClick?.Invoke(doubleClickOrigin);
                    }
                }
            }
            yield return null;
        }
    }

    void FirstClickAction(Vector2 mousepos) {
        var room = GetRoomUnderMouse(mousepos);
        if(room != null) {
            currentConnection?.HandleClick(room.EntityId);
        }
    }

    void SecondClickAction(Vector2 mousepos) {
        var room = GetRoomUnderMouse(mousepos);
        if(room != null) {
            currentConnection?.HandleSecondClick(room.EntityId);
        }
    }

    /// <summary>
    /// Collects every label whose icon or text contains the point; when several overlap, the
    /// largest LastIconSize wins, which is the nearest room, and its index maps back into rooms.
    /// </summary>
    RoomData GetRoomUnderMouse(Vector2 mousepos) {
        var pointedRooms = new List<SceneRoomWrapper>();
        for(int i = 0; i < roomsLabels.Count; i++) {
            var currentRoom = roomsLabels[i];
            if(currentRoom != null) {
                var iconRecTransform = currentRoom.icon.transform as RectTransform;
                var labelRecTransform = currentRoom.label.transform as RectTransform;
                if(RectTransformUtility.RectangleContainsScreenPoint(iconRecTransform, mousepos) || RectTransformUtility.RectangleContainsScreenPoint(labelRecTransform, mousepos)) {
                    pointedRooms.Add(new SceneRoomWrapper() { room = currentRoom, index = i });
                }
            }
        }

        if(pointedRooms.Count > 0) {
            pointedRooms.Sort((SceneRoomWrapper a, SceneRoomWrapper b) => {
                return b.room.LastIconSize.CompareTo(a.room.LastIconSize);
            });
            return rooms[pointedRooms[0].index];
        }
        return null;
    }

    void PositionRoomsLabels() {
        if(UnityHelpers.Camera3d == null || rooms == null) {
            return;
        }

        Camera cam = UnityHelpers.Camera3d;

        Transform camTransform = cam.transform;

        Vector3 camPos = camTransform.position;

        // Labels float at the configured camera height minus 0.5 above each room's footprint
        // position.
        float heightOffset = Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight - 0.5f;

        for (int i = 0; i < rooms.Count; i++) {
            SceneBuilder.RoomData room = rooms[i];
            Vector3 roomPos;
            float roomRadius;
            SceneBuilder.Instance.Obj_ComputeFootprintPosAndRadius(room.ObjectsLink, out roomPos, out roomRadius);

            bool roomMatchHeight = SceneHelper.IsObjectMatchHeight(roomPos.y, camPos.y);

            Vector3 roomPosMovedUp = roomPos + new Vector3(0, heightOffset, 0);
            var dist2room = roomPosMovedUp - camPos;
            // This tests whether the squared distance is below (radius + detectionDist)². Example:
            // radius 5 with the regular 28 gives 25 + 280 + 784 = 1089, so rooms within 33 units
            // pass.
            roomMatchHeight &= dist2room.sqrMagnitude < roomRadius * roomRadius + 2.0f * roomRadius * detectionDist + detectionDistSqr;

            if(roomMatchHeight) {
                if(VRManager.VRForced) {
                    Repaint(i, roomPosMovedUp, camTransform);
                } else {
                    Vector3 roomCameraScreenPos = cam.WorldToScreenPoint(roomPosMovedUp);

                    // A non-positive z means the point is behind the camera, so the label is
                    // recycled.
                    if (roomCameraScreenPos.z > 0) {
                        roomCameraScreenPos = UnityHelpers.AdoptCameraToUI(roomCameraScreenPos);
                        Repaint(i, roomCameraScreenPos, dist2room, roomRadius);
                    } else {
                        roomMatchHeight = false;
                    }
                }
            }

            if(!roomMatchHeight) {
                RecycleLabel(i);
            }
        }

        // Bigger icons get higher sibling indices and draw on top. Example: 8 children with an
        // icon of 30 gives index 8, and an icon of 10 gives index 0.
        int roomsCount = roomsContainer.transform.childCount;
        for(int i = 0; i < rooms.Count; i++) {
            var label = roomsLabels[i];
            if(label == null) {
                continue;
            }
            float t = (label.LastIconSize - IconSizeMin) / (IconSizeMax - IconSizeMin);
            label.container.SetSiblingIndex(Mathf.RoundToInt(roomsCount * t));
        }
    }

    /// <summary>
    /// VR variant: the label sits at the world position and its forward axis is set to the
    /// horizontal direction from camera to label. This is skipped when the camera is straight
    /// above, because the direction would be the zero vector.
    /// </summary>
    void Repaint(int i, Vector3 roomPosMovedUp, Transform camTransform) {
        SpawnLabelIfNull(i);

        SceneRoom5 ro = roomsLabels[i];
        ro.transform.position = roomPosMovedUp;

        Vector3 l_rot = camTransform.position - ro.transform.position;
        l_rot.y = 0;
        if(l_rot != Vector3.zero) {
            ro.transform.forward = -l_rot;
        }
    }

    const float IconSizeMin = 10f;
    const float IconSizeMax = 30f;
    void Repaint(int i, Vector3 roomCameraScreenPos, Vector3 dist2roomCenter, float roomRadius) {
        SpawnLabelIfNull(i);

        // t runs from 0 near the room edge to 1 at detection range. Example: distance 20, radius 5
        // and range 28 give t 0.48, font 16, icon 20 and container 56.
        float t = Mathf.Clamp01((dist2roomCenter.magnitude - roomRadius - 3f) / (detectionDist - 3f));

        int roomFontSize = (int)Mathf.Lerp(24, 8, t);

        SceneRoom5 ro = roomsLabels[i];
        ro.label.fontSize = roomFontSize;

        int iconSize = (int)Mathf.Lerp(IconSizeMax, IconSizeMin, t);

        ro.icon.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, iconSize);
        ro.icon.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, iconSize);

        int roomLabelSize = (int)Mathf.Lerp(80, IconSizeMax, t);

        RectTransform roomLabelRecTransform = ro.container.transform as RectTransform;

        roomLabelRecTransform.anchoredPosition = roomCameraScreenPos;
        roomLabelRecTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, roomLabelSize);
        roomLabelRecTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, roomLabelSize);

        // Read back by GetRoomUnderMouse and the sibling ordering in PositionRoomsLabels.
        ro.LastIconSize = iconSize;
    }

    /// <summary>
    /// Pairs a hit label with its slot index so sorting keeps the link to rooms.
    /// </summary>
    class SceneRoomWrapper {
        public SceneRoom5 room;
        public int index;
    }

    /// <summary>
    /// Receives the clicked room's entity id: HandleClick for a first click and HandleSecondClick
    /// for a double-click.
    /// </summary>
    public interface IConnection {
        void HandleClick(EntityID entityId);
        void HandleSecondClick(EntityID entityId);
    }
}
