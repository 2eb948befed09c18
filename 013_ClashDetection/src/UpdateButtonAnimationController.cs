/*
 * Drives a three-state update button: static icon, processing animation, then applied animation
 * and back to static. Animate shows the processing graphic and starts its animation; when that
 * finishes the applied graphic plays, and its end calls Reset to show the static icon. Stop
 * deactivates the processing animation.
 */
using ui5;
using UnityEngine;
using UnityEngine.UI;

public sealed class UpdateButtonAnimationController : MonoBehaviour
{
	[Header("Elements")]
	[SerializeField]
	Graphic staticElement;
	[SerializeField]
	Graphic processingElement;
	[SerializeField]
	Graphic appliedElement;
	[Header("Animations")]
	[SerializeField]
	Animatable5 processingAnimation;
	[SerializeField]
	Animatable5 appliedAnimation;
	void Start()
	{
		// Only the static graphic is shown until Animate is called.
		Reset();
		processingAnimation.AnimationFinished += () =>
		{
			staticElement.enabled = false;
			processingElement.enabled = false;
			appliedElement.enabled = true;
			appliedAnimation.IsActive = true;
		};
		appliedAnimation.AnimationFinished += () =>
		{
			appliedAnimation.IsActive = false;
			Reset();
		};
	}
	void Reset()
	{
		staticElement.enabled = true;
		processingElement.enabled = false;
		appliedElement.enabled = false;
	}
	public void Animate()
	{
		staticElement.enabled = false;
		processingElement.enabled = true;
		appliedElement.enabled = false;
		processingAnimation.IsActive = true;
	}
	public void Stop()
	{
		// Only the animation is deactivated; the graphics stay as Animate set them until a finish
		// handler or Animate changes them.
		processingAnimation.IsActive = false;
	}
}
