/*
 * Drives show and hide animations for a GUI element that this component requires on the same
 * object, reacting to screen-state changes from FeaturesController. Setting OriginalState aborts
 * any running tween, stores the new state, starts a value tween from From to Target and then
 * raises OriginalStateChanged. The tween calls back by method name into AnimationStart and
 * AnimationEnd, which apply SetFrom and SetTarget, keep IsInTheProcessOfAnimation current and,
 * when HideInOriginalState is true, show the holder for the animation and hide it again once it
 * ends in the original state.
 */
using System;
using System.Collections;
using aux;
using application.logic;
using iGUI;

namespace ui.common
{
    [UnityEngine.RequireComponent(typeof(iGUIElement))]
    public abstract class Animatable : UnityEngine.MonoBehaviour
    {
        protected abstract void ProcessStateChanging(ScreensEnum from, ScreensEnum to);

        /// <summary>
        /// These strings are passed to the tween as callback method names; the defaults match the
        /// AnimationStart and AnimationEnd methods below, so renaming those methods without
        /// changing these strings would stop the callbacks.
        /// </summary>
        protected string onAnimationStartName = "AnimationStart", onAnimationEndName = "AnimationEnd", onUpdateName;
        protected const float defaultAnimationTime = 0.25f;
        protected float animationTime = defaultAnimationTime;
        protected iTweeniGUI.EaseType easeType = iTweeniGUI.EaseType.easeInOutQuad;

        protected abstract object From { get; }
        protected abstract object Target { get; }
        protected abstract void SetFrom();
        protected abstract void SetTarget();

        /// <summary>
        /// When true, the element is hidden whenever it rests in its original state and shown only
        /// while animating or away from that state.
        /// </summary>
        protected virtual bool HideInOriginalState { get { return true; } }

        public virtual bool Visible
        {
            get { return Holder.enabled; }
            set
            {
                // Skipping an unchanged value avoids calling setEnabled again for the same state.
                if (Holder.enabled == value)
                {
                    return;
                }
                Holder.setEnabled(value);
            }
        }

        public iGUIElement Holder { get; protected set; }

        protected virtual void Awake()
        {
            Holder = GetComponent<iGUIElement>();

            // The starting state mirrors current visibility: an element that starts hidden is
            // treated as being in its original state.
            if (HideInOriginalState)
            {
                _originalState = !Visible;
            }
        }

        protected virtual void OnEnable()
        {
            Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
        }

        protected virtual void OnDisable()
        {
            // Unsubscribing is skipped when no controller instance is available, so disabling does
            // not fail at that point.
            if (Singleton<FeaturesController>.Instance != null)
            {
                Singleton<FeaturesController>.Instance.CurrentStateChanged -= ProcessStateChanging;
            }
        }

        public bool IsInTheProcessOfAnimation { get; private set; }

        public event Action<bool> OriginalStateChanged;
        public event Action<bool> AnimationStarted;
        public event Action<bool> AnimationFinished;

        [System.ComponentModel.DefaultValue(false)]
        protected virtual bool _originalState { get; set; }

        public bool OriginalState
        {
            get { return _originalState; }
            set
            {
                if (_originalState == value)
                {
                    return;
                }

                // A running tween is stopped first so its end callback cannot overwrite the state
                // that is about to be applied.
                if (IsInTheProcessOfAnimation)
                {
                    AbortAnimation();
                }

                _originalState = value;
                Animate();

                if (OriginalStateChanged != null)
                {
                    OriginalStateChanged(_originalState);
                }
            }
        }

        /// <summary>
        /// Besides resetting the state, this drops every subscriber of all three events, so
        /// anything listening must subscribe again afterwards.
        /// </summary>
        public virtual void Reset()
        {
            _originalState = true;
            IsInTheProcessOfAnimation = false;
            AnimationStarted = null;
            AnimationFinished = null;
            OriginalStateChanged = null;
        }

        protected virtual void Animate()
        {
            // Unity's overloaded equality makes a destroyed component compare equal to null, so no
            // tween is started on a destroyed object.
            if (this == null)
            {
                return;
            }

            iTweeniGUI.ValueTo(gameObject, AnimationArguments);
        }

        protected virtual void AnimationStart()
        {
            SetFrom();
            IsInTheProcessOfAnimation = true;

            if (HideInOriginalState)
            {
                Visible = true;
            }

            if (AnimationStarted != null)
            {
                AnimationStarted(OriginalState);
            }
        }

        protected virtual void AnimationEnd()
        {
            SetTarget();
            IsInTheProcessOfAnimation = false;

            // The holder is hidden only when the animation ended back in the original state.
            if (HideInOriginalState && OriginalState)
            {
                Visible = false;
            }

            if (AnimationFinished != null)
            {
                AnimationFinished(OriginalState);
            }
        }

        protected virtual void AbortAnimation()
        {
            if (!IsInTheProcessOfAnimation)
            {
                return;
            }

            // After stopping the tween, AnimationEnd is run by hand so the target values, the
            // animation flag, visibility and AnimationFinished are applied as if the tween had
            // completed.
            iTweeniGUI.Stop(gameObject);
            AnimationEnd();
        }

        protected virtual Hashtable AnimationArguments
        {
            get
            {
                return iTweeniGUI.Hash(
                    "from", From,
                    "to", Target,
                    "time", animationTime,
                    "ignoretimescale", true,
                    "onstart", onAnimationStartName,
                    "onUpdate", onUpdateName,
                    "oncomplete", onAnimationEndName,
                    "easetype", easeType
                    );
            }
        }
    }
}
