/*
 * Drives a screen that slides its first child between the position it had in Awake and an
 * off-screen position chosen by AnimationType. Changing IsMinimized arms the animation and raises
 * MinimizedWasChanged. The animation's start and finish are routed to the ViewWill/ViewDid Appear
 * and Disappear hooks, depending on the target state. While enabled, the screen listens for
 * FeaturesController state changes and passes them to ProcessStateChanging, which subclasses
 * implement.
 */
namespace ui5 {
	using System.Collections;
	using UnityEngine;
	using application.logic;
	using aux;

	[RequireComponent(typeof(Canvas))]
	public abstract class Screen5 : PanelAnimation {
		public bool IsVisible {
			get { return Canvas.enabled; }
			private set { Canvas.enabled = value; }
		}

		public virtual bool IsMinimized {
			get { return _isMinimized; }
			// Setting the current value again does nothing, so no animation is armed and no event
			// fires.
			set { if (_isMinimized == value) return;
				_isMinimized = value;
				AnimationState = AnimationStateEnum.ReadyToStart;
				MinimizedWasChanged?.Invoke(_isMinimized);
			}
		}
		public event System.Action<bool> MinimizedWasChanged;

		/// <summary>
		/// A screen counts as minimized until it is shown for the first time.
		/// </summary>
		private bool _isMinimized = true;

		private UnityEngine.Vector2 expandedPosition;
		private UnityEngine.Vector2 minimizedPosition;

		[SerializeField]
		private AnimationEnum _animationType;
		protected bool forceHideOnStart = true;


		public enum AnimationEnum { None, Up, Down, Left, Right }
		protected AnimationEnum InitialAnimationType { get; private set; }
		protected AnimationEnum AnimationType {
			get { return _animationType; }
			set {
				if (_animationType == value) return;
				var from = _animationType;
				_animationType = value;
				AnimationTypeChanged?.Invoke(from, _animationType);
			}

		}
		protected event System.Action<AnimationEnum, AnimationEnum> AnimationTypeChanged;


		/// <summary>
		/// Moves the element a full screen away along the chosen axis while keeping the other
		/// coordinate. Up with a screen 1080 high gives y = 1080. None returns the current
		/// position, so there is nothing to move.
		/// </summary>
		protected UnityEngine.Vector2 MinimizedPosition {
			get {
				switch (AnimationType) {
					case AnimationEnum.Up:
						return new UnityEngine.Vector2(Element.anchoredPosition.x, UnityEngine.Screen.height);
					case AnimationEnum.Down:
						return new UnityEngine.Vector2(Element.anchoredPosition.x, -UnityEngine.Screen.height);
					case AnimationEnum.Left:
						return new UnityEngine.Vector2(-UnityEngine.Screen.width, Element.anchoredPosition.y);
					case AnimationEnum.Right:
						return new UnityEngine.Vector2(UnityEngine.Screen.width, Element.anchoredPosition.y);
				}
				return Element.anchoredPosition;
			}
		}

		protected override void Awake () {
			base.Awake();

			// The first child must exist, and its anchored position at Awake is taken as the
			// expanded position.
			Element = transform.GetChild (0) as RectTransform;
			InitialAnimationType = _animationType;
			expandedPosition = Element.anchoredPosition;
			minimizedPosition = this.MinimizedPosition;
			// Keeps the cached minimized position in step with the current animation direction.
			this.AnimationTypeChanged += (from, to) => {
				minimizedPosition = this.MinimizedPosition;
			};
			AnimationStarted += () => {
				if (!IsMinimized) {
					ViewWillAppear();
				} else {
					ViewWillDisappear();
				}
			};
			AnimationFinished += () => {
				if (!IsMinimized) {
					ViewDidAppear();
				} else {
					ViewDidDisappear();
				}
			};
			// Every minimize also resets the view, including one that happens after a delay.
			MinimizedWasChanged += (bool minimized) => {
				if (minimized) {
					ResetView();
				}
			};
		}

		protected virtual void Start () {
			if (forceHideOnStart) {
				this.IsVisible = false;
				// Hides the screen without going through IsMinimized, so Start fires no event and
				// arms no animation.
				_isMinimized = !this.IsVisible;
				PixelPerfect = this.IsVisible;
			}
		}

		protected virtual void OnEnable() {
			Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
		}

		protected virtual void OnDisable() {
			// Unsubscribes only while a FeaturesController instance is still available.
			if (Singleton<FeaturesController>.Instance != null) {
				Singleton<FeaturesController>.Instance.CurrentStateChanged -= ProcessStateChanging;
			}
		}

		protected virtual void ViewWillAppear() {
			HelperV5.HackRefreshCanvasPixelPerfect(Canvas);
		}

		protected virtual void ViewDidAppear() {

		}

		protected virtual void ViewWillDisappear() {

		}
		protected virtual void ViewDidDisappear() {

		}

		protected virtual void ResetView() {

		}

		public override void Reset() {
			base.Reset();
			// Each call adds another pair of handlers. During an animation, input is ignored and
			// the canvas is shown, and at the end the canvas is hidden again if the screen is
			// minimized.
			AnimationStarted += () => {
				UIHelper.IgnoreInput = true;
				IsVisible = true;
			};

			AnimationFinished += () => {
				UIHelper.IgnoreInput = false;
				if (IsMinimized) IsVisible = false;
			};
		}

		/// <summary>
		/// Minimizing goes from the expanded position to the minimized one, and expanding goes the
		/// other way.
		/// </summary>
		protected override UnityEngine.Vector2 FromPosition {get { return IsMinimized? expandedPosition : minimizedPosition; } }
		protected override UnityEngine.Vector2 TargetPosition { get {return !IsMinimized? expandedPosition : minimizedPosition; } }

		protected override void Animate () {
			// With no direction, start and end fire at once, so the appear and disappear hooks
			// still run without any movement.
			if (AnimationType == AnimationEnum.None) {
				AnimationStart();
				AnimationEnd();
			} else base.Animate ();
		}
		protected abstract void ProcessStateChanging(ScreensEnum from, ScreensEnum to);

		protected virtual IEnumerator MinimizeWithDelay(float delay) {
			yield return new WaitForSeconds(delay);

			// Switches AnimationType to None around the IsMinimized change and restores it
			// afterwards. Each switch raises AnimationTypeChanged, so minimizedPosition is
			// recomputed both times.
			var afterUpadteType = AnimationType;
			AnimationType = AnimationEnum.None;
			IsMinimized = true;
			AnimationType = afterUpadteType;
		}

	}
}
