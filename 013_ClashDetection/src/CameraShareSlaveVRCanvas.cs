/*
 * Shows a VR-only canvas while the local user's camera share state is active, and places it a
 * fixed distance in front of a given pose. Outside forced VR the object deactivates itself in
 * Awake. In that case it never subscribes to the network client and never assigns trns.
 */
using amazon.lib;
using aux;
using UnityEngine;

public class CameraShareSlaveVRCanvas : MonoBehaviour
{
    public static CameraShareSlaveVRCanvas Instance => Singleton<CameraShareSlaveVRCanvas>.Instance;
    [SerializeField]
    Canvas canvas;
    float reticleDist = 10;
    Transform trns;
    bool subscribedToCameraShare;

    void Awake()
    {
        // Returning before the subscription leaves subscribedToCameraShare false, so OnDestroy
        // skips the unsubscribe.
        if (!VRManager.VRForced)
        {
            gameObject.SetActive(false);
            return;
        }

        Singleton<NetworkControl>.Instance.Client.CameraShare_LocalUser_State += HandleCameraShareStateChange;
        subscribedToCameraShare = true;

        trns = gameObject.transform;
    }

    void OnDestroy()
    {
        if (subscribedToCameraShare)
            Singleton<NetworkControl>.Instance.Client.CameraShare_LocalUser_State -= HandleCameraShareStateChange;
    }

    void HandleCameraShareStateChange(amazon.lib.Notifier.NetworkUser.CameraShareState state)
    {
        ToggleActiveForCameraShare(state == amazon.lib.Notifier.NetworkUser.CameraShareState.active);
    }

    void ToggleActiveForCameraShare(bool active)
    {
        canvas.enabled = active;
    }

    /// <summary>
    /// Places the canvas 10 units along forward. It then looks at a point one unit farther out, so
    /// the canvas faces along the same forward direction.
    /// </summary>
    public Vector3 UpdatePos(Vector3 position, Vector3 forward)
    {
        trns.position = position + forward * reticleDist;
        trns.LookAt(position + forward * (reticleDist + 1));
        return trns.position;
    }
}
