/*
 * Places room name labels over a map view. Each Repaint takes the rooms whose footprint centre
 * sits at the height of the selected level, or the current level if none is selected. It projects
 * each centre to screen space and keeps those inside the content holder. It then reuses or spawns
 * a label keyed by the room's hash code and sizes its font by camera zoom. Labels not repainted in
 * the current rendered frame are then returned to the pool.
 */
using System.Collections.Generic;

using aux;

using UnityEngine;

public sealed class MapRoomsPresenter : MonoBehaviour
{
    [SerializeField]
    private RectTransform contentHolder;

    [SerializeField]
    private RoomView roomViewPrefab;

    /// <summary>
    /// Ortho sizes: 30 is the closest zoom, where fonts reach maxFontSize; above 80 no labels are
    /// drawn.
    /// </summary>
    private float maxRoomsZoom = 30f; // ortho size
    private float minRoomsZoom = 80f; // ortho size

    private int minFontSize = 8;
    private int maxFontSize = 14;

    private void Start() => roomViewPrefab.CreatePool(10);

    /// <summary>
    /// Live labels keyed by room hash code, so a room keeps the same label across frames.
    /// </summary>
    private readonly Dictionary<int, RoomView> model2viewCache = new Dictionary<int, RoomView>();

    /// <summary>
    /// Scratch list, because the cache cannot be changed while it is being enumerated.
    /// </summary>
    private readonly List<KeyValuePair<int, RoomView>> obsoleteNodes = new List<KeyValuePair<int, RoomView>>();

    public void Repaint(MapModel model, Camera camera)
    {
        if (model == null || camera == null || SceneBuilder.Instance == null)
            return;

        if (model.AreRoomsEnabled.Value)
            RepaintImpl(model, camera);

        // Runs even when rooms are disabled; then nothing was repainted, so every cached label is
        // released.
        ReleaseObsoleteViews();
    }

    private void RepaintImpl(MapModel model, Camera camera)
    {
        IReadOnlyList<SceneBuilder.RoomData> allRooms = SceneBuilder.Instance?.Rooms;

        if (allRooms == null)
            return;

        if (camera.orthographicSize > minRoomsZoom)
            return;

        foreach (SceneBuilder.RoomData room in allRooms)
        {
            SceneBuilder.Instance.Obj_ComputeFootprintPosAndRadius(room.ObjectsLink, out var roomCenter, out _);
            var selectedLevelElevation = (model.SelectedLevel.Value != null) ? model.SelectedLevel.Value.elevation : model.CurrentLevel.elevation;

            if (!SceneHelper.IsObjectMatchHeight(roomCenter.y, selectedLevelElevation))
                continue;

            Vector2 roomPos = camera.WorldToScreenPoint(roomCenter);
            roomPos = roomPos.AdoptCameraToUI();

            bool isVisible = RectTransformUtility.RectangleContainsScreenPoint(contentHolder, roomPos);

            if (!isVisible)
                continue;

            // Example: ortho size 55 gives t = 25 / 50 = 0.5 and font (int)Lerp(14, 8, 0.5) = 11;
            // size 30 or less gives 14.
            var t = Mathf.Clamp01((camera.orthographicSize - maxRoomsZoom) / (minRoomsZoom - maxRoomsZoom));
            var fontSize = (int)Mathf.Lerp(maxFontSize, minFontSize, t);
            var roomName = room.Name;
            // Repaint stamps the frame count that ReleaseObsoleteViews checks.
            Spawn(room.GetHashCode()).Repaint(room.GetHashCode(), roomPos, roomName, fontSize);
        }
    }

    /// <summary>
    /// Releases every label regardless of frame, unlike ReleaseObsoleteViews.
    /// </summary>
    public void ReleaseViews()
    {
        foreach (KeyValuePair<int, RoomView> node in model2viewCache)
        {
            node.Value.Release();
        }

        model2viewCache.Clear();
    }

    private void ReleaseObsoleteViews()
    {
        foreach (KeyValuePair<int, RoomView> node in model2viewCache)
        {
            // A label repainted this frame has a stamp equal to the count, so only skipped ones
            // qualify.
            if (node.Value.WasRenderedInFrame < Time.renderedFrameCount)
                obsoleteNodes.Add(node);
        }

        if (obsoleteNodes.Count <= 0)
            return;

        foreach (KeyValuePair<int, RoomView> node in obsoleteNodes)
        {
            node.Value.Release();
            model2viewCache.Remove(node.Key);
        }

        obsoleteNodes.Clear();
    }

    private RoomView GetView(int id)
    {
        return model2viewCache.TryGetValue(id, out RoomView child) ? child : null;
    }

    private RoomView Spawn(int id)
    {
        RoomView node = GetView(id);

        if (node != null)
            return node;

        node = Build();

        if (node == null)
            return null;

        // Passing false keeps local layout, so anchoredPosition is read in the holder's space.
        node.transform.SetParent(contentHolder, false);

        model2viewCache.Add(id, node);

        return node;
    }

    private RoomView Build()
    {
        return roomViewPrefab.Spawn();
    }
}
