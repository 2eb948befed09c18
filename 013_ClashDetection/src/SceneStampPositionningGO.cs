/*
 * Shows a world-space stamp bubble: an abbreviation drawn in the stamp color on a canvas, with a
 * box collider for ray picking. Stamp data comes in through the IRefreshableBy Refresh, which
 * passes its abbreviation and color to the plain Refresh. Showing or hiding switches the canvas
 * and collider together. Collider scaling starts from the size captured in Awake.
 */
using info;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// scene stamp bubble to invisibe some param, very similar to scene stamp go, but not deriving from issue base because this is refreshed by big stamps
/// </summary>
public class SceneStampPositionningGO : MonoBehaviour, I3DIssueBubble, IRefreshableBy<StampsHelper.StampBubbleData>
{
    [SerializeField] Canvas canvas;
    [SerializeField] Transform bubbleTransform;
    [SerializeField] Image selectBg;
    [SerializeField] Image strokeBg;
    [SerializeField] Text abbreviation;
    [SerializeField] BoxCollider mcollider;
    [SerializeField] MarkerPulseAnimation scaleAnimation;
    /// <summary>
    /// Kept apart from the live size so multipliers do not stack; a size of (1,1,0.2) with v=2
    /// gives (2,2,0.4) on every call.
    /// </summary>
    Vector3 originalColliderSize = Vector3.one;

    void Awake()
    {
        originalColliderSize = mcollider.size;
    }

    public bool IsVisible => canvas.enabled;

    public void SetVisible(bool active)
    {
        canvas.enabled = active;
        // Switching the collider with the canvas keeps picking in step with visibility.
        mcollider.enabled = active;
    }

    public Vector3 Position => canvas.transform.position;

    public void SetPosition(Vector3 pos)
    {
        canvas.transform.position = pos;
    }

    public void Refresh(string ABR, Color stampColor)
    {
        // The background always uses the plain stamp white, since this bubble has no selected
        // look.
        selectBg.color = ColorsDef.stampWhiteBG;
        strokeBg.color = stampColor;
        abbreviation.color =  stampColor;
    
        abbreviation.text = ABR;
    }

    public void RotateOnCamera()
    {
        MarkersHelper.RotateIssueOnCamera(bubbleTransform, Markers2.CaveOrVR.Value);
    }


    public void StartScaleAnimation()
    {
        scaleAnimation.StartScaleAnimation();
    }

    public void StopScaleAnimation()
    {
        scaleAnimation.StopScaleAnimation();
    }

    public void DestorySelf()
    {
        GameObject.Destroy(gameObject);
    }

    public void SetColliderMultiplier(float v)
    {
        mcollider.size = originalColliderSize * v;
    }

    public bool Raycast(Ray ray, out RaycastHit hit, float farClipPlane) => mcollider.Raycast(ray, out hit, farClipPlane);

    void IRefreshableBy<StampsHelper.StampBubbleData>.Refresh(StampsHelper.StampBubbleData data) {
        Refresh(data.ABR, data.color);
    }
}
