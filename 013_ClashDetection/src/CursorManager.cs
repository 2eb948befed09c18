/*
 * Maps each cursor kind to a texture and hotspot and applies it through Unity's Cursor API,
 * reached through a singleton instance. Awake fills the lookup table from the inspector fields, so
 * cursor changes requested before it runs find no entry and do nothing. The static SetCursor first
 * checks that the mouse is inside the screen rectangle, and falls back to the default cursor when
 * it is not. SetCursorImpl records the kind in lastCursor and applies it only when it differs from
 * the previous one. LastCursor and GetCurrentCursorData read that shared state back.
 */
using aux;
using System;
using UnityEngine;

public class CursorManager : MonoBehaviour
{
    /// <summary>
    /// eNONE is 0 and means the system default cursor. eHAND is pinned to 9, so values 6 to 8 are
    /// unused and the later members run 10 to 14.
    /// </summary>
    public enum CURSOR
    {
        eNONE,
        eCAN_SELECT,
        eMOVE,
        eDRAG,
        eROTATE,
        eCREATING,
        eHAND = 9,
        eHAND_HOLD,
        eTELEPORT_CLICK,
        eCIRCLE,
        eDRAG_HORIZONTAL,
        eDRAG_VERTICAL,
        eCROSS
    }

    [Serializable]
    public sealed class CursorData
    {
        public Texture2D texture;

        /// <summary>
        /// Hotspot given as a fraction of the texture size, not in pixels. The private SetCursor
        /// scales it by the texture width and height.
        /// </summary>
        public Vector2 pivot;
    }

    [SerializeField]
    private CursorData MarkupCanSelectCursor;

    [SerializeField]
    private CursorData MarkupMoveCursor;

    [SerializeField]
    private CursorData MarkupDragCursor;

    [SerializeField]
    private CursorData MarkupRotateCursor;

    [SerializeField]
    private CursorData MarkupCreatingCursor;

    [SerializeField]
    private CursorData SheetHandCursor;

    [SerializeField]
    private CursorData SheetHoldHandCursor;

    [SerializeField]
    private CursorData teleportClickCursor;

    [SerializeField]
    private CursorData CircleCursor;

    [SerializeField]
    private CursorData DragHorizontal;

    [SerializeField]
    private CursorData DragVertical;

    [SerializeField]
    private CursorData CrossCursor;

    /// <summary>
    /// Starts as eNONE, the enum default, so a first request for eNONE changes nothing.
    /// </summary>
    private CURSOR lastCursor;

    private System.Collections.Generic.Dictionary<CURSOR, CursorData> cursors = new System.Collections.Generic.Dictionary<CURSOR, CursorData>();

    private void Awake()
    {
        // A null entry makes the private SetCursor restore the system cursor.
        cursors[CURSOR.eNONE] = null;
        cursors[CURSOR.eCAN_SELECT] = MarkupCanSelectCursor;
        cursors[CURSOR.eDRAG] = MarkupDragCursor;
        cursors[CURSOR.eMOVE] = MarkupMoveCursor;
        cursors[CURSOR.eROTATE] = MarkupRotateCursor;
        cursors[CURSOR.eCREATING] = MarkupCreatingCursor;
        cursors[CURSOR.eHAND] = SheetHandCursor;
        cursors[CURSOR.eHAND_HOLD] = SheetHoldHandCursor;
        cursors[CURSOR.eTELEPORT_CLICK] = teleportClickCursor;
        cursors[CURSOR.eCIRCLE] = CircleCursor;
        cursors[CURSOR.eDRAG_HORIZONTAL] = DragHorizontal;
        cursors[CURSOR.eDRAG_VERTICAL] = DragVertical;
        cursors[CURSOR.eCROSS] = CrossCursor;
    }

    public static CURSOR LastCursor => Singleton<CursorManager>.Instance.lastCursor;

    public static void SetCursor(CURSOR cursor)
    {
        // Compares against 0, which is eNONE.
        if (cursor != 0)
        {
            Rect rect = new Rect(0f, 0f, Screen.width, Screen.height);
            Vector2 mousePosition = Input.mousePosition;
            // Input.mousePosition has its origin at the bottom left, so y is flipped before the
            // rectangle test.
            mousePosition.y = Screen.height - mousePosition.y;
            if (rect.Contains(mousePosition))
            {
                Singleton<CursorManager>.Instance.SetCursorImpl(cursor);
            }
            else
            {
                Singleton<CursorManager>.Instance.SetCursorImpl(CURSOR.eNONE);
            }
        }
        else
        {
            Singleton<CursorManager>.Instance.SetCursorImpl(CURSOR.eNONE);
        }
    }

    public void SetCursorImpl(CURSOR cursor)
    {
        // Skipping repeats avoids calling Cursor.SetCursor every frame while hovering. Kinds with
        // no table entry, including every kind before Awake, leave lastCursor unchanged.
        if (lastCursor != cursor && cursors.ContainsKey(cursor))
        {
            lastCursor = cursor;
            // The argument is CursorData, so this calls the private overload below, not the static
            // one.
            SetCursor(cursors[cursor]);
        }
    }

    public static CursorData GetCurrentCursorData()
    {
        CursorManager cursorManager = Singleton<CursorManager>.Instance;
        if (cursorManager.cursors.ContainsKey(cursorManager.lastCursor))
        {
            return cursorManager.cursors[cursorManager.lastCursor];
        }
        // Null when the last kind has no table entry. For eNONE the stored value is itself null,
        // so that case also returns null.
        return null;
    }

    private void SetCursor(CursorData data)
    {
        if (data != null && data.texture != null)
        {
            Texture2D texture = data.texture;
            // For a 32x32 texture with pivot (0.5, 0.5), the hotspot is (16, 16).
            Cursor.SetCursor(texture, new Vector2((float)texture.width * data.pivot.x, (float)texture.height * data.pivot.y), CursorMode.Auto);
        }
        else
        {
            // Null data or a missing texture both fall back to the system cursor.
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
        }
    }
}
