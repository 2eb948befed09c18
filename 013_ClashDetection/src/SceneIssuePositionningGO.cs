using UnityEngine;

/// <summary>
/// scene issue bubble to invisibe some param, very similar to scene stamp positionning go, but not deriving from issue base nor IRefreshableBy because this is refreshed by big issues
/// </summary>
public class SceneIssuePositionningGO : MonoBehaviour, I3DIssueBubble
{
    [SerializeField] Transform bubbleTransform;
    [SerializeField] BoxCollider mcollider;
    [SerializeField] MarkerPulseAnimation scaleAnimation;
    Vector3 originalColliderSize = Vector3.one;

    /// <summary>
    /// Caches the designer-set collider size so SetColliderMultiplier always scales from it and
    /// repeated calls never compound.
    /// </summary>
    void Awake()
    {
        originalColliderSize = mcollider.size;
    }

    /// <summary>
    /// Visibility here is the whole GameObject's active state, so hiding also stops this
    /// component's own updates.
    /// </summary>
    public bool IsVisible => gameObject.activeSelf;

    public void SetVisible(bool active)
    {
        gameObject.SetActive(active);
    }

    public Vector3 Position => bubbleTransform.position;

    public BoxCollider Colldier => mcollider;

    public void SetPosition(Vector3 pos)
    {
        bubbleTransform.position = pos;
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

    /// <summary>
    /// Scales from the size cached in Awake: a multiplier of 2 on a size of (1, 1, 0.1) gives (2,
    /// 2, 0.2), and 1 restores the original.
    /// </summary>
    public void SetColliderMultiplier(float v)
    {
        mcollider.size = originalColliderSize * v;
    }

    public bool Raycast(Ray ray, out RaycastHit hit, float farClipPlane) => mcollider.Raycast(ray, out hit, farClipPlane);
    public void DestorySelf()
    {
        GameObject.Destroy(gameObject);
    }
}
