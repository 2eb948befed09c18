/*
 * Shifts an iGUI element upward on iOS so it stays visible above the touch screen keyboard,
 * animating between its original and corrected offsets. Callers set TargetElement and then write
 * Anchor with a vertical coordinate. Anchor works out a non-positive vertical offset from the
 * keyboard height, the screen height and the bottom panel, stores it as the corrected position and
 * sets Corrected. The Animatable base then moves between FromPosition and TargetPosition, calling
 * animateTargetElement by name for each step. Changing or clearing the target puts the previous
 * element back at its captured initial position.
 */
using System;
using UnityEngine;

using aux;
using application;
using application.logic;
using iGUI;
using ui.common;
using ui.screens;

namespace ui
{
    [RequireComponent(typeof(iGUIRoot))]
    public sealed class iOSLayoutCorrector : Animatable
    {
        [SerializeField]
        public bool debug;

        [NonSerialized]
        private iGUI.iGUIElement _targetElement;

        [NonSerialized]
        private UnityEngine.Vector2 initialPositionOfTargetElement = UnityEngine.Vector2.zero;
        [NonSerialized]
        private UnityEngine.Vector2 initialPositionOfTargetElementRelative = UnityEngine.Vector2.zero;

        /// <summary>
        /// Subtracted both from ui3ScreenHeight and from the bottom panel height; it can be
        /// replaced at runtime through SetTouchScreenKeyboardHeight.
        /// </summary>
        private int _touchScreenKeyboardHeight = 398;

        /// <summary>
        /// Negative infinity means no correction is stored; Anchor writes a finite value, and
        /// replacing a corrected target resets it.
        /// </summary>
        private float _anchor = float.NegativeInfinity;
        /// <summary>
        /// Coordinate given to Anchor on the first correction; later writes while already Corrected
        /// keep measuring from it, so repeated calls don't compound the shift.
        /// </summary>
        private float _initialPoint;

        private UnityEngine.Vector2 originalPositionRelative = UnityEngine.Vector2.zero;
        /// <summary>
        /// Last relative offset applied by animateTargetElement; it turns absolute animated
        /// positions into deltas.
        /// </summary>
        private UnityEngine.Vector2 previousPosition = UnityEngine.Vector2.zero;
        private UnityEngine.Vector2 correctedPositionRelative = UnityEngine.Vector2.zero;

        protected override void Awake()
        {
            base.Awake();
            // The component runs only on iPhone players unless debug is set in the inspector.
            enabled = Application.platform == RuntimePlatform.IPhonePlayer || debug;
            onUpdateName = "animateTargetElement";
            _originalState = true;
            // When a finished animation reports true, the target is cleared, which moves the
            // element back to its initial position and falls back to Holder.
            AnimationFinished += delegate(bool state)
            {
                if (state)
                {
                    TargetElement = null;
                }
            };
        }

        private void Start()
        {}

        public event Action<iGUIElement> OnTargetChanged;

        public iGUI.iGUIElement TargetElement
        {
            // Falls back to Holder when no explicit target is set.
            get { return _targetElement == null ? Holder : _targetElement; }
            set
            {
                if (_targetElement == value)
                {
                    return;
                }

                // Puts the outgoing element, or Holder, back where it was captured before
                // switching.
                if (TargetElement != null && TargetElement.positionAndSize.position != initialPositionOfTargetElement)
                {
                    TargetElement.setPosition(initialPositionOfTargetElement);
                }

                // Resets the state fields directly instead of going through the Corrected setter,
                // and drops the stored anchor and initial point.
                if (Corrected)
                {
                    _originalState = true;
                    _anchor = float.NegativeInfinity;
                    _initialPoint = 0f;
                }

                _targetElement = value;
                HeightCorrection = 0f;
                // Captures the new target's absolute position and its offset from baseRect; a null
                // target leaves both at zero.
                initialPositionOfTargetElement = _targetElement != null ? _targetElement.positionAndSize.position : UnityEngine.Vector2.zero;
                initialPositionOfTargetElementRelative = _targetElement != null ? _targetElement.rect.position - _targetElement.baseRect.position : UnityEngine.Vector2.zero;
                originalPositionRelative = initialPositionOfTargetElementRelative;
                if (OnTargetChanged != null)
                {
                    OnTargetChanged(_targetElement);
                }
            }
        }

        /// <summary>
        /// Takes the height as text; empty input is ignored, and non-numeric input is logged and
        /// ignored, so the current height is kept.
        /// </summary>
        public void SetTouchScreenKeyboardHeight(string arg)
        {
            if (string.IsNullOrEmpty(arg))
            {
                return;
            }
            var height = 0;
            if (!int.TryParse(arg, out height))
            {
                Debug.LogError("Can't parse TouchScreenKeyboardHeight: " + arg);
                return;
            }
            TouchScreenKeyboardHeight = height;
        }

        public int TouchScreenKeyboardHeight
        {
            get { return _touchScreenKeyboardHeight; }
            private set
            {
                if (_touchScreenKeyboardHeight == value)
                {
                    return;
                }
                Debug.LogFormat("keyboard height will changed: {0} => {1}", _touchScreenKeyboardHeight, value);

                _touchScreenKeyboardHeight = value;
            }
        }


        private float MaxCorrection
		{
			get
			{
				// Bottom panel height, or 0 when it is hidden, minus the keyboard height; Anchor
				// never lets its offset fall below this before HeightCorrection is applied. For
				// example a 100-unit panel and a 398 keyboard give -298.
				return (Singleton<BottomPanel>.Instance.Visible ? Singleton<BottomPanel>.Instance.Holder.rect.height : 0f)
					- TouchScreenKeyboardHeight;
			}
		}

        public float HeightCorrection { get; set; }

        public float AnchorRelative { get { return _anchor; } }

		public float Anchor
		{
			set 
			{
				// Holder is measured by its rect and any other target by its baseRect, so the
				// stored anchor is relative to that origin.
				var base_diff_y = TargetElement == Holder ? TargetElement.rect.y : TargetElement.baseRect.y;

				var anchor = value - base_diff_y;
				// Vertical middle of the area left above the keyboard.
				var screen_center = (UnityHelpers.ui3ScreenHeight - TouchScreenKeyboardHeight) * .5f;

				if (!Corrected)
				{
					//
					// saving initial offset for further correction
					//
					_initialPoint = value;
				}

				// With screen height 1024, keyboard 398 and a hidden panel, screen_center is 313.
				// An initial point of 500 gives -187, which the clamp against -398 and the Min
				// with 0 both keep. An initial point of 200 gives 113, which Min turns into 0, and
				// the setter returns.
				var diff_correction = screen_center - _initialPoint;

                // HeightCorrection is subtracted after the clamp, so it can push the offset below
                // MaxCorrection.
                diff_correction = Mathf.Max(diff_correction, MaxCorrection) - HeightCorrection;
				// Positive offsets are cut to 0, so an element already above the centre of the
				// free area is left where it is.
				diff_correction = Mathf.Min(diff_correction, 0f);

                if (Mathf.Approximately(diff_correction, 0f)
					&& !IsInTheProcessOfAnimation)
				{
					//
					// no need to do anything
					//
					return;
				}

				_anchor = anchor;

                // A new anchor during an animation only aborts it and keeps the new _anchor; the
                // offset isn't stored until the next write.
                if (IsInTheProcessOfAnimation)
                {
                    AbortAnimation();
                    return;
                }

				// When already corrected, the current corrected offset becomes the starting point,
				// so the animation runs from where the element sits now.
				if (Corrected)
				{
					originalPositionRelative = correctedPositionRelative;
				}

				// Only the vertical offset is replaced; x is kept from the starting position.
				correctedPositionRelative.Set(originalPositionRelative.x, diff_correction); 
				
				// Forcing the base field back to original first means the following Corrected =
				// true moves from original to corrected again, even when it was already corrected.
				if (Corrected)
				{
					_originalState = true;
				}
				Corrected = true;
			}
		}

		private void Restore()
		{
			if (float.IsNegativeInfinity(AnchorRelative))
			{               
                if (!IsInTheProcessOfAnimation)
                {
				    TargetElement = null;
                }
				return;
			}

			_anchor = float.NegativeInfinity;
			originalPositionRelative = initialPositionOfTargetElementRelative;
			Corrected = false;
		}

		/// <summary>
		/// updatePositionDiff moves by a delta, so each step is the animated position minus the
		/// last applied offset, which is then read back from the element.
		/// </summary>
		public void animateTargetElement(UnityEngine.Vector2 position)
		{
			TargetElement.updatePositionDiff(position - previousPosition, false);
			previousPosition = TargetElement.rect.position - TargetElement.baseRect.position;
            
        }

        protected override bool HideInOriginalState
        {
            get { return false; }
        }


        public bool Corrected
        {
            get { return !OriginalState; }
            set { OriginalState = !value; }
        }

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
        }

        /// <summary>
        /// Start and end swap with Corrected: when corrected the animation runs from original to
        /// corrected, otherwise back again.
        /// </summary>
        private UnityEngine.Vector2 FromPosition
        {
            get
            {
                return Corrected ? originalPositionRelative : correctedPositionRelative;
            }
        }

        private UnityEngine.Vector2 TargetPosition
        {
            get
            {
                return Corrected ? correctedPositionRelative : originalPositionRelative;
            }
        }

        protected override object From
        {
            get { return FromPosition; }
        }

        protected override object Target
        {
            get { return TargetPosition; }
        }

        /// <summary>
        /// Snaps to the start position and resets previousPosition, so the first
        /// animateTargetElement delta is measured from there.
        /// </summary>
        protected override void SetFrom()
        {
            TargetElement.setPosition(FromPosition);
            previousPosition = TargetElement.rect.position - TargetElement.baseRect.position;
        }

        protected override void SetTarget()
        {
            TargetElement.setPosition(TargetPosition);
        }
    }
}
