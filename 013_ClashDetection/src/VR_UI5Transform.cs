/*
 * Makes a Unity canvas usable in VR. In Start it switches the canvas to world space, replaces its
 * GraphicRaycasters with VR_Raycaster and adds a CanvasGroup; outside VR it disables itself. Each
 * LateUpdate then places and scales the canvas onto the VRGUI render plane and hides it through
 * the CanvasGroup alpha when the GUI is not visible. TransformScreenPos3d maps a screen pixel
 * position onto the canvas in world space.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using System.Linq;

/// <summary>
/// script is placed on canvas in order to operate its content
/// transfom - gui elements placed on it instead of pure quad
/// raycaster - sets VR gui specific raycaster
/// </summary>
[RequireComponent(typeof(Canvas))]
public class VR_UI5Transform : MonoBehaviour
{
    public static VR_UI5Transform Instance => aux.Singleton<VR_UI5Transform>.Instance;
    [System.NonSerialized]
    CanvasGroup canvasgroup;
    Canvas canvas;
    Transform canvasTransform;
    RectTransform canvasRect;
    VRGUI vrgui;
    /// Unity
    void Start()
    {
        canvas = GetComponent<Canvas>();
        if (VRManager.VRForced)
        {
            Canvas.GetDefaultCanvasMaterial().shader = Shader.Find("UI/EvvirelVR");
            canvas.renderMode = RenderMode.WorldSpace;
            vrgui = VRGUI.Instance;
            canvasRect = canvas.transform as RectTransform;
            canvasTransform = canvas.transform;

            ChangeChildRaycastersToVR(this.gameObject);

            canvasgroup = gameObject.AddComponent<CanvasGroup>();
        }
        else
        {
            // Disabling the component stops LateUpdate, so outside VR the canvas is never moved.
            enabled = false;
        }

    }

    public void ChangeChildRaycastersToVR(GameObject gameObject)
    {
        if (VRManager.VRForced)
        {
            // GetComponentsInChildren also returns a raycaster on the given object itself, not
            // only on its children.
            List<GraphicRaycaster> raycasters2D = gameObject.GetComponentsInChildren<GraphicRaycaster>().ToList();
            if (raycasters2D.Any())
            {
                foreach (var raycaster2D in raycasters2D)
                {
                    ChangeRaycasterToVR(raycaster2D);
                }
            }
            else
            {
                Debug.LogError(gameObject.name + " doesn't contain GraphicRaycaster");
            }
        }
        else
        {
            Debug.LogError("calling ChangeChildRaycastersToVR on " + gameObject.name + " while it's not VR");
        }
    }

    public void ChangeCanvasRaycasterToVR(Canvas canvas)
    {
        if (VRManager.VRForced)
        {
            // Unlike ChangeChildRaycastersToVR, this does nothing and logs nothing when not in VR
            // or when the canvas has no GraphicRaycaster.
            GraphicRaycaster raycaster2D = canvas.GetComponent<GraphicRaycaster>();
            if (raycaster2D != null)
            {
                ChangeRaycasterToVR(raycaster2D);
            }
        }
    }

    private void ChangeRaycasterToVR(GraphicRaycaster raycaster2D)
    {
        if (VRManager.VRForced)
        {
            // An existing VR_Raycaster means the object was already converted, so calling this
            // again adds no second one.
            if (raycaster2D.gameObject.GetComponent<VR_Raycaster>() != null)
            {
                return;
            }

            // The 2D raycaster is disabled rather than removed, leaving the VR_Raycaster to handle
            // hits on this object.
            raycaster2D.enabled = false;
            VR_Raycaster VRRaycaster = raycaster2D.gameObject.AddComponent<VR_Raycaster>();
            VRRaycaster.enabled = true;
        }
    }

    /// <summary>
    /// set canvas scale and position
    /// </summary>
    void LateUpdate()
    {
        bool visible = VRGUI.IsGUIVisible() && vrgui.guiRenderPlaneTransform != null;
        if (visible)
        {
            // Because sizeDelta is set to the screen size in pixels, the canvas's world height is
            // Screen.height times tileScale, which is 2 times the plane's y scale. For example,
            // with a 1080 pixel screen and a lossy y scale of 1.5, tileScale is 3/1080 and the
            // canvas is 3 units tall.
            var tileScale = 2.0f * vrgui.guiRenderPlaneTransform.lossyScale.y / Screen.height;
            canvasTransform.rotation = vrgui.guiRenderPlaneTransform.rotation;
            // The extra 180 degree turn about world up makes the canvas face the opposite way to
            // the plane's own forward direction.
            canvasTransform.Rotate(0, 180, 0, Space.World);
            canvasTransform.position = vrgui.guiRenderPlaneTransform.position;
            canvasTransform.localScale = new Vector3(tileScale, tileScale, tileScale);
            canvasRect.sizeDelta = new Vector2(Screen.width, Screen.height);
        }
        if (canvasgroup != null)
        {
            // When the GUI is hidden, only the alpha changes; the canvas stays at its last pose.
            canvasgroup.alpha = visible ? 1 : 0;
        }
    }

    public Vector3 GetMouse3dPos()
    {
        return TransformScreenPos3d(Input.mousePosition);
    }

    /// <summary>
    /// transform regular screen pos to Vector3 position in quad space
    /// </summary>
    public Vector3 TransformScreenPos3d(Vector2 pos)
    {
        if (canvasRect == null)
        {
            // Without canvasRect, as outside VR, the screen position is returned unchanged with z
            // set to 0.
            return pos;
        }

        Vector3[] fourCornersArray = new Vector3[4];
        canvasRect.GetWorldCorners(fourCornersArray);
        // Unity returns the corners as bottom-left, top-left, top-right, bottom-right, so hor runs
        // along the bottom edge and vert up the left edge. On a 1920 by 1080 screen, the point
        // (960, 540) gives norm (0.5, 0.5) and maps to the canvas centre.
        Vector3 hor = fourCornersArray[3] - fourCornersArray[0];
        Vector3 vert = fourCornersArray[1] - fourCornersArray[0];
        Vector2 norm = new Vector2(pos.x / Screen.width, pos.y / Screen.height);

        return fourCornersArray[0] + hor * norm.x + vert * norm.y;
    }
}
