/*
 * Scene issue marker that reports it is not a clash and tints its material with alpha forced to
 * 0.5. Selection shows blue and starts a pulse animation, which is added to the object on first
 * selection; unselection stops the pulse and reapplies lastSetColor. SetColor during selection
 * only records the color, so that color appears after unselection.
 */
using UnityEngine;

public class Marker : SceneIssueGO
{
    private MarkerPulseAnimation pulseAnimation;

    private bool isSelected;

    private Color lastSetColor = Color.black;

    public override void SetColor(Color color)
    {
        lastSetColor = color;
        if (!isSelected) {
            SetColorInternal(color);
        }
    }

    void SetColorInternal(Color color)
    {
        color.a = 0.5f;
        mRenderer.material.color = color;
    }

    public override bool IsClash()
    {
        return false;
    }

    protected override void HandleSelected()
    {
        base.HandleSelected();
       
        isSelected = true;
        SetColorInternal(Color.blue);
        if(pulseAnimation == null)
        {
            pulseAnimation = gameObject.AddComponent<MarkerPulseAnimation>();
            pulseAnimation.SetOriginalScale(Vector3.one);
        }
        pulseAnimation.StartScaleAnimation();
    }

    protected override void HandleUnselected()
    {
        base.HandleUnselected();
        isSelected = false;
        SetColor(lastSetColor);
        if(pulseAnimation != null)
        {
            pulseAnimation.StopScaleAnimation();
        }
        
    }

    public override void CheckRangeVisibility(bool isVR, bool isCave)
    {
        if (isVR || isCave)
        {
            // In VR or cave mode the marker hides when the camera is within 1 unit (squared
            // distance below 1.0); in other modes the dynamic visibility flag is left as it is.
            bool shouldBeInvisible = (cameraTransform.position - cachedTransform.position).sqrMagnitude < 1.0f;
            isVisibleFlags.Set(VISIBLITY_DYNAMIC, !shouldBeInvisible);
        }
    }
}
