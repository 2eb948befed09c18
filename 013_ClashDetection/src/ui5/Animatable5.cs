/*
 * Drives a one-shot or looping iTween value tween through a small state machine of Idle,
 * ReadyToStart and InProgress, with subclasses supplying the start and end values and applying
 * them. Assigning ReadyToStart, directly or by turning IsActive on, aborts an InProgress tween and
 * calls Animate, which either finishes at once for a zero duration or hands AnimationArguments to
 * iTween.ValueTo. iTween then calls AnimationStart and AnimationEnd by name on the same
 * GameObject, which move the state to InProgress and back to Idle and raise AnimationStarted and
 * AnimationFinished. Awake sets the duration and clears every event, so listeners must subscribe
 * after it.
 */
using application;
using System;
using System.Collections;
using UnityEngine;

namespace ui5
{
	#region Animatable

	/// <summary>
	/// iTween (from, to, args)
	/// </summary>
	public abstract class Animatable5 : MonoBehaviour
	{
		#region Architecture	

		public event Action AnimationStarted;
        public event Action AnimationFinished;

		protected AnimationStateEnum AnimationStateSilent { get; set; }

		/// <summary>
		/// Setting the state to ReadyToStart aborts any running animation and starts a new one.
		/// Listeners are told about the change after the abort and before the new one starts.
		/// </summary>
		public AnimationStateEnum AnimationState
		{
			get
			{
				return AnimationStateSilent;
			}
			set
			{
				if (AnimationStateSilent == value)
				{
					return;
				}

				if (value == AnimationStateEnum.ReadyToStart)
				{
					this.AbortAnimation();
				}

				var oldValue = AnimationStateSilent;

				AnimationStateSilent = value;

				if (this.AnimationStateWasChanged != null)
				{
					AnimationStateWasChanged(oldValue, AnimationStateSilent);
				}

				if (AnimationStateSilent == AnimationStateEnum.ReadyToStart)
				{
					this.Animate();
				}
			}
		}

		public event Action<AnimationStateEnum, AnimationStateEnum> AnimationStateWasChanged;

		public bool IsInTheProcessOfAnimation { get { return AnimationStateSilent == AnimationStateEnum.InProgress; } }

		public virtual void Reset()
		{
			this.AnimationStateSilent = AnimationStateEnum.Idle;
			this.AnimationStarted = null;
            this.AnimationFinished = null;
			this.AnimationStateWasChanged = null;
		}

		private bool _isActive;
		/// <summary>
		/// Turning on requests a fresh start through AnimationState; turning off only stops a tween
		/// that is already InProgress, because AbortAnimation does nothing in any other state.
		/// </summary>
		public virtual bool IsActive
		{
			get
			{
				return _isActive;
			}
			set
			{
				if (_isActive == value)
				{
					return;
				}

                _isActive = value;

				if (_isActive)
				{
					this.AnimationState = AnimationStateEnum.ReadyToStart;
				}
				else
				{
					this.AbortAnimation();
				}
			}
		}

		protected virtual void Animate()
		{
			// Unity's overloaded equality makes this true once the component has been destroyed,
			// so no tween is created for it.
			if (this == null)
			{
				return;
			}

			// A zero duration skips iTween: start and end run in the same call, so listeners get
			// AnimationStarted then AnimationFinished before Animate returns.
			if (Mathf.Approximately(this.animationTime, 0.0f))
			{
				this.AnimationStart();
				this.AnimationEnd();
				return;
			}

			iTween.ValueTo(gameObject, this.AnimationArguments);
		}

		protected virtual void AnimationStart()
		{
			SetFrom();

			AnimationState = AnimationStateEnum.InProgress;

			if (this.AnimationStarted != null)
			{
				AnimationStarted();
			}
		}

		protected void AnimationEnd()
		{
			this.AnimationEnd(true);
		}

		protected virtual void AnimationEnd(bool isRunning)
		{
			// The completion callback of a looping tween arrives with isRunning true and is
			// ignored, so the state stays InProgress; only an abort (isRunning false) or a
			// non-looping finish applies the target and returns to Idle.
			if (this.loopType != iTween.LoopType.none && isRunning)
			{
				return;
			}

			SetTarget();

			AnimationState = AnimationStateEnum.Idle;

            AnimationFinished?.Invoke();
		}

		protected virtual bool AbortAnimation()
		{
			if (!this.IsInTheProcessOfAnimation)
			{
				return false;
			}

			// Stopping first means no further iTween callbacks arrive; AnimationEnd(false) then
			// bypasses the loop check, so even a looping tween settles on its target.
			iTween.Stop(gameObject);
			this.AnimationEnd(false);
			return true;
		}

		#region AnimationStateEnum

		public enum AnimationStateEnum
		{
			Idle,
			ReadyToStart,
			InProgress
    	}

		#endregion

		#endregion

		protected virtual Hashtable AnimationArguments
		{
			get
			{
				return iTween.Hash
				(
					"from"             , this.From,
					"to"               , this.Target,
					"time"			   , this.animationTime,
					"ignoretimescale"  , true,
					"onstart"		   , this.onAnimationStartName,
					"onUpdate"		   , this.onUpdateName,
					"oncomplete"	   , this.onAnimationEndName,
					"easetype"         , this.easeType,
					"loopType"		   , this.loopType
                );
			}
		}

		/// <summary>
		/// These strings are the method names iTween sends to this GameObject for onstart and
		/// oncomplete, so renaming AnimationStart or AnimationEnd requires changing them too.
		/// </summary>
		protected string onAnimationStartName = "AnimationStart";		
		protected string onAnimationEndName   = "AnimationEnd";

		protected string onUpdateName;
		protected float defaultAnimationTime = 0.25f;
		protected float animationTime;

		protected iTween.EaseType easeType = iTween.EaseType.easeInOutQuad;
		protected iTween.LoopType loopType = iTween.LoopType.none;

		protected abstract object From { get; }
		protected abstract object Target   { get; }

		protected abstract void SetFrom();
		protected abstract void SetTarget();

		protected virtual void Awake()
		{
			this.animationTime = defaultAnimationTime;
			this.Reset();
		}
	}

	#endregion
}
