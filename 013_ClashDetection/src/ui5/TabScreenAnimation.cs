/*
 * Slides a newly selected tab in from one side while the previous tab slides out the other side.
 * Animate records the incoming tab, makes the current tab the outgoing one and arms the base
 * animation. The base start and finish events call the appear and disappear hooks on both tabs.
 * Positions are in screen widths: the driven value runs from FromPosition to zero and is scaled by
 * Screen.width.
 */
using UnityEngine;

namespace ui5
{
	public sealed class TabScreenAnimation : PanelAnimation
	{
		private Transform toHideOriginalParent;
		private Transform toShowOriginalParent;
		
		private AnimationEnum animationType;
		
		private ITabScreen toShowElement;
		private ITabScreen toHideElement;
		
		protected override void Awake()
		{
			base.Awake();
			// nameof keeps the stored callback name in step if updateElements is renamed.
			onUpdateName = nameof(updateElements);
		}
		
		#region Contract
		
        /// <summary>
        /// All four contract methods forward to the incoming tab only.
        /// </summary>
        public void ElementWillAppear() => toShowElement.ViewWillAppear();

        public void ElementDidAppear() => toShowElement.ViewDidAppear();
        
        public void ElementWillDisappear() => toShowElement.ViewWillDisappear();
        
		public void ElementDidDisappear() => toShowElement.ViewDidDisappear();
		
		#endregion
		
		private void WillAppear()
		{
			toShowElement.ViewWillAppear();
			if (toHideElement != null)
				toHideElement.ViewWillDisappear();
		}

		private void DidAppear()
		{
			toShowElement.ViewDidAppear();
			if (toHideElement != null)
				toHideElement.ViewDidDisappear();
		}

		public override void Reset()
		{
			base.Reset();
			AnimationStarted += WillAppear;
			AnimationFinished += DidAppear;
		}

		private void Set(ITabScreen element)
		{
			// A running animation is aborted first. Selecting the tab already shown changes
			// nothing else. The incoming tab's parent is recorded so that it can later be restored
			// when this tab is the outgoing one.
			if (AnimationState == AnimationStateEnum.InProgress)
				AbortAnimation();

			if (toShowElement == element)
				return;
			
			toHideOriginalParent = toShowOriginalParent;
			toHideElement = toShowElement;
			toShowElement = element;
			toShowOriginalParent = toShowElement.Holder.parent;
		}

		public enum AnimationEnum
		{
			LeftToRight,
			RightToLeft,
		}
		
		public void Animate(ITabScreen element, AnimationEnum animationType, bool instantly)
		{
			Set(element);

			this.animationType = animationType;
			animationTime = instantly ? 0f : defaultAnimationTime;
			AnimationState = AnimationStateEnum.ReadyToStart;
		}
		
		protected override Vector2 FromPosition => animationType == AnimationEnum.LeftToRight ? Vector2.left : Vector2.right;
		protected override Vector2 TargetPosition => Vector2.zero;
		
		/// <summary>
		/// Example for LeftToRight on a 1920-pixel screen: the incoming tab starts at x -1920 and
		/// the outgoing one at 0, both reparented under Element.
		/// </summary>
		protected override void SetFrom()
		{
			toShowElement.Holder.SetParent(Element, false);
			var pos = toShowElement.Holder.anchoredPosition;
			pos.x = this.FromPosition.x * Screen.width;
			toShowElement.Holder.anchoredPosition = pos;
	
			if (toHideElement != null)
			{
				toHideElement.Holder.SetParent(Element, false);
				pos = toHideElement.Holder.anchoredPosition;
				pos.x = this.TargetPosition.x;
				toHideElement.Holder.anchoredPosition = pos;
			}
		}
	
		protected override void SetTarget()
		{
			var pos = toShowElement.Holder.anchoredPosition;
			pos.x = TargetPosition.x;
			toShowElement.Holder.anchoredPosition = pos;
	
			if (toHideElement != null)
			{
				pos = toHideElement.Holder.anchoredPosition;
				// The outgoing tab ends one screen width on the far side (+1920 for LeftToRight)
				// and then goes back to its recorded parent.
				pos.x = -FromPosition.x * Screen.width;
				toHideElement.Holder.anchoredPosition = pos;
				toHideElement.Holder.SetParent(toHideOriginalParent, false);
			}
		}
		
		public void updateElements(Vector2 position)
		{
			var pos = toShowElement.Holder.anchoredPosition;
			pos.x = position.x * Screen.width;
			toShowElement.Holder.anchoredPosition = pos;

			if (toHideElement != null)
			{
				pos = toHideElement.Holder.anchoredPosition;
				// Offsetting by FromPosition keeps the outgoing tab exactly one screen width
				// beside the incoming one. At position -0.5 with LeftToRight they sit at -960 and
				// 960.
				pos.x = (position.x - FromPosition.x) * Screen.width;
				toHideElement.Holder.anchoredPosition = pos;
			}
		}
	}
}
