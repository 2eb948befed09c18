/*
 * Drives an Animator's hovered, toggled and passive bools from the toggle button's state, mouse
 * and accessibility callbacks. When the button toggles while visible, a two-frame counter is
 * armed, and LateUpdate keeps calling refreshRect while that counter runs.
 */
using iGUI;
using ui.common;
using UnityEngine;

public class AnimatedToggleButton : ToggleButton
{
	[Header("AnimatedToggleButton")]
	[SerializeField] private Animator animator;

	const uint RefreshFrameCount = 2;
	private uint currentRefreshFrameCount = 0;

	protected override void Awake()
	{
		base.Awake();

		currentRefreshFrameCount = 0;
		
		animator.SetBool("hovered", false);
		animator.SetBool("toggled", this.IsOn);
		animator.SetBool("passive", !this.Interactable);
		// Keeps the controller state and the bools set above when the object is disabled, instead
		// of resetting them on re-enable.
		animator.keepAnimatorControllerStateOnDisable = true;

		this.CurrentStateChanged += OnCurrentStateChanged;
		this.changeAccessibilityCallback += OnAccessibilityChanged;
		this.mouseOverCallback += OnMouseMoved;
		this.mouseOutCallback += OnMouseMoved;

		this.onHot += RefreshHovered;
		this.onMouseUp += RefreshHovered;
	}

	private void OnCurrentStateChanged(int state)
	{
		animator.SetBool("toggled", this.IsOn);

		if (this.Visible)
			currentRefreshFrameCount = RefreshFrameCount;
	}

	private void OnAccessibilityChanged(bool value)
	{
		animator.SetBool("passive", !value);
	}

	private void OnMouseMoved(iGUIElement caller)
	{
		this.RefreshHovered();
	}

	private void RefreshHovered()
	{
		animator.SetBool("hovered", this.isMouseOver);
	}

	private void LateUpdate()
	{
		if(currentRefreshFrameCount != 0)
		{
			this.refreshRect();

			// Restarting the count during a layer 0 transition keeps refreshRect running until two
			// frames after the transition ends: the count goes 2, then 1, then 0.
			if (Visible && animator.IsInTransition(0))
			{
				currentRefreshFrameCount = RefreshFrameCount;
			}
			else
			{
				--currentRefreshFrameCount;
			}
		}
	}
}
