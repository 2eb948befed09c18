/*
 * Holds the marker's collider, its outer and inner renderers, and the yellow and green colour
 * pairs that Position3dPointMode uses for unsnapped and snapped positions.
 */
using UnityEngine;

public class RotationPoint : MonoBehaviour
{
	[SerializeField] public SphereCollider mcollider;
	[SerializeField] public MeshRenderer meshRenderer;
	[SerializeField] public MeshRenderer meshRendererInner;
	[SerializeField] public Color yellowOuter;
	[SerializeField] public Color yellowInner;
	[SerializeField] public Color greenOuter;
	[SerializeField] public Color greenInner;
}
