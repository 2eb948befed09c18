/*
 * Contract for a bubble placed in 3D space: visibility, position, scale animation, turning toward
 * the camera, ray hit tests with a collider multiplier, and DestorySelf.
 */
using UnityEngine;

public interface I3DIssueBubble
{
	Vector3 Position { get; }

	bool IsVisible { get; }

	void SetVisible(bool v);

	void StartScaleAnimation();

	void StopScaleAnimation();

	void SetPosition(Vector3 pos);

	void RotateOnCamera();

	void DestorySelf();

	void SetColliderMultiplier(float v);

	bool Raycast(Ray ray, out RaycastHit hit, float farClipPlane);
}
