/*
 * Shares the 3D camera pose between users. On the posting side, OnPostCameraPosition packs the
 * camera's position and rotation into seven floats and posts them while the camera moves, and for
 * two seconds after it stops. On the receiving side, OnGetCameraPosition stores the latest pose,
 * and LateUpdate eases the camera toward it each frame while remote control is on.
 * OnSetCameraControl switches remote control and resets the flags so that the first pose after a
 * switch is applied at once. OnCameraShareSyncStates reopens the two-second posting window when
 * the number of slaves changes.
 */
using amazon.lib;
using amazon.lib.Notifier;
using UnityEngine;

public partial class NetworkClient
{
    private Transform _cameraTransform;
    /// <summary>
    /// Looks up the 3D camera's transform on first use and caches it. While no camera exists it
    /// returns null and tries again on the next access. Unity's overloaded null check also treats a
    /// destroyed transform as null, so a destroyed camera triggers a fresh lookup.
    /// </summary>
    private Transform cameraTransform
    {
        get
        {
            if (_cameraTransform != null)
            {
                return _cameraTransform;
            }
            _cameraTransform = aux.UnityHelpers.Camera3d != null ? aux.UnityHelpers.Camera3d.gameObject.transform : null;
            return _cameraTransform;
        }
    }



    private bool cameraRemoteControl = false;
    private bool cameraFirstUpdate = false;
    private bool cameraPosResived = false;
    /// <summary>
    /// cameraV and cameraR hold the last received target pose. cameraVupdate and cameraRupdate hold
    /// the smoothed pose that is actually applied to the camera.
    /// </summary>
    private Vector3 cameraV;
    private Vector3 cameraVupdate;
    private Quaternion cameraR;
    private Quaternion cameraRupdate;
    protected override void OnSetCameraControl(bool bRemoteControl)
    {
        // Flags are reset only on a real change, so repeating the current mode keeps any pose
        // already received.
        if (cameraRemoteControl != bRemoteControl)
        {
            cameraRemoteControl = bRemoteControl;
            cameraFirstUpdate = true;
            // Clearing this makes LateUpdate wait for a fresh pose rather than move to one
            // received before the switch.
            cameraPosResived = false;
        }
    }

    protected override void OnCameraShareSyncStates()
    {
        base.OnCameraShareSyncStates();
        if (LocalUser.CameraShare_State == NetworkUser.CameraShareState.Master)
        {
            int cameraPostSlaves = LocalUser.CameraShare_Slaves;
            // A change in slave count stamps cameraPostChangedTime. OnPostCameraPosition then
            // keeps posting for two seconds even if the camera is still, so new slaves receive the
            // current pose.
            if (this.cametaPostSlaves != cameraPostSlaves)
            {
                cameraPostChangedTime = Time.realtimeSinceStartup;
                this.cametaPostSlaves = cameraPostSlaves;
            }
        }
    }

    private Vector3 cameraPostPosition;
    private Quaternion cameraPostRotation;
    private float cameraPostChangedTime;
    private int cametaPostSlaves;

    protected override void OnPostCameraPosition()
    {
        if (cameraTransform == null)
        {
            return;
        }
        // Orthographic views are never posted.
        if (aux.UnityHelpers.Camera3d == null || aux.UnityHelpers.Camera3d.orthographic)
        {
            return;
        }

        float timeNow = Time.realtimeSinceStartup;
        // A move counts as a change when the position shifts more than 0.1 units or the Euler
        // angles differ by more than 0.001. Example: the camera stops at t=10 s. Calls at t=11.9 s
        // still post, and calls after t=12 s return here.
        if (Vector3.Distance(this.cameraPostPosition, cameraTransform.position) > 0.1f ||
            Vector3.Distance(this.cameraPostRotation.eulerAngles, cameraTransform.rotation.eulerAngles) > 0.001f)
        {
            cameraPostChangedTime = timeNow;
        }
        else if (timeNow - cameraPostChangedTime > 2f)
        {
            return;
        }
        this.cameraPostPosition = cameraTransform.position;
        this.cameraPostRotation = cameraTransform.rotation;
        // Order is position x,y,z, then quaternion x,y,z,w. OnGetCameraPosition reads the same
        // seven indices.
        float[] cameraDate = new float[]
        {
            cameraTransform.position.x,
            cameraTransform.position.y,
            cameraTransform.position.z,
            cameraTransform.rotation.x,
            cameraTransform.rotation.y,
            cameraTransform.rotation.z,
            cameraTransform.rotation.w,
        };
        PostCameraPosition(cameraDate);
    }

    protected override void OnGetCameraPosition(float[] raw)
    {
        // Arrays of any length other than seven are ignored.
        if (cameraTransform == null || raw == null || raw.Length != 7)
        {
            return;
        }
        this.cameraV = new Vector3(raw[0], raw[1], raw[2]);
        this.cameraR = new Quaternion(raw[3], raw[4], raw[5], raw[6]);
        cameraPosResived = true;
    }

    public override void LateUpdate()
    {
        if (cameraTransform != null && this.cameraRemoteControl)
        {
            if (this.cameraPosResived)
            {
                // The first pose after a control switch snaps the camera without blending.
                if (this.cameraFirstUpdate)
                {
                    this.cameraFirstUpdate = false;
                    this.cameraVupdate = this.cameraV;
                    this.cameraRupdate = this.cameraR;
                }
                else
                {
                    // Blend factor is deltaTime*7. At 60 fps that is about 0.117, so each frame
                    // closes roughly 12% of the remaining gap. Lerp and Slerp clamp t to 1, so
                    // frames longer than 1/7 s snap to the target.
                    const float k = 7;
                    this.cameraVupdate = Vector3.Lerp(this.cameraVupdate, this.cameraV, Time.deltaTime * k);
                    this.cameraRupdate = Quaternion.Slerp(this.cameraRupdate, this.cameraR, Time.deltaTime * k);
                }

                // SetCameraTransformation takes forward and up vectors, so the smoothed rotation
                // is converted to both.
                Vector3 up = this.cameraRupdate * Vector3.up;
                Vector3 forward = this.cameraRupdate * Vector3.forward;
                aux.UnityHelpers.SetCameraTransformation(this.cameraVupdate, forward, up);
            }
        }
    }
}
