// New in the build: written from its callers (AdvancedCamera's walk mode, KinematicController's collision hits).
using System;
using UnityEngine;

/// <summary>
/// Walks the camera: each frame it accelerates toward inputMoveDirection at the current movement's
/// speed, falls under gravity, jumps on inputJump while grounded, and moves through the
/// KinematicController beside it, which reports the sides that were touched. AdvancedCamera
/// switches it off in fly mode and swaps the normal and fast movement settings in as whole objects.
/// </summary>
[RequireComponent(typeof(KinematicController))]
public class CharacterMotorAdvanced : MonoBehaviour
{
	[Serializable]
	public class CharacterMotorMovement
	{
		public float maxForwardSpeed = 3.0f;
		public float maxGroundAcceleration = 30.0f;
		public float maxAirAcceleration = 20.0f;
		public float gravity = 10.0f;
		public float maxFallSpeed = 20.0f;
		public float jumpSpeed = 4.0f;

		[NonSerialized] public CollisionFlags collisionFlags;
		[NonSerialized] public Vector3 velocity;
		/// <summary>The velocity of the ground the motor stands on (zero: the scene's ground does not move).</summary>
		[NonSerialized] public Vector3 frameVelocity = Vector3.zero;
		[NonSerialized] public Vector3 hitPoint = Vector3.zero;
		[NonSerialized] public Vector3 lastHitPoint = new Vector3(Mathf.Infinity, 0, 0);
	}

	[NonSerialized] public Vector3 inputMoveDirection = Vector3.zero;
	[NonSerialized] public bool inputJump = false;

	public CharacterMotorMovement movement = new CharacterMotorMovement();

	KinematicController controller;
	bool grounded;
	Vector3 groundNormal = Vector3.zero;

	void Awake()
	{
		controller = GetComponent<KinematicController>();
	}

	void Update()
	{
		float dt = Time.deltaTime;
		if (dt <= 0f)
			return;

		Vector3 velocity = movement.velocity;
		Vector3 desired = inputMoveDirection * movement.maxForwardSpeed;
		desired.y = 0;
		Vector3 horizontal = new Vector3(velocity.x, 0, velocity.z);
		float maxChange = (grounded ? movement.maxGroundAcceleration : movement.maxAirAcceleration) * dt;
		Vector3 change = desired - horizontal;
		if (change.magnitude > maxChange)
			change = change.normalized * maxChange;
		horizontal += change;

		float vertical = velocity.y;
		if (grounded && inputJump)
			vertical = movement.jumpSpeed;
		else
			vertical = Mathf.Max(vertical - movement.gravity * dt, -movement.maxFallSpeed);
		velocity = new Vector3(horizontal.x, vertical, horizontal.z);

		Vector3 before = transform.position;
		groundNormal = Vector3.zero;
		movement.lastHitPoint = movement.hitPoint;
		movement.collisionFlags = controller.Move(velocity * dt);

		// The velocity actually achieved, so that a blocked move does not build up speed.
		Vector3 achieved = (transform.position - before) / dt;
		grounded = (movement.collisionFlags & CollisionFlags.Below) != 0 || groundNormal.y > 0.01f;
		if (grounded && achieved.y < 0)
			achieved.y = 0;
		movement.velocity = achieved;
	}

	/// <summary>
	/// KinematicController reports each hit of a move: a hit from above on a face that points up
	/// is the ground.
	/// </summary>
	public void OnKinematicColliderHit(KinematicController.ColliderHit hit)
	{
		if (hit.normal.y > 0 && hit.normal.y > groundNormal.y && hit.moveDirection.y < 0)
		{
			groundNormal = hit.normal;
			movement.hitPoint = hit.point;
		}
	}
}
