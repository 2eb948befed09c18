/*
 * Recenters the headset pose on the frame the configured button, Y by default, is pressed.
 */
using UnityEngine;

public class OVRResetOrientation : MonoBehaviour
{
    public OVRInput.RawButton resetButton = OVRInput.RawButton.Y;

    void Update()
    {
        if (OVRInput.GetDown(resetButton, OVRInput.Controller.Active))
            OVRManager.display.RecenterPose();
    }
}
