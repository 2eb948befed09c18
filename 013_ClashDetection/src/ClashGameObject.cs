/*
 * Clash marker in the scene that hides itself while selected and reappears when unselected. Its
 * distance test decides whether it is shown.
 */
using UnityEngine;

public class ClashGameObject : SceneIssueGO
{
    public static float ThresholdVisibilitySqr;

    void Start()
    {
        // A missing issue is only logged; Start continues without it.
        if (issue == null)
            Debug.LogError("mcomp should be assigned to clash before start");
    }

    public override bool IsClash() => true;

    protected override void HandleSelected()
    {
        base.HandleSelected();
        gameObject.SetActive(false);
    }

    protected override void HandleUnselected()
    {
        base.HandleUnselected();
        gameObject.SetActive(true);
    }

    public override void SetColor(Color color)
    {
        mRenderer.material.color = color;
    }

    public override void CheckRangeVisibility(bool isVR, bool isCave)
    {
        var visible = false;
        if (cam.orthographic)
        {
            visible = true;
        }
        else
        {
            // Squared distances avoid a square root. With a threshold of 100, the marker shows
            // between 1 and 10 units from the camera and hides outside that range. In an
            // orthographic view it is always visible.
            var dist = (cameraTransform.position - cachedTransform.position).sqrMagnitude;
            var closeEnough = dist < 1;
            visible = !(dist > ThresholdVisibilitySqr || closeEnough);
        }

        isVisibleFlags.Set(1, visible, false);
    }
}
