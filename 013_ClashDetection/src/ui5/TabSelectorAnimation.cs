/*
 * Moves Element from its current anchored position to a requested one through the base panel
 * animation, with zero duration when asked to jump instantly.
 */
using UnityEngine;

namespace ui5
{	
	public sealed class TabSelectorAnimation : PanelAnimation
	{
		protected override void Awake()
		{
			base.Awake();
		}
		
		public void AnimateTo(Vector2 position, bool instantly)
		{
			animationTime = instantly ? 0f : defaultAnimationTime;
			FromPosition = Element.anchoredPosition;
			TargetPosition = position;
			AnimationState = AnimationStateEnum.ReadyToStart;
		}
	}
}
