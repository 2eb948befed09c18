/*
 * Base behaviour for an issue marker object: it decides when the marker's renderer and collider
 * are active, and how the marker faces and scales with the 3D camera. Visibility lives in
 * isVisibleFlags, with regular, dynamic and map slots. Its OnChanged handler toggles the renderer
 * through the subclass and copies the state into isColliderFlags, whose own handler enables or
 * disables the collider. LateUpdate runs the subclass range check every frame. In an orthographic
 * view with map clipping it shows or hides the marker near the clipping height with a flip
 * animation; in a perspective view it turns the marker toward the camera.
 */
using System;
using System.Collections;
using aux;
using UnityEngine;

public abstract class SceneIssueBase : MonoBehaviour
{
    [SerializeField]
    private Transform scaleTransform;
    public MarkerComponent issue { get; private set; }
    protected Transform _transform;
    public Transform cachedTransform { get { return _transform; } }
    [SerializeField]
    private Collider mcollider;
    public abstract bool IsClash();

    protected const int VISIBLE_REGULAR = 0;
    protected const int VISIBLITY_DYNAMIC = 1;
    protected const int VISIBLITY_MAP = 2;
    protected const int VISIBLE_MAX_VALUES = 3;

    protected const int COLLIDER_WHEN_VISIBLE = 0;
    protected const int COLLIDER_MAX_VALUES = 1;

    /// <summary>
    /// Each flag set has one slot per index constant. Awake sets every slot true before subscribing
    /// the handlers, so those initial sets reach no handler.
    /// </summary>
    protected FlagsAllTrue isVisibleFlags = new FlagsAllTrue(VISIBLE_MAX_VALUES);
    protected FlagsAllTrue isColliderFlags = new FlagsAllTrue(COLLIDER_MAX_VALUES);

    protected Camera cam;
    protected Transform cameraTransform;
    private bool selected;
    /// <summary>
    /// Suffix, with a leading space, added to the GameObject name while the marker is selected.
    /// </summary>
    private const string selectedString = " currentSelectedIssue";

    /// <summary>
    /// Acts only when the state changes, so repeated calls with the same value do nothing.
    /// </summary>
    public void ToggleSelectView(bool select)
    {
        if (selected != select)
        {
            selected = select;
            if (selected)
            {
                HandleSelected();
            }
            else
            {
                HandleUnselected();
            }
        }
    }

    protected virtual void HandleSelected()
    {
        if(!name.Contains(selectedString))
        {
            name = name + selectedString;
        }
    }

    /// <summary>
    /// Strips the suffix only when the name ends with it, whereas HandleSelected checks Contains; a
    /// suffix in the middle of the name is neither added again nor removed.
    /// </summary>
    protected virtual void HandleUnselected()
    {
        if(name.EndsWith(selectedString))
        {
            name = name.Substring(0, name.Length - selectedString.Length);
        }
    }

    public virtual void SetIssue(MarkerComponent issue)
    {
        this.issue = issue;
    }

    /// <summary>
    /// cam and cachedTransform are set only here and LateUpdate uses them, so an override has to
    /// call base.Awake, as SceneIssueGO does.
    /// </summary>
    protected virtual void Awake()
    {
        _transform = transform;
        isVisibleFlags.Set(VISIBLE_REGULAR, true, false);
        isVisibleFlags.Set(VISIBLITY_MAP, true, false);
        isVisibleFlags.Set(VISIBLITY_DYNAMIC, true, false);

        isColliderFlags.Set(COLLIDER_WHEN_VISIBLE, true, false);

        cam = aux.UnityHelpers.Camera3d;
        cameraTransform = aux.UnityHelpers.CameraTransform;

        isVisibleFlags.OnChanged += VisibleFlags_OnStateChanged;
        isColliderFlags.OnChanged += ColliderFlags_OnStateChanged;
    }

    private void VisibleFlags_OnStateChanged(bool visibleState)
    {
        ToggleRenderer(visibleState);
        // The collider state follows every visibility change.
        isColliderFlags.Set(COLLIDER_WHEN_VISIBLE, visibleState, false);
    }

    void ColliderFlags_OnStateChanged(bool state)
    {
        if (mcollider != null)
            mcollider.enabled = state;
    }

    public void RotateOnCamera(bool IglooOrVR)
    {
        MarkersHelper.RotateIssueOnCamera(this.cachedTransform, IglooOrVR);
    }

    private bool DoUpdate()
    {
        return isVisibleFlags.Get(VISIBLE_REGULAR);
    }

    public void ToggleVisible(bool visible)
    {
        isVisibleFlags.Set(VISIBLE_REGULAR, visible);
    }

    protected abstract void ToggleRenderer(bool visibleState);

    /// <summary>
    /// The range check runs every frame, even when the regular flag is off; the rest of the method
    /// stops there.
    /// </summary>
    void LateUpdate()
    {
        bool isVr = VRManager.VRForced || Markers2.CaveSystem.Value;

        CheckRangeVisibility(VRManager.VRForced, Markers2.CaveSystem.Value);

        if (!DoUpdate())
            return;
        
        if (cam.orthographic)
        {
            var builder = SceneBuilder.Instance;
            if (builder != null)
            {
                if (builder.Clipping && builder.IsMapClipping)
                {
                    // The marker counts as on the map when its height is within 6 of the clipping
                    // level; e.g. level 10 accepts y strictly between 4 and 16.
                    float thresh = 6f;
                    float level = builder.MapClippingLevel;
                    float curlevel = cachedTransform.position.y;

                    bool nowMapVisible = level - thresh < curlevel && curlevel < level + thresh;

                    // A camera type change also restarts the animation, because
                    // lastCameraTypeOrtografic is still false on the first orthographic frame.
                    if (nowMapVisible != lastVisibleOnMap || cam.orthographic != lastCameraTypeOrtografic)
                    {
                        if (coroutine != null)
                        {
                            StopCoroutine(coroutine);
                            coroutine = null;
                        }

                        if (nowMapVisible)
                        {
                            coroutine = StartCoroutine(AnimateAppearance(true));
                        }
                        else
                        {
                            coroutine = StartCoroutine(AnimateAppearance(false));
                        }
                    }

                    lastVisibleOnMap = nowMapVisible;
                }
                else
                {
                    // Without map clipping, any running flip is stopped and the map slot is forced
                    // visible.
                    if (coroutine != null)
                    {
                        StopCoroutine(coroutine);
                        coroutine = null;
                    }
                    isVisibleFlags.Set(VISIBLITY_MAP, true);
                    lastVisibleOnMap = true;
                }
            }
        }
        else
        {
            isVisibleFlags.Set(VISIBLITY_MAP, true);
            // Resetting to false makes the next orthographic frame with map clipping compare
            // against not visible.
            lastVisibleOnMap = false;
            RotateOnCamera(isVr);
        }
        
        // Orthographic views rescale every frame by orthographicSize / 20, so size 40 gives scale
        // 2; the first perspective frame resets the scale to 1.
        if(lastCameraTypeOrtografic != cam.orthographic || cam.orthographic)
        {
            float targetScale = cam.orthographic ? (cam.orthographicSize / 20f) : 1;
            scaleTransform.localScale = new Vector3(targetScale, targetScale, targetScale);
        }

        lastCameraTypeOrtografic = cam.orthographic;
    }

    private Coroutine coroutine;
    bool lastVisibleOnMap = false;
    bool lastCameraTypeOrtografic = false;

    /// <summary>
    /// To appear, waits 0.2 s, turns the map slot on, then tilts x from 0 to -90 over 0.2 s. To
    /// disappear, tilts from the current x back to 0 and only then turns the map slot off. The
    /// rotation is snapped to the target because the last lerp step can stop short. coroutine is
    /// cleared so LateUpdate finds none running.
    /// </summary>
    private IEnumerator AnimateAppearance(bool appear)
    {
        if (appear)
        {
            yield return new WaitForSeconds(0.2f);
        }

        if (appear)
        {
            isVisibleFlags.Set(VISIBLITY_MAP, true);
        }

        float time = 0.2f;
        float fromAngle = appear ? 0f : cachedTransform.rotation.eulerAngles.x;
        float toAngle = appear ? -90 : 0f;

        float timeLeft = time;

        var fromAngleQ = Quaternion.Euler(fromAngle, 0,0);
        var toAngleQ = Quaternion.Euler(toAngle, 0, 0);

        while (timeLeft > 0)
        {
            cachedTransform.rotation = Quaternion.Lerp(fromAngleQ, toAngleQ, 1 - (timeLeft / time));
            timeLeft -= Time.deltaTime;

            yield return null;
        }

        cachedTransform.rotation = toAngleQ;

        if (!appear)
        {
            isVisibleFlags.Set(VISIBLITY_MAP, false);
        }

        cachedTransform.rotation = Quaternion.Euler(toAngle, 0, 0);

        coroutine = null;
    }
    
    public abstract void SetColor(Color color);
    public abstract void CheckRangeVisibility(bool isVR, bool isCave);
    public abstract Color GetColor();
}
