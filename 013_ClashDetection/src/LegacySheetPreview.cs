/*
 * Shows a large tiled, mip-mapped sheet image inside a UI RectTransform and lets the user pan and
 * zoom it. Refresh opens the TiledImage. PositionSheet then picks a mip level for the requested
 * zoom and builds one LegacySheetTile5 for every tile of that level. Each change of position,
 * scale, level or halftone sets updateTiles, so the next Update shows the tiles that overlap
 * sheetArea and releases the rest. Zoom is measured against the smallest mip level, and gestures
 * rescale the holder first and switch levels afterwards. Tiles take pooled Image views and fetch
 * textures asynchronously from TilesTextureCache, which ClearTiles unloads again under the sheet
 * guid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using aux;
using UnityEngine;
using UnityEngine.UI;
using ralveto;
using vim;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

public class LegacySheetPreview5 : MonoBehaviour, IBasicSheetView, IGestureHandler, IZoomButtonsHandler
{
    public bool IsPDVF()
    {
        return false;
    }

    /// <summary>
    /// Cleared by ToggleGestures, which the Visible setter also calls; while false, zoom, wheel,
    /// button-zoom and drag-start input is refused.
    /// </summary>
    bool gesturesEnabled = true;
    
    /// <summary>
    /// Hiding or showing the container also turns gestures off or on, so a hidden sheet ignores
    /// input; Update also skips all tile work while this is false.
    /// </summary>
    public bool Visible
    { 
        get
        { 
            return container.activeSelf;
        }
        set
        {
            container.SetActive(value);
            ToggleGestures(value);
        }
    }

    /// <summary>
    /// Root canvas transform, cached by Init; every anchor-bounds query that turns screen positions
    /// into sheet offsets is measured against it, so Init must run first.
    /// </summary>
    RectTransform canvas;

    [SerializeField] GameObject container;

    [SerializeField] RectTransform sheetArea; 
    [SerializeField] RectTransform tilesRect;
    [SerializeField] RectTransform tilesContainer;
    [SerializeField] Transform tilesHolderAnchor;
    [SerializeField] Transform sheetAreaCenterAnchor;

    [SerializeField] Image tilePrefab;

    [SerializeField] RectTransform topOverlay;
    [SerializeField] RectTransform rightOverlay;

    /// <summary>
    /// Every tile of the current mip level, visible or not; a tile holds a pooled view only between
    /// Show and Release.
    /// </summary>
    List<LegacySheetTile5> tiles = new List<LegacySheetTile5>();

    /// <summary>
    /// Limits on the zoom value returned by GetZoom; RawZoomInSheet refuses steps beyond them, and
    /// GetBestMip clamps its scale into this range.
    /// </summary>
    float maxZoomOut = 0.3f;
    float maxZoomIn = 16f;

    /// <summary>
    /// Passed to SheetsHelper.WheelStrategy to choose how wheel input is handled.
    /// </summary>
    bool wheelIsZoom = true;
    public void SetWheelIsZoom(bool wheelIsZoom)
    {
        this.wheelIsZoom = wheelIsZoom;
    }

    /// <summary>
    /// Makes the old-format warning appear at most once per loaded project; the handler added in
    /// Init resets it on every project change.
    /// </summary>
    bool userSeenWarningOfOldSheetFormat;
    /// <summary>
    /// The halftone material is copied from the prefab only when halftone is allowed; otherwise
    /// halftoneMaterial stays null.
    /// </summary>
    public virtual void Init(bool canUseHalftone)
    {
        canvas = GetComponentInParent<Canvas>().transform as RectTransform;
        LoadedProject.OnProjectWasChanged += (ralveto.Project from, ralveto.Project to)=>{
            userSeenWarningOfOldSheetFormat = false;
        };

        if (topOverlay == null || rightOverlay == null)
        {
            Debug.LogError("overlay's null");
        }
        if (canUseHalftone)
        {
            halftoneMaterial = new Material(halftoneMaterialPrefab);
        }
    }
    
    public string SheetPath
    {
        get { return desc != null ? desc.Name : null; }
    }

    /// <summary>
    /// Keys the tile textures in TilesTextureCache for both loading and unloading.
    /// </summary>
    string sheetGuid;

    TiledImage desc;

    /// <summary>
    /// Dirty flag set after any change of position, scale, level or halftone, and consumed by the
    /// next Update.
    /// </summary>
    bool updateTiles = false;

    /// <summary>
    /// The tile image pool is created once, on the first CreateVirtualTiles.
    /// </summary>
    bool poolCreated = false;

    /// <summary>
    /// Culls tiles once per dirty frame; the flag is cleared before the loop, so only changes made
    /// after this point trigger another pass.
    /// </summary>
    void Update()
    {
        if (Visible == false) return;
        if (desc == null) return;

        if (updateTiles == true)
        {
            updateTiles = false;

            var f = tilesRect.anchoredPosition;
            for (int i = 0;i < tiles.Count; ++i)
            {
                var tile = tiles[i];
                var r = tile.rect;
                // The tile's unscaled holder rect is scaled and moved into sheetArea space: at
                // scale 0.5 and offset (-600,-200), a tile at (512,0,256,256) becomes
                // (-344,-200,128,128).
                r.position *= tilesRect.localScale.x;
                r.size *= tilesRect.localScale.x;
                r.position += f;

                var intersect = SceneSheet.Intersect(sheetArea.rect, r);
                if (intersect.width > 0 && intersect.height > 0)
                {
                    tile.Show(isUsingHalftone ? halftoneMaterial : null);
                }
                else
                {
                    tile.Release();
                }
            }
        }        
    }

    Bounds GetRelavite2CanvasBounds(Transform tra)
    {
        return UIHelper.GetRelaviteBounds(canvas, tra);
    }

    /// <summary>
    /// Tiles are cleared while sheetGuid still names the previous sheet, so their textures are
    /// unloaded under the right guid. The new guid is stored only when the image opened, and a null
    /// result from TiledImage.Open leaves the view empty. A new sheet starts at zoom 1 with UV
    /// (0,0), shifted by the margins, at the middle of sheetArea.
    /// </summary>
    public void Refresh(string sheetPath, MySheetTiles sheetDoc)
    {
        if (sheetDoc == null || sheetDoc.sheet == null)
        {
            Debug.LogError("sheet is wrong");
            return;
        }

        ClearTiles();
        if (desc != null)
        {
            desc.Close(false);
            desc = null;
        }

        desc = TiledImage.Open(sheetPath);

        SSheet ms = sheetDoc.sheet;

        if (desc != null && ms != null)
        {
            sheetGuid = ms.guid;
            PositionSheet(Vector2.zero, 1, true, true);
        }
    }

    /// <summary>
    /// Puts the holder origin half the scaled sheet size before the point, so the sheet's middle
    /// lands on it; the scale must already be set, because CurrentSheetPixelSize reads it.
    /// </summary>
    void CenterSheetOnPoint(Vector2 center, bool callPosChange)
    {
        if (desc != null)
        {
            var halfSize = CurrentSheetPixelSize * 0.5f;
            
            tilesRect.anchoredPosition = center - halfSize;

            if (callPosChange)
                HandlePositionChanged();

            updateTiles = true;
        }
    }

    /// <summary>
    /// Stops the animation before closing the image, because the coroutine would otherwise keep
    /// calling PositionTiles.
    /// </summary>
    public void Clear()
    {
        StopMovingAnimation();

        if (desc != null)
        {
            desc.Close(false);
            desc = null;
        }

        ClearTiles();
    }

    /// <summary>
    /// Full-resolution size, or (1,1) when no sheet is open.
    /// </summary>
    public Vector2 GetPixelSize()
    {
        return desc != null ? new Vector2(desc.width, desc.height) : Vector2.one;
    }

    int currentMip = 0;
    /// <summary>
    /// Canvas-space size of the whole sheet: the current level's pixel size times the holder scale.
    /// The level size is the full size shifted right by the level, so a width of 4000 at level 2
    /// gives 1000.
    /// </summary>
    Vector2 CurrentSheetPixelSize
    {
        get
        {
            return new Vector2(desc.width >> currentMip, desc.height >> currentMip) * tilesRect.localScale.x;
        }
    }
    /// <summary>
    /// Lower-left corner of the holder anchor relative to the canvas; it is subtracted from screen
    /// points to get offsets inside the sheet.
    /// </summary>
    Vector2 TilesScreenOffset
    {
        get
        {
            return GetRelavite2CanvasBounds(tilesHolderAnchor).min;
        }
    }
    /// <summary>
    /// Centre of the sheet-area anchor relative to the canvas; button zoom pivots on it, and
    /// GetSheetParams reports the sheet point under it.
    /// </summary>
    Vector2 SheetAreaCenterScreenPos
    {
        get
        {
            return GetRelavite2CanvasBounds(sheetAreaCenterAnchor).center;
        }
    }

    /// <summary>
    /// Screen rect of the sheet inside its border, with y flipped to top-down: screen height 1080,
    /// bottom 100 and scaled height 500 give y = 1080 - 100 - 500 = 480. With no sheet open, the
    /// whole screen is returned.
    /// </summary>
    public Rect GetDocumentRect()
    {
        if (desc == null)
            return new Rect(Vector2.zero, new Vector2(UnityHelpers.ui3ScreenWidth, UnityHelpers.ui3ScreenHeight));

        Vector2 sheetSize = CurrentSheetPixelSize;

        var pos = TilesScreenOffset + new Vector2(desc.borderSize, desc.borderSize) * tilesRect.localScale.x;
        pos.y = UnityHelpers.ui3ScreenHeight - pos.y - sheetSize.y;
        return new Rect(pos, CurrentSheetPixelSize);
    }

    /// <summary>
    /// Called after the sheet moves, either when callers pass callPosChange or directly after
    /// gestures; it is empty here and overridden in LegacySheetView5.
    /// </summary>
    protected virtual void HandlePositionChanged()
    {
        
    }

    /// <summary>
    /// Turns a zoom into a level and a holder scale, rebuilds the tiles for that level, then
    /// centres the UV point. With margins, the UV shifts by half the difference between opposite
    /// margins as a fraction of the sheet: right 200, left 0 and scaled width 1000 give +0.1 in u.
    /// The shift reads the new scale, so localScale must be set before it.
    /// </summary>
    void PositionSheet(Vector2 centerOnUV, float zoom, bool callPosChange, bool useMargin)
    {
        if (desc != null)
        {
            int zoomIndex; float scale;
            GetBestMip(desc, zoom, out zoomIndex, out scale);

            CreateVirtualTiles(zoomIndex);

            tilesRect.localScale = new Vector3(scale, scale, 1);

            if (useMargin)
            {
                Vector2 sheetPixelSize = CurrentSheetPixelSize;
                if (lastMargins != null)
                {
                    centerOnUV.x += 0.5f * ((lastMargins.right - lastMargins.left) / sheetPixelSize.x);
                    centerOnUV.y -= 0.5f * ((lastMargins.bottom - lastMargins.top) / sheetPixelSize.y);
                }
            }

            PositionTiles(centerOnUV, callPosChange);
        }
    }

    /// <summary>
    /// Places the holder so that the UV point falls at the middle of sheetArea: area 800x600,
    /// scaled sheet 2000x1000 and UV (0.5,0.5) give (400,300) - (1000,500) = (-600,-200).
    /// </summary>
    void PositionTiles(Vector2 centerOnUV, bool callPosChange)
    {
        if (desc != null)
        {
            Vector2 sheetAreaPixelSize = sheetArea.rect.size;
            Vector2 sheetPixelSize = CurrentSheetPixelSize;
            Vector2 sheetCenterOnPixels = new Vector2(sheetPixelSize.x * centerOnUV.x, sheetPixelSize.y * centerOnUV.y);
            Vector2 centerOffset = sheetAreaPixelSize * 0.5f - sheetCenterOnPixels;

            tilesRect.anchoredPosition = centerOffset;

            if (callPosChange)
                HandlePositionChanged();

            updateTiles = true;
        }
    }

    /// <summary>
    /// Rebuilds the tile list for one level; an index outside the level list leaves the tiles and
    /// currentMip unchanged. The column count is read from the first row and used for every row.
    /// </summary>
    void CreateVirtualTiles(int zoom)
    {
        if (zoom < 0 || zoom >= desc.mip.Count) return;

        currentMip = zoom;

        ClearTiles();

        if (poolCreated == false)
        {
            ObjectPoolExtensions.CreatePool(tilePrefab, 10);
            poolCreated = true;
        }

        var data = new LegacySheetTile5.CommonData();
        data.descriptor = desc;
        data.prefab = tilePrefab;
        data.sheetGuid = sheetGuid;
        data.tilesHolder = tilesContainer;
        data.imageBorder = desc.borderSize;

        int r = desc.mip[zoom].row.Count;
        int c = desc.mip[zoom].row[0].tileId.Count;
        for (int i = 0; i < r; ++i)
        {
            for (int j = 0; j < c; ++j)
            {
                LegacySheetTile5 tile = new LegacySheetTile5(data, zoom, i, j);
                // Each new tile spawns its view and requests its texture at once; the next Update
                // releases the tiles outside sheetArea.
                tile.Show(isUsingHalftone ? halftoneMaterial : null);
                tiles.Add(tile);
            }
        }

        var sheetPixelSize = new Vector2(desc.width >> currentMip, desc.height >> currentMip);
        // The holder covers whole tiles plus a border on each side, which can exceed the level's
        // pixel size; the overlays are sized to that surplus minus one border. For example, 4
        // columns of 256 with border 2 make the holder 1028 wide, so a 1000-pixel level leaves 28
        // and the right overlay gets 26.
        var holderSize = new Vector2(c * desc.tileSize + 2 * desc.borderSize, r * desc.tileSize + 2 * desc.borderSize);

        tilesRect.sizeDelta = holderSize;

        var diff = holderSize - sheetPixelSize;
        topOverlay.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, diff.y - desc.borderSize);
        rightOverlay.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, diff.x - desc.borderSize);

        updateTiles = true;
    }

    /// <summary>
    /// Releases each tile's view and drops its texture from the cache under the current sheetGuid,
    /// so it must run before the guid is replaced.
    /// </summary>
    void ClearTiles()
    {
        foreach (var t in tiles)
        {
            t.Release();
            TilesTextureCache.Instance.UnloadTexture(sheetGuid, t.TileId);
        }
        tiles.Clear();
    }

    /// <summary>
    /// Converts a screen point into an offset from the holder's lower-left corner and zooms about
    /// that point.
    /// </summary>
    void RawZoom(Vector2 screenPos, float value, bool callPosChange)
    {
        var inSheet = screenPos - TilesScreenOffset;
        RawZoomInSheet(inSheet, value, callPosChange);
    }

    /// <summary>
    /// Multiplies the holder scale by 1+value and moves the holder back by offset*value, so the
    /// sheet point under the pivot stays put: value 0.3 at offset (100,50) moves the holder by
    /// (-30,-15). A step is refused only in its own direction, so zooming out from above maxZoomIn
    /// still works. The level is not changed here.
    /// </summary>
    void RawZoomInSheet(Vector2 inSheet, float value, bool callPosChange)
    {
        var future = tilesRect.localScale.x * (1 + value);
        var zoom = GetZoom(desc, currentMip, future);
        if (value > 0 && zoom > maxZoomIn || value < 0 && zoom < maxZoomOut) return;

        var offset = inSheet * value;

        tilesRect.localScale *= 1 + value;
        tilesRect.anchoredPosition -= offset;
        if (callPosChange)
            HandlePositionChanged();

        updateTiles = true;
    }

    /// <summary>
    /// Keeps the zoom value and switches level only when GetBestMip picks a different one.
    /// </summary>
    void ChangeToBetterMip(bool callPosChange)
    {
        int bestIndex; float bestScale;
        var zoom = GetZoom(desc, currentMip, tilesRect.localScale.x);
        GetBestMip(desc, zoom, out bestIndex, out bestScale);
        if (currentMip != bestIndex)
        {
            ChangeMip(bestIndex, callPosChange);
        }
    }

    /// <summary>
    /// Rebuilds the tiles for another level and divides the scale by 2^(current - target) to keep
    /// the on-screen size: going from level 2 to level 1 doubles the pixel size and halves a scale
    /// of 1.5 to 0.75. The holder also shifts by an offset built from the old scale: half of
    /// 4*scale toward a finer level, or minus 4*scale toward a coarser one.
    /// </summary>
    void ChangeMip(int toMip, bool callPosChange)
    {
        var mipDiff = currentMip - toMip;

        if (mipDiff == 0)
            return;

        Vector2 offset = 4 * tilesRect.localScale;
        if (mipDiff < 0) offset = -offset;
        else offset /= 2;

        var koeff = Mathf.Pow(2, mipDiff);

        CreateVirtualTiles(toMip);
        tilesRect.localScale /= koeff;
        tilesRect.anchoredPosition += offset;
        if (callPosChange)
            HandlePositionChanged();

        updateTiles = true;
    }

    /// <summary>
    /// Zoom relative to the last (smallest) level: with 5 levels, current level 2 and scale 1.5,
    /// the zoom is 1.5 * 2^(4-2) = 6.
    /// </summary>
    float GetZoom(TiledImage desc, int currMip, float holderScale)
    {
        var maxIdLength = desc.mip.Count - 1;
        int currIndex = maxIdLength - currMip;
        return holderScale * Mathf.Pow(2, currIndex);
    }

    /// <summary>
    /// Starts at the smallest level and halves the zoom for each finer level until it lies between
    /// 0.65 and 1.4, then derives the holder scale for the chosen level. Zoom 6 with 5 levels goes
    /// 6, 3, 1.5, 0.75 and stops at level 1, giving scale 6/2^3 = 0.75. Clamping the level and the
    /// scale means that at the extremes the scale no longer reproduces the zoom.
    /// </summary>
    void GetBestMip(TiledImage desc, float zoom, out int mip, out float scale)
    {
        var maxIdLength = desc.mip.Count - 1;
        mip = maxIdLength;
        float indexOffset = 0.3f;
        bool loop = true;
        var newZoom = zoom;

        while (loop == true)
        {
            if (newZoom > 2 * (1 - indexOffset)) { mip -= 1; newZoom /= 2; loop = true; }
            else if (newZoom < 0.5f * (1 + indexOffset)) { mip += 1; newZoom *= 2; loop = true; }
            else loop = false;
        }

        mip = Mathf.Clamp(mip, 0, desc.mip.Count - 1);
        int currIndex = maxIdLength - mip;
        scale = zoom / Mathf.Pow(2, currIndex);
        scale = Mathf.Clamp(scale, maxZoomOut, maxZoomIn);
    }
    
    /// <summary>
    /// Mouse handlers never block input and accept every press, click and double-click; press and
    /// hover only set the cursor.
    /// </summary>
    public bool BlockMouseDown(Vector2 mouse)
    {
        return false;
    }
    public bool OnMouseDown(Vector2 mouse)
    {
        return true;
    }
    public bool Click(Vector2 mouse)
    {
        return true;
    }
    public virtual bool DoubleClick(Vector2 mouse)
    {
        return true;
    }

    public bool Press(Vector2 mouse)
    {
        CursorManager.SetCursor(CursorManager.CURSOR.eHAND_HOLD);
        return true;
    }

    public bool Hover(Vector2 mouse)
    {
        CursorManager.SetCursor(CursorManager.CURSOR.eHAND);
        return true;
    }
    /// <summary>
    /// All zoom handlers run in the same order: rescale without notifying, switch to a better
    /// level, then notify once, so receivers see the final level and scale.
    /// </summary>
    public bool ZoomGesture(Vector2 screenPos, float value)
    {
        if (gesturesEnabled == false) return false;
        RawZoom(screenPos, value, false);
        ChangeToBetterMip(false);
        HandlePositionChanged();
        return true;
    }

    /// <summary>
    /// Hands the zoom handler and the drag start and finish handlers to WheelStrategy as callbacks,
    /// together with wheelIsZoom.
    /// </summary>
    public bool Wheel(Vector2 screenPos, float value)
    {
        if (gesturesEnabled == false)
            return false;

        SheetsHelper.WheelStrategy(wheelIsZoom, screenPos, value, WheelZoom, DragStart, FinishDrag);
        return true;
    }
    void WheelZoom(Vector2 screenPos, float value)
    {
        if (gesturesEnabled == false) return;

        RawZoom(screenPos, value, false);
        ChangeToBetterMip(false);
        HandlePositionChanged();
    }

    /// <summary>
    /// Cancels any running animation so that it does not overwrite the manual move, then applies
    /// the first delta.
    /// </summary>
    public bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        if (gesturesEnabled == false) return false;
        CursorManager.SetCursor(CursorManager.CURSOR.eHAND_HOLD);

        StopMovingAnimation();

        Drag(mouseFrom, delta);
        return true;
    }
    /// <summary>
    /// Moves the holder without setting updateTiles, so tile culling is refreshed only when
    /// FinishDrag runs.
    /// </summary>
    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
        tilesRect.anchoredPosition += delta;
        HandlePositionChanged();
    }
    public void FinishDrag()
    {
        updateTiles = true;
    }

    /// <summary>
    /// Screen margins; they shift the centred target in PositionSheet and in the animation, and
    /// they shrink the screen rect used by Fit and the zoom calculations.
    /// </summary>
    RectOffset lastMargins;
    public void SetMargins(RectOffset margins)
    {
        lastMargins = margins;
    }

    /// <summary>
    /// Non-null only while an animation runs.
    /// </summary>
    Coroutine movingRoutine;
    public bool IsMoving
    {
        get
        {
            return movingRoutine != null;
        }
    }
    /// <summary>
    /// Stops any running glide first, so that only one coroutine drives the holder.
    /// </summary>
    public void AnimateToPosition(Vector2 pos)
    {
        if (desc == null) return;

        StopMovingAnimation();

        movingRoutine = StartCoroutine(MoveTilesWithAnimation(pos));
    }
    void StopMovingAnimation()
    {
        if (movingRoutine != null)
        {
            StopCoroutine(movingRoutine);
            movingRoutine = null;
        }
    }

    /// <summary>
    /// Interpolates from the UV currently at the area centre to the margin-adjusted target over 0.5
    /// s of frame time, notifying on every frame, then snaps to the exact target. The disposer
    /// clears movingRoutine when the loop ends.
    /// </summary>
    IEnumerator MoveTilesWithAnimation(Vector2 posUV)
    {
        using (var d = new ActionDisposer(delegate {
            movingRoutine = null;
        }))
        {
            Vector2 areaCenter = sheetArea.rect.size * 0.5f;
            Vector2 from = areaCenter - tilesRect.anchoredPosition;
            Vector2 pixelSize = CurrentSheetPixelSize;
            Vector2 startOffsetUV = new Vector2(from.x / pixelSize.x, from.y / pixelSize.y);

            if (lastMargins != null)
            {
                Vector2 sheetPixelSize = pixelSize;
                posUV.x += 0.5f * ((lastMargins.right - lastMargins.left) / sheetPixelSize.x);
                posUV.y -= 0.5f * ((lastMargins.bottom - lastMargins.top) / sheetPixelSize.y);
            }

            var duration = 0.5f;
            var durationLeft = duration;
            while (durationLeft > 0)
            {
                durationLeft -= Time.deltaTime;
                PositionTiles(Vector2.Lerp(startOffsetUV, posUV, 1f - durationLeft / duration), true);
                yield return null;
            }
            PositionTiles(posUV, true);
        }
    }

    /// <summary>
    /// The rect is in UV units: its size times the smallest level's pixel size gives the pixels to
    /// fit. The fit ratio against the margin-reduced screen, times zoomKoeff, becomes the zoom,
    /// capped at the zoom that shows 200 points across the screen.
    /// </summary>
    public void FocusOnRect(Rect rect, float zoomKoeff)
    {
        var maxZoom = GetZoomForPts(200f);

        Rect screenRect = UnityHelpers.GetScreenWithMarginsApplied(lastMargins);

        int maxMip = desc.mip.Count - 1;
        Vector2 pixelizedSize = new Vector2(desc.width >> maxMip, desc.height >> maxMip);
        pixelizedSize.Scale(rect.size);

        var scale = Mathf.Min(screenRect.width / pixelizedSize.x, screenRect.height / pixelizedSize.y);
        scale *= zoomKoeff;
        scale = Math.Min(scale, maxZoom);

        PositionSheet(rect.center, scale, true, true);
    }
    
    /// <summary>
    /// Returns the zoom at which a span of pts fills the margin-reduced screen, converting points
    /// to full-resolution pixels at 0.75 points per pixel and then to smallest-level pixels. For
    /// example, 200 pts is 266.7 px, or 33.3 px when the last level index is 3; on 1000x800 the
    /// result is min(30, 24) = 24.
    /// </summary>
    public float GetZoomForPts(float pts)
    {
        int maxMip = desc.mip.Count - 1;
        Rect screenRect = UnityHelpers.GetScreenWithMarginsApplied(lastMargins);

        var requiredSheamPixelSize = pts / 0.75f / (1 << maxMip);
        return Mathf.Min(screenRect.width / requiredSheamPixelSize, screenRect.height / requiredSheamPixelSize);
    }

    /// <summary>
    /// Centres the UV position at the zoom that shows the given number of points.
    /// </summary>
    public void FocusOnPosition(Vector2 pos, float points)
    {
        var zoom = GetZoomForPts(points);

        PositionSheet(pos, zoom, true, true);
    }
    /// <summary>
    /// Logs the warning once per project when the first viewport has a crop box scale of zero.
    /// </summary>
    void CheckForOldFormatWarning(vim.SSheet sheet)
    {
        if (userSeenWarningOfOldSheetFormat == false && sheet.viewPorts != null && sheet.viewPorts.Count > 0 &&
            sheet.viewPorts[0].cropBoxScale == 0.0f)
        {
            userSeenWarningOfOldSheetFormat = true;
            Trace.Warning(UserText.oldSheetFormatWarning);
        }
    }
    public void ToggleGestures(bool state)
    {
        gesturesEnabled = state;
    }
    /// <summary>
    /// Button zoom steps of +30% and -30% pivot on the centre of the sheet area.
    /// </summary>
    public void ZoomIn()
    {
        if (gesturesEnabled == false) return;

        RawZoom(SheetAreaCenterScreenPos, 0.3f, false);
        ChangeToBetterMip(false);
        HandlePositionChanged();
    }
    public void ZoomOut()
    {
        if (gesturesEnabled == false) return;

        RawZoom(SheetAreaCenterScreenPos, -0.3f, false);
        ChangeToBetterMip(false);
        HandlePositionChanged();
    }
    /// <summary>
    /// Fits the whole sheet into the margin-reduced screen, with the rect's y flipped into
    /// sheetArea's bottom-up space. The level is switched only if it differs; the scale is then
    /// overwritten with the best scale, the sheet is centred on the rect, and receivers are
    /// notified once.
    /// </summary>
    public void Fit()
    {
        if (desc == null) return;
                
        Rect screenRect = UnityHelpers.GetScreenWithMarginsApplied(lastMargins);
        screenRect.y = sheetArea.rect.height - screenRect.y - screenRect.height;

        int maxMip = desc.mip.Count - 1;
        Vector2 pixelizedSize = new Vector2(desc.width >> maxMip, desc.height >> maxMip);
        var scale = Mathf.Min(screenRect.width / pixelizedSize.x, screenRect.height / pixelizedSize.y);

        int bestIndex; float bestScale;
        GetBestMip(desc, scale, out bestIndex, out bestScale);
        if (currentMip != bestIndex)
        {
            ChangeMip(bestIndex, false);
        }
        tilesRect.localScale = new Vector3(bestScale, bestScale, 1);

        CenterSheetOnPoint(screenRect.center, false);

        HandlePositionChanged();
    }

    /// <summary>
    /// Returns (u, v, zoom) for the sheet point under the centre of the sheet area, or (0, 0, 1)
    /// when no sheet is open.
    /// </summary>
    public Vector3 GetSheetParams()
    {
        if (desc == null) return new Vector3(0.0f, 0.0f, 1.0f);
        
        var pos = SheetAreaCenterScreenPos - TilesScreenOffset;
        pos.x /= CurrentSheetPixelSize.x;
        pos.y /= CurrentSheetPixelSize.y;
        
        var zoom = GetZoom(desc, currentMip, tilesRect.localScale.x);
        return new Vector3(pos.x, pos.y, zoom);
    }
        
    /// <summary>
    /// Canvas-space rect of the scaled sheet at the holder anchor, bottom-up and without the border
    /// offset that GetDocumentRect applies.
    /// </summary>
    public Rect GetSheetRect()
    {
        if (desc == null)
            return new Rect(0,0,UnityHelpers.ui3ScreenWidth, UnityHelpers.ui3ScreenHeight);
        
        Vector2 sheetSize = CurrentSheetPixelSize;

        var pos = TilesScreenOffset;
        return new Rect(pos, sheetSize);
    }
        
    /// <summary>
    /// Full-resolution width at 0.75 points per pixel, or 1 when no sheet is open.
    /// </summary>
    public float WidthInPoints
    {
        get {
            return desc == null ? 1 : desc.width * 0.75f;
        }
    }

    public bool HasExtents
    {
        get { return Extents != null; }
    }
    
    public Vector2 SheetExtents
    {
        get { return Extents ?? Vector2.one; }
    }

    /// <summary>
    /// Null when no sheet is open, which HasExtents reports; SheetExtents then falls back to (1,1).
    /// </summary>
    Vector2? Extents
    {
        get
        {
            if (desc != null)
                return SheetsHelper.GetExtents(desc);

            return null;
        }
    }
    
    [SerializeField] Material halftoneMaterialPrefab;
    Material halftoneMaterial;
    bool isUsingHalftone;
    /// <summary>
    /// Only a real change marks tiles dirty; Update then calls Show on the visible tiles, which
    /// also swaps the material on views that already exist.
    /// </summary>
    public void ToggleHalftone(bool active)
    {
        if (isUsingHalftone != active)
        {
            isUsingHalftone = active;
            updateTiles = true;
        }
    }
}

/// <summary>
/// One tile of one mip level; it holds no view or texture until Show is called.
/// </summary>
public class LegacySheetTile5
{
    /// <summary>
    /// Size of each tile rect in holder units; neighbouring tiles are spaced by this minus two
    /// borders.
    /// </summary>
    public const int tileSize = 256;

    /// <summary>
    /// Shared by all tiles of one level and filled in by CreateVirtualTiles.
    /// </summary>
    public class CommonData
    {
        public Image prefab;
        public string sheetGuid;
        public RectTransform tilesHolder;
        public TiledImage descriptor;
        public int imageBorder;
    }

    int zoom, row, column;
    CommonData data;

    Image view;
    LocalTexture texture;

    public LegacySheetTile5(CommonData data, int zoom, int row, int column)
    {
        this.data = data;
        this.zoom = zoom;
        this.row = row;
        this.column = column;
        // The id is read from the level's row and column table and keys the texture cache.
        this.TileId = data.descriptor.mip[zoom].row[row].tileId[column]; ;
    }

    /// <summary>
    /// Tiles step by tileSize minus both borders, so neighbours overlap: border 2 gives a 252 step
    /// for 256-wide tiles, which puts column 3 at x = 756.
    /// </summary>
    public float X
    {
        get
        {
            return column * (tileSize - 2 * data.imageBorder);
        }
    }
    public float Y
    {
        get
        {
            return row * (tileSize - 2 * data.imageBorder); ;
        }
    }

    public Rect rect
    {
        get
        {
            return new Rect(X, Y, tileSize, tileSize);
        }
    }

    public string TileId { get; }

    /// <summary>
    /// The first call spawns a pooled view at the tile's offset and requests its texture
    /// asynchronously; later calls only replace the material, where null means the default.
    /// </summary>
    public void Show(Material customMaterial = null)
    {
        if (view == null)
        {
            view = data.prefab.Spawn(data.tilesHolder);
            view.name = "Tile " + column + "x" + row;
            view.rectTransform.anchoredPosition = new Vector2(X, Y);

            TilesTextureCache.Instance.GetTexture(data.descriptor, data.sheetGuid, TileId, ImageLoadedCallback);
        }

        view.material = customMaterial;
    }

    /// <summary>
    /// Clears the sprite and material before recycling, so a reused pooled image starts blank, then
    /// disposes the texture if one has arrived.
    /// </summary>
    public void Release()
    {
        if (this.view != null)
        {
            this.view.overrideSprite = null;
            this.view.material = null;
            this.view.Recycle();
            this.view = null;

            this.texture?.Dispose();
            this.texture = null;
        }
    }

    /// <summary>
    /// The texture may arrive after Release; with no view to show it on, it is disposed at once.
    /// </summary>
    void ImageLoadedCallback(LocalTexture texture)
    {
        this.texture = texture;
        if (this.view != null)
        {
            this.view.overrideSprite = texture.texture.CreateSprite();
        }
        else
        {
            texture.Dispose();
        }
    }
}
