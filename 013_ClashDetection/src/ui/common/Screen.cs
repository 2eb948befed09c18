/*
 * Slides a screen's holder between its laid-out position and an off-screen position chosen by
 * AnimationType, on top of the Animatable base. Start records the expanded position, and
 * minimizedPosition is recomputed whenever AnimationType changes. The base's start and finish
 * events drive the ViewWill/ViewDid hooks and block UI input while a slide runs, and becoming
 * minimized also calls ResetView. Each animated position is applied by updateHolderPosition as a
 * difference from the last recorded offset, which SetFrom seeds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using application.logic;
using aux;

namespace ui.common
{
	public class Screen : Animatable
	{
		public enum AnimationEnum
		{
			None,
			Up,
			Down,
			Left,
			Right,

			/// <summary>
			/// The callers' names for sliding in from above, from the left and from the right.
			/// </summary>
			FromUp = Up,
			FromLeft = Left,
			SLIDEFROMRIGHT = Right,

			/// <summary>
			/// The callers' fade, unboxing and back-to-full effects: this screen only slides, so they
			/// show it in place.
			/// </summary>
			ALPHA = None,
			Unboxing = None,
			BackToFull = None
		}

		/// <summary>
		/// Kept in the base's OriginalState; true makes minimizedPosition the slide target.
		/// </summary>
		virtual public bool Minimized
		{
			get
			{
				return OriginalState;
			}

			set
			{
				OriginalState = value;
			}
		}
		/// <summary>
		/// Waits delay seconds, then sets Minimized with AnimationType cleared to None, so any
		/// Animate this triggers takes its no-slide branch. Each type change fires
		/// AnimationTypeChanged, so minimizedPosition is recomputed when None is set and again when
		/// the old type is restored. Show stops this coroutine if it is still pending.
		/// </summary>
		protected virtual IEnumerator MinimizeWithDelay(float delay)
		{
			yield return new WaitForSeconds(delay);
			var lastAT = AnimationType;
			AnimationType = AnimationEnum.None;
			Minimized = true;
			AnimationType = lastAT;
		}



		protected override void Awake()
		{
			base.Awake();
			// The string names updateHolderPosition below, so renaming that method without
			// changing this string breaks the link.
			onUpdateName = "updateHolderPosition";
			AnimationStarted += (minimized) =>
			{
				if(minimized) ViewWillDisappear();
				else ViewWillAppear();
				UIHelper.IgnoreInput = true;
			};

			AnimationFinished += (minimized) =>
			{
				if(minimized) ViewDidDisappear();
				else ViewDidAppear();
				UIHelper.IgnoreInput = false;
			};

			OriginalStateChanged += (minimized) =>
			{
				if(minimized) ResetView();
			};
		}

		protected virtual void Start()
		{
			AnimationTypeChanged += (from, to) =>
			{
				// Keeps the off-screen target in step with a new slide direction; the assignment
				// below covers any type set before Start.
				minimizedPosition = MinimizedPosition;
			};
			expandedPosition = Holder.positionAndSize.position;
			minimizedPosition = MinimizedPosition;
		}
		protected virtual void ViewWillAppear() {}
		protected virtual void ViewDidAppear() {}
		protected virtual void ViewWillDisappear() {}
		protected virtual void ViewDidDisappear() {}
		protected virtual void ResetView() {}





		protected Vector2 expandedPosition;
		protected Vector2 minimizedPosition;

		[SerializeField]
		private AnimationEnum _animationType;

		protected Vector2 FromPosition
		{
			get
			{
				if(Minimized) return expandedPosition;
				else return minimizedPosition;
			}
		}
		protected Vector2 TargetPosition
		{
			get
			{
				if(!Minimized) return expandedPosition;
				else return minimizedPosition;
			}
		}
		protected override object From 
		{
			get
			{
				return FromPosition;
			}
		}
		protected override object Target
		{
			get
			{
				return TargetPosition;
			}
		}
		private Vector2 previousPosition;
		protected override void SetFrom()
		{
			Holder.setPosition(FromPosition);
			previousPosition = Holder.rect.position - Holder.baseRect.position;
		}
		protected override void SetTarget ()
		{
			Holder.setPosition (TargetPosition);
		}

		/// <summary>
		/// Off-screen spot for the current direction. Example: Up with a holder 80 high gives y =
		/// -80, just above the top edge; Right gives x = ui3ScreenWidth, just past the right edge.
		/// None returns the current position.
		/// </summary>
		protected Vector2 MinimizedPosition
		{
			get
			{
				switch(AnimationType)
				{
				case AnimationEnum.Up:
					return new Vector2(Holder.rect.x, -Holder.rect.height);
				case AnimationEnum.Down:
					return new Vector2(Holder.rect.x, aux.UnityHelpers.ui3ScreenHeight);
				case AnimationEnum.Left:
					return new Vector2(-Holder.rect.width, Holder.rect.y);
				case AnimationEnum.Right:
					return new Vector2(aux.UnityHelpers.ui3ScreenWidth, Holder.rect.y);
				}
				return Holder.rect.position;
			}
		}

		protected AnimationEnum AnimationType
		{
			get
			{
				return _animationType;
			}

			set
			{
				if(_animationType == value) return;
				var old = _animationType;
				_animationType = value;
				if(AnimationTypeChanged != null) AnimationTypeChanged(old, _animationType);
			}
		}
		protected event Action<AnimationEnum, AnimationEnum> AnimationTypeChanged;

		/// <summary>
		/// With no slide, the start and end steps run back to back with no tween in between.
		/// </summary>
		protected override void Animate()
		{
			if(AnimationType == AnimationEnum.None)
			{
				AnimationStart();
				AnimationEnd();
				return;
			}

			base.Animate();
		}

		/// <summary>
		/// Moves the holder by the change since the last call: a recorded offset of (0,0) and a
		/// position of (-40,0) move it by (-40,0), and (-40,0) becomes the new offset.
		/// </summary>
		public void updateHolderPosition(Vector2 position)
		{
			Holder.updatePositionDiff(position - previousPosition, false);
			previousPosition = Holder.rect.position - Holder.baseRect.position;
		}

		protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to) {}

		public void Show(AnimationEnum animationType)
		{
			AnimationType = animationType;
			Show();
		}

		/// <summary>
		/// Stops a pending MinimizeWithDelay so it cannot hide the screen after it has been shown.
		/// </summary>
		public virtual void Show()
		{
			StopAllCoroutines ();
			Minimized = false;
		}
	}
}
