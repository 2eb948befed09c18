// SceneSheet: the sheet that is placed in the 3D scene on the section plane (written from its callers:
// the section plane and section box, the saved sections and viewpoints, the issue markers, the shared camera
// of NetworkClient, the 3D click and stamp modes). It keeps the sheet document and viewport shown, the
// container transform that carries the sheet's tiles (their colliders are on layerSheetTiles), its visibility
// and position, and tells SectionPlaneModel which transform the cut is linked to.
using System;
using UnityEngine;
using static ralveto.Project;
using vim;
using Vector3 = UnityEngine.Vector3;
using Plane = UnityEngine.Plane;

public class SceneSheet : MonoBehaviour
{
    public static SceneSheet Instance => aux.Singleton<SceneSheet>.Instance;

    public LayerMask layerSheetTiles;

    public Sheet currentSheetDoc { get; private set; }
    public SSheet currentSSheet => currentSheetDoc?.sheet;
    public SViewPort sheetPort { get; private set; }

    /// <summary>
    /// Sheet id, viewport id and position of the sheet now visible; nulls and a zero position when none is.
    /// </summary>
    public event Action<string, string, Vector3> visibleSheetChanged;
    public event Action<Vector3> positionChanged;

    Transform container;
    bool visible;
    bool collisionMode;
    bool repositionMode;
    bool dragging;
    Vector3 originOffset;

    public Transform GetSheetContainer()
    {
        if (container == null)
        {
            container = new GameObject("SheetContainer").transform;
            container.SetParent(transform, false);
            container.gameObject.SetActive(false);
        }
        return container;
    }

    public bool IsActive() => currentSheetDoc != null && sheetPort != null;
    public bool IsVisible() => IsActive() && visible;
    public bool IsDragging() => dragging;
    public Vector3 GetOriginOffset() => originOffset;

    public Plane GetPlane()
    {
        var c = GetSheetContainer();
        return new Plane(c.forward, c.position);
    }

    /// <summary>
    /// Places the sheet's viewport on the current section plane, at the cut's gizmo.
    /// </summary>
    public void SetSheet(Sheet sheetDoc, SViewPort port, bool lookAtSheet)
    {
        var c = GetSheetContainer();
        var builder = SceneBuilder.Instance;
        if (builder != null)
        {
            var normal = builder.ClippingPlane.normal;
            if (normal != Vector3.zero)
                c.rotation = Quaternion.LookRotation(normal);
        }
        var position = aux.Singleton<SectionPlaneModel>.Instance.GetCutGizmoPosition();
        SetSheet(sheetDoc, port, position, lookAtSheet);
    }

    public void SetSheet(Sheet sheetDoc, SViewPort port, Vector3 position, bool lookAtSheet)
    {
        if (sheetDoc == null || port == null)
        {
            Clear();
            return;
        }
        currentSheetDoc = sheetDoc;
        sheetPort = port;
        var c = GetSheetContainer();
        originOffset = position - c.position;
        c.position = position;
        visible = true;
        c.gameObject.SetActive(true);
        aux.Singleton<SectionPlaneModel>.Instance.UseSheet(c);
        if (lookAtSheet)
            aux.UnityHelpers.Camera3d.transform.LookAt(position);
        NotifyVisibleSheetChanged();
    }

    /// <summary>
    /// The sheet another participant shows (shared camera): ids are looked up in the project; unknown ids clear it.
    /// </summary>
    public void SetSheetFromCameraShare(string sheetId, string portId, Vector3 position)
    {
        var sheetDoc = string.IsNullOrEmpty(sheetId) ? null : SheetsHelper.GetSheetDocByUnknownId(sheetId);
        var port = sheetDoc?.sheet == null ? null : SheetsHelper.GetViewPort(sheetDoc.sheet, portId);
        if (port == null)
        {
            Clear();
            return;
        }
        SetSheet(sheetDoc, port, position, false);
    }

    public void SetSheetVisible(bool value)
    {
        if (!IsActive() || visible == value)
            return;
        visible = value;
        GetSheetContainer().gameObject.SetActive(value);
        NotifyVisibleSheetChanged();
    }

    public void PositionSheet(Vector3 position)
    {
        GetSheetContainer().position = position;
        positionChanged?.Invoke(position);
    }

    public void MoveSheet(Vector3 offset)
    {
        PositionSheet(GetSheetContainer().position + offset);
    }

    public void ToggleCollisionMode(bool value)
    {
        collisionMode = value;
        foreach (var collider in GetSheetContainer().GetComponentsInChildren<Collider>(true))
            collider.enabled = value;
    }

    public void ToggleSheetRepositionMode(bool value)
    {
        repositionMode = value;
        if (!value)
            dragging = false;
    }

    public void Clear()
    {
        bool wasVisible = IsVisible();
        currentSheetDoc = null;
        sheetPort = null;
        visible = false;
        dragging = false;
        originOffset = Vector3.zero;
        GetSheetContainer().gameObject.SetActive(false);
        if (wasVisible)
            NotifyVisibleSheetChanged();
    }

    void NotifyVisibleSheetChanged()
    {
        if (IsVisible())
            visibleSheetChanged?.Invoke(currentSheetDoc.UUID, sheetPort.Id, GetSheetContainer().position);
        else
            visibleSheetChanged?.Invoke(null, null, default(Vector3));
    }

    /// <summary>
    /// The overlap of two rectangles; zero size where they don't overlap.
    /// </summary>
    public static Rect Intersect(Rect a, Rect b)
    {
        float xMin = Mathf.Max(a.xMin, b.xMin);
        float yMin = Mathf.Max(a.yMin, b.yMin);
        float xMax = Mathf.Min(a.xMax, b.xMax);
        float yMax = Mathf.Min(a.yMax, b.yMax);
        if (xMax < xMin || yMax < yMin)
            return new Rect(xMin, yMin, 0f, 0f);
        return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
    }
}
