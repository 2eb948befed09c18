/*
 * Turns a tracked controller's pose and trigger into a laser pointer. Update reads trigger timing
 * as a click, a double click or a hold-to-teleport. LateUpdate draws the beam and reticle to a UI
 * hit, a 3D hit or a fixed distance. The owner must call Update before LateUpdate each frame,
 * because both share the teleport-hold flag and LateUpdate clears it whenever the beam rests on
 * UI. Trigger state comes only from the two injected delegates, so the class itself never touches
 * the input device.
 */
using System;
using MotionInput.RayCast;
using UnityEngine;
using UnityEngine.UI;

public class VRLazer
{
    private ViveLazerEndpoint reticleCanvas;
    private LineRenderer lineRenderer;

    private Transform raycastControllerTransform;

    private bool raycastEnabled;

    /// <summary>
    /// Time of the latest trigger-down. It starts at midnight today, so the first frames fall far
    /// outside every interval below.
    /// </summary>
    private DateTime lastClick = DateTime.Today;
    /// <summary>
    /// Intervals in seconds: a release clicks only within 0.3 of the press, a second press within
    /// 0.4 is a double click, and holding for 0.6 teleports.
    /// </summary>
    const float clickInterval = 0.3f;
    const float doubleClickInterval = 0.4f;
    const float holdForTeleportInterval = 0.6f;
    bool waitingForDoubleClick;
    bool holdingTriggerForTeleport;

    /// <summary>
    /// Static, so it applies to every instance. When set, LateUpdate keeps the beam blue instead of
    /// taking the hit object's color.
    /// </summary>
    public static bool BlockColorSet;

    Func<bool> isLazerTriggerDown;
    Func<bool> isLazerTriggerPressed;

    /// <summary>
    /// Optional. When null, LateUpdate skips the UI check and uses 3D hits only.
    /// </summary>
    readonly RaycasterBase _raycasterUI;

    /// <summary>
    /// Optional. When null, IsRayBlocked always returns false, so a hold can always teleport.
    /// </summary>
    readonly RaycasterBase _lazerBlocker;

    public VRLazer(ViveLazerEndpoint reticleCanvas, LineRenderer lineRenderer, Transform raycastControllerTransform, Func<bool> isLazerTriggerDown, Func<bool> isLazerTriggerPressed, RaycasterBase raycasterUI = null, RaycasterBase lazerBlockRaycast = null)
    {
        this.reticleCanvas = reticleCanvas;
        this.lineRenderer = lineRenderer;
        this.raycastControllerTransform = raycastControllerTransform;
        this.isLazerTriggerDown = isLazerTriggerDown;
        this.isLazerTriggerPressed = isLazerTriggerPressed;
        _raycasterUI = raycasterUI;
        _lazerBlocker = lazerBlockRaycast;
    }

    public void ToggleRaycast(bool enabled)
    {
        raycastEnabled = enabled;
    }


    public Ray GetRayFromController()
    {
        return new Ray(raycastControllerTransform.position, raycastControllerTransform.forward);
    }

    bool wasLazerPressed;
    /// <summary>
    /// Set by a double click so that the release that follows does not also fire a single click.
    /// </summary>
    bool ignoreNextUp;
    /// <summary>
    /// Rays captured at the latest trigger-down and at the one before it. Clicks aim where the user
    /// pointed when pressing, not when releasing.
    /// </summary>
    Ray previousRayOnClickDown;
    Ray secondPreviousRayOnClickDown;
    public void Update()
    {
        var rayFromController = GetRayFromController();

        var lazerPressed = isLazerTriggerPressed();

        //The button is up, was down, and we're not ignoring this "up"
        if(wasLazerPressed && !lazerPressed && !ignoreNextUp)
        {
            // A click fires on release only if the press was shorter than clickInterval. For
            // example, a release at 0.2 s after the press clicks, while a release at 0.5 s does
            // not.
            if ((DateTime.Now - lastClick).TotalSeconds < clickInterval)
            {
                Clicks3D.Instance?.VR_Click(previousRayOnClickDown);
            }
        }
        wasLazerPressed = lazerPressed;

        // The double-click window closes once 0.4 s pass without a new press.
        if (waitingForDoubleClick)
        {
            if ((DateTime.Now - lastClick).TotalSeconds > doubleClickInterval)
            {
                waitingForDoubleClick = false;
            }
        }

        if (isLazerTriggerDown())
        {
            //Push back the previous one down
            secondPreviousRayOnClickDown = previousRayOnClickDown;
            previousRayOnClickDown = rayFromController;

            // A second press within 0.4 s of the first sends the first press's ray, which has just
            // shifted into secondPreviousRayOnClickDown.
            if (waitingForDoubleClick && (DateTime.Now - lastClick).TotalSeconds < doubleClickInterval)
            {
                Clicks3D.Instance?.VR_SecondClick(secondPreviousRayOnClickDown);

                ignoreNextUp = true;
            }
            else
            {
                waitingForDoubleClick = true;
                ignoreNextUp = false;
            }

            // Every press restarts the hold timer, so teleport timing always counts from the
            // latest press.
            lastClick = DateTime.Now;
            holdingTriggerForTeleport = true;
        }

        // A release, or a hit on the blocker raycaster, cancels the hold. After that, teleporting
        // needs a fresh press.
        if (isLazerTriggerPressed() && !IsRayBlocked(rayFromController))
        {
            if (holdingTriggerForTeleport)
            {
                float timeSinceLastTrigger = (float)(DateTime.Now - lastClick).TotalSeconds;

                if (timeSinceLastTrigger >= holdForTeleportInterval)
                {
                    // Cleared here so the teleport fires only once per press.
                    holdingTriggerForTeleport = false;
                    Clicks3DHelper.TeleportByRay(rayFromController);
                    V50.UndoRedo3D.Instance.NotifyCameraChanged(false);
                }
                else
                {
                    // Quadratic ease: at 0.3 s the phase is 0.5, which squares to 0.25. The lerp
                    // starts from the material's current color, so the tint builds up frame by
                    // frame toward cyan.
                    float interpolatingPhase = timeSinceLastTrigger / holdForTeleportInterval;
                    interpolatingPhase *= interpolatingPhase;
                    SetRayColor(Color.Lerp(lineRenderer.material.color, Color.cyan, interpolatingPhase));
                }
            }
        }
        else
        {
            holdingTriggerForTeleport = false;
        }
    }

    public void LateUpdate()
    {
        // Both visuals follow the toggle every frame, so turning the laser off needs no separate
        // hide call.
        lineRenderer.enabled = raycastEnabled;
        reticleCanvas.reticle.enabled = raycastEnabled;
        if (!raycastEnabled)
            return;

        if (!lineRenderer.enabled)
            return;

        var rayFromController = GetRayFromController();

        // Check GUI
        if (_raycasterUI != null && _raycasterUI.Raycast(rayFromController, out RaycastHit rh, SettingsService.ignoreTransparentOnClick))
        {
            // A UI hit ends the beam at the hit point, paints it blue and cancels any teleport
            // hold, so holding over UI never teleports. The reticle is not moved in this branch.
            lineRenderer.SetPosition(0, raycastControllerTransform.position);
            lineRenderer.SetPosition(1, rh.point);
            SetRayColor(Color.blue);
            holdingTriggerForTeleport = false;
        }
        else
        {
            // With no 3D hit, the defaults below apply: a 300-unit beam, blue, with a zero normal.
            Clicks3DHelper.GetHitByRay(rayFromController, out Hit3D hit);

            float rayLen = 300f;
            Color hitColor = Color.blue;
            Vector3 hitNormal = Vector3.zero;

            if (hit != null)
            {
                rayLen = hit.distance;
                if (!BlockColorSet)
                    hitColor = hit.color;
                hitNormal = hit.normal;
            }
            // The endpoint is rebuilt from the distance along the controller ray rather than taken
            // from a hit point.
            Vector3 hitPos = raycastControllerTransform.position + rayFromController.direction * rayLen; // raycast

            lineRenderer.SetPosition(0, raycastControllerTransform.position);
            lineRenderer.SetPosition(1, hitPos);
            reticleCanvas.reticleTransform.position = hitPos;

            // The reticle faces along the surface normal. With no hit, its rotation resets to
            // identity.
            if (hitNormal != Vector3.zero)
            {
                reticleCanvas.reticleTransform.rotation = Quaternion.FromToRotation(Vector3.forward, hitNormal);
            }
            else
            {
                reticleCanvas.reticleTransform.rotation = Quaternion.identity;
            }

            //keep the teleport color while you're holding
            if (!holdingTriggerForTeleport)
                SetRayColor(hitColor);
        }
    }

    /// <summary>
    /// Returns true only when a blocker is set and its raycast hits.
    /// </summary>
    bool IsRayBlocked(Ray ray)
    {
        if (_lazerBlocker == null)
            return false;

        if (_lazerBlocker.Raycast(ray, out RaycastHit rh, SettingsService.ignoreTransparentOnClick))
            return true;

        return false;
    }

    /// <summary>
    /// Reticle and beam always share one color. The material color is also where the teleport tint
    /// starts.
    /// </summary>
    private void SetRayColor(Color color)
    {
        reticleCanvas.reticle.color = color;
        lineRenderer.material.color = color;
    }
}
