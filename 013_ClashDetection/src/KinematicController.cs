/*
 * Moves a capsule through triangles that SceneBuilder collects around its path. Move sizes the
 * collection volume, opens collection, splits the motion into sub-steps run by moveStep and closes
 * collection in a finally block, so every begin is matched by an end. moveStep refines each
 * sub-step's target up to ten times by snapping to ground, stepping onto ledges and pushing out of
 * overlaps. Flags, contact point and normal build up across sub-steps and end in a ColliderHit for
 * CharacterMotorAdvanced.
 */
using UnityEngine;

public class KinematicController : MonoBehaviour
{
	public class ColliderHit
	{
		public KinematicController controller { get; set; }

		public Vector3 moveDirection { get; set; }

		public float moveLength { get; set; }

		public Vector3 normal { get; set; }

		public Vector3 point { get; set; }
	}

	public float slopeLimit;

	public float stepOffset;

	public float skinWidth;

	public Vector3 center;

	public float radius;

	public float height;

	private CharacterMotorAdvanced characterMotorAdvanced;

	public void Awake()
	{
		characterMotorAdvanced = GetComponent<CharacterMotorAdvanced>();
	}

	public CollisionFlags Move(Vector3 motion)
	{
		if (!aux.Singleton<FeaturesHlp>.Instance.CollisionsExistAndEnabled)
		{
			base.transform.position += motion;
			return CollisionFlags.None;
		}
		bool flyMode = aux.Singleton<FeaturesHlp>.Instance.FlyMode;
		if (SceneBuilder.Instance == null)
		{
			return CollisionFlags.None;
		}
		float magnitude = motion.magnitude;
		if (magnitude <= Mathf.Epsilon)
		{
			return CollisionFlags.None;
		}
		CollisionFlags collisionFlags = CollisionFlags.None;
		Vector3 collideNormal = default(Vector3);
		Vector3 collidePoint = default(Vector3);
		// Keeps every sub-step shorter than radius + skinWidth: radius 0.5, skinWidth 0.1 and a
		// motion of 1.5 give 1.5 / 0.6 = 2.5, truncated to 2, plus 1, so 3 steps of 0.5.
		int stepCount = (int)(magnitude / (radius + skinWidth)) + 1;
		Vector3 position = base.transform.position;
		Vector3 pos = position - center;
		float capsuleHeight = height;
		if (capsuleHeight < 2f * radius)
		{
			capsuleHeight = 2f * radius;
		}
		// The volume is a vertical segment swept by spheres of radius 1.5 radius + skinWidth,
		// reaching half the height plus stepOffset each way. Height 2, radius 0.5, skinWidth 0.1
		// and stepOffset 0.3 give a sphere radius of 0.85 and halfSegment 0.45, so the reach is
		// 1.3.
		float collectRadius = radius + radius * 0.5f + skinWidth;
		float halfSegment = capsuleHeight * 0.5f + stepOffset - collectRadius;
		if (halfSegment < 0f)
		{
			halfSegment = 0f;
		}
		Vector3 p0 = pos;
		Vector3 p2 = pos;
		p0.y += halfSegment;
		p2.y -= halfSegment;
		// If collection cannot begin, the transform is left unchanged and no contact is reported.
		if (!SceneBuilder.Instance.beginCollectTriangles(p0, p2, collectRadius, motion, 268435199))
		{
			return CollisionFlags.None;
		}
		int iteration = 0;
		try
		{
			Vector3 stepMotion = motion / stepCount;
			// The loop stops once a sub-step moves less than about 35% of its intended length, the
			// square root of 0.125.
			float minStepSqr = stepMotion.sqrMagnitude * 0.125f;
			for (int i = 0; i < stepCount; i++)
			{
				Vector3 prevPos = pos;
				moveStep(flyMode, ref pos, capsuleHeight, stepMotion, ref iteration, ref collisionFlags, ref collideNormal, ref collidePoint);
				if ((pos - prevPos).sqrMagnitude < minStepSqr)
				{
					break;
				}
			}
		}
		finally
		{
			SceneBuilder.Instance.endCollectTriangles();
		}
		pos += center;
		base.transform.position = pos;
		if (collisionFlags != 0)
		{
			collideNormal.Normalize();
			ColliderHit hit = new ColliderHit
			{
				normal = collideNormal,
				point = collidePoint
			};
			hit.controller = this;
			hit.moveDirection = pos - position;
			hit.moveLength = hit.moveDirection.magnitude;
			if (hit.moveLength <= Mathf.Epsilon)
			{
				hit.moveDirection = motion;
			}
			hit.moveDirection = hit.moveDirection.normalized;
			if (characterMotorAdvanced != null)
			{
				characterMotorAdvanced.OnKinematicColliderHit(hit);
			}
		}
		return collisionFlags;
	}

	/// <summary>
	/// res, collideNormal and collidePoint are not reset here, so they carry over between
	/// sub-steps; pos takes the last target even when all ten passes run out.
	/// </summary>
	private void moveStep(bool flyMode, ref Vector3 pos, float h, Vector3 motion, ref int iteration, ref CollisionFlags res, ref Vector3 collideNormal, ref Vector3 collidePoint)
	{
		Vector3 startPos = pos;
		Vector3 targetPos = pos + motion;
		float halfHeight = h * 0.5f;
		float halfSegment = halfHeight - radius;
		Vector3 nearestPoint = default(Vector3);
		for (int i = 0; i < 10; i++)
		{
			iteration++;
			float groundGap = -1f;
			if (!flyMode)
			{
				// A downward hit within halfHeight + stepOffset gives groundGap = distance −
				// halfHeight. With halfHeight 1, a distance of 0.8 gives −0.2, so the target rises
				// 0.2 and is flagged Below. A distance of 1.2 with stepOffset 0.3 keeps a gap of
				// 0.2 for the step-up test. groundGap stays −1 when flying or with no ground that
				// close, which turns off walking step-ups.
				Ray ray = new Ray(targetPos, new Vector3(0f, -1f, 0f));
				if (SceneBuilder.Instance.Raycast(ray, out var hitObj, 1000000f, 268435199, false, true))
				{
					if (hitObj.distance <= halfHeight + stepOffset)
					{
						groundGap = hitObj.distance - halfHeight;
						if (groundGap <= 0f)
						{
							targetPos.y -= groundGap;
							motion = targetPos - startPos;
							res = CollisionFlags.Below;
							collidePoint = hitObj.point;
							collideNormal = Vector3.up;
							groundGap = 0f;
						}
					}
				}
				else if (motion.y < 0f)
				{
					motion.y = 0f;
					targetPos = pos + motion;
					res = CollisionFlags.Below;
					collidePoint = targetPos;
					collidePoint.y -= halfHeight;
					collideNormal = Vector3.up;
				}
			}
			if (!SceneBuilder.Instance.NearestPointInTrianglesCollected(targetPos, radius + skinWidth, h + 2f * skinWidth, out nearestPoint))
			{
				break;
			}
			collidePoint = nearestPoint;
			Vector3 probeStart = startPos;
			Vector3 probeTarget = targetPos;
			// The contact is sorted by height into above the upper sphere centre, below the lower
			// one, or beside the middle, and the probe points move to that height; flags and
			// normal are mostly written while res is still None.
			if (nearestPoint.y > targetPos.y + halfSegment)
			{
				probeStart.y += halfSegment;
				probeTarget.y += halfSegment;
				if (res == CollisionFlags.None)
				{
					res |= CollisionFlags.Above;
					collideNormal = probeTarget - nearestPoint;
				}
			}
			else if (nearestPoint.y < targetPos.y - halfSegment)
			{
				probeStart.y -= halfSegment;
				probeTarget.y -= halfSegment;
				if (res == CollisionFlags.None)
				{
					res |= CollisionFlags.Below;
					collideNormal = probeTarget - nearestPoint;
				}
				else if (res == CollisionFlags.Below && nearestPoint.y < probeTarget.y - skinWidth)
				{
					collideNormal = probeTarget - nearestPoint;
				}
			}
			else
			{
				Vector3 horizontalOffset = nearestPoint - targetPos;
				horizontalOffset.y = 0f;
				if (horizontalOffset.sqrMagnitude < skinWidth * skinWidth)
				{
					motion *= 0.5f;
					targetPos = startPos + motion;
					continue;
				}
				probeStart.y += nearestPoint.y - targetPos.y;
				probeTarget.y += nearestPoint.y - targetPos.y;
				if (res == CollisionFlags.None)
				{
					res |= CollisionFlags.Sides;
					collideNormal = probeTarget - nearestPoint;
					collideNormal.y = 0f;
				}
			}
			// When the contact is no farther from the start probe than the step length, the motion
			// is halved and the pass retried instead of pushing out.
			if ((nearestPoint - probeStart).sqrMagnitude <= (targetPos - startPos).sqrMagnitude)
			{
				motion *= 0.5f;
				targetPos = startPos + motion;
				continue;
			}
			Vector3 pushDir = probeTarget - nearestPoint;
			// Penetration is how far the probe sphere overlaps the contact: radius 0.5 at distance
			// 0.3 gives 0.2, pushed out along pushDir. An overlap no larger than skinWidth counts
			// as resolved.
			float penetration = Mathf.Max(0f, radius - pushDir.magnitude);
			if (penetration <= skinWidth + Mathf.Epsilon)
			{
				break;
			}
			pushDir.Normalize();
			if (res != CollisionFlags.Above)
			{
				if (flyMode)
				{
					float stepHeight = nearestPoint.y - (targetPos.y - halfHeight);
					if (stepHeight <= stepOffset && stepHeight > radius * 0.5f && Vector3.Angle(motion, nearestPoint - targetPos) < 90f)
					{
						Vector3 origin = startPos;
						origin.y -= halfHeight - stepOffset;
						Vector3 direction = nearestPoint - targetPos;
						direction.y = 0f;
						direction.Normalize();
						if (direction.sqrMagnitude > 0.2f)
						{
							Ray ray = new Ray(origin, direction);
							if (!SceneBuilder.Instance.RaycastCollected(ray, out var _, radius + radius * 0.5f + skinWidth))
							{
								targetPos += new Vector3(0f, stepHeight, 0f);
								motion = targetPos - startPos;
								continue;
							}
						}
					}
				}
				else if (groundGap >= 0f && Vector3.Angle(motion, nearestPoint - targetPos) < 90f)
				{
					Vector3 direction2 = nearestPoint - targetPos;
					direction2.y = 0f;
					direction2.Normalize();
					if (direction2.sqrMagnitude > 0.2f)
					{
						Vector3 origin2 = targetPos;
						origin2.y -= halfHeight + groundGap - stepOffset;
						Ray ray2 = new Ray(origin2, direction2);
						if (!SceneBuilder.Instance.RaycastCollected(ray2, out var _, radius + radius * 0.5f + skinWidth))
						{
							float feetY = targetPos.y - halfHeight;
							float stepUp = nearestPoint.y - feetY;
							if (stepUp + groundGap <= stepOffset)
							{
								if (groundGap > 0f)
								{
									collideNormal.Set(0f, 1f, 0f);
								}
								Vector3 horizontal = nearestPoint - targetPos;
								horizontal.y = 0f;
								// The lift is reduced by the height of the sphere's lower surface
								// above its lowest point at horizontal distance d: radius 0.5 and
								// d 0.3 give 0.5 − sqrt(0.25 − 0.09) = 0.1.
								float sphereOffset = radius - Mathf.Sqrt(radius * radius - horizontal.sqrMagnitude);
								targetPos.y += stepUp - sphereOffset;
								motion = targetPos - startPos;
								continue;
							}
						}
					}
				}
			}
			targetPos += pushDir * penetration;
			motion = targetPos - startPos;
		}
		pos = targetPos;
	}
}
