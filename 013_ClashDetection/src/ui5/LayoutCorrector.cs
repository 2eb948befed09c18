// New in the build: written from its caller (LayoutCorrectorAnimation) and its iGUI sibling ui.iOSLayoutCorrector.
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ui5
{
    /// <summary>
    /// Lifts TargetElement while the touch-screen keyboard covers the selected uGUI control. The
    /// native keyboard plug-in reports the keyboard's height in device pixels (0 when it hides)
    /// through SetTouchScreenKeyboardHeight, as it does for ui.iOSLayoutCorrector. The correction
    /// is announced, and LayoutCorrectorAnimation moves the target to AnchoredPosition.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class LayoutCorrector : MonoBehaviour
    {
        [SerializeField]
        private RectTransform targetElement;

        private int keyboardHeight;
        private readonly Vector3[] corners = new Vector3[4];

        public event Action<bool> OnIsLayoutCorrectedWasChanged;
        public event Action OnRestorePosition;

        public RectTransform TargetElement
        {
            get { return targetElement; }
        }

        public Vector2 InitialAnchoredPositionOfTargetElement { get; private set; }

        /// <summary>
        /// The corrected position of the target in device pixels.
        /// </summary>
        public Vector2 AnchoredPosition { get; private set; }

        public float DpiScale { get; set; } = 1f;

        public bool IsLayoutCorrected { get; private set; }

        /// <summary>
        /// Names the methods that only native code calls, so the player's linker keeps them.
        /// </summary>
        public static void CallInDebugModeToPreventLinkerOptimization()
        {
            Action<LayoutCorrector, string> keep = (corrector, height) => corrector.SetTouchScreenKeyboardHeight(height);
            keep.GetHashCode();
        }

        private void Awake()
        {
            if (targetElement != null)
                InitialAnchoredPositionOfTargetElement = targetElement.anchoredPosition;
        }

        public void SetTouchScreenKeyboardHeight(string arg)
        {
            int height;
            if (!int.TryParse(arg, out height))
            {
                Debug.LogError("Can't parse TouchScreenKeyboardHeight: " + arg);
                return;
            }
            keyboardHeight = height;
            Refresh();
        }

        /// <summary>
        /// The target rises by as much as the keyboard covers the selected control; with nothing
        /// covered it goes back to its initial position.
        /// </summary>
        private void Refresh()
        {
            var overlap = KeyboardOverlap();
            var corrected = overlap > 0f;
            if (corrected)
                AnchoredPosition = InitialAnchoredPositionOfTargetElement * DpiScale + new Vector2(0f, overlap);

            if (!corrected && !IsLayoutCorrected)
                return;

            IsLayoutCorrected = corrected;
            if (OnIsLayoutCorrectedWasChanged != null)
                OnIsLayoutCorrectedWasChanged(corrected);
        }

        /// <summary>
        /// Screen pixels between the selected control's bottom and the keyboard's top (overlay
        /// canvases place world corners in screen pixels).
        /// </summary>
        private float KeyboardOverlap()
        {
            if (keyboardHeight <= 0 || EventSystem.current == null)
                return 0f;
            var selected = EventSystem.current.currentSelectedGameObject;
            var rect = selected != null ? selected.transform as RectTransform : null;
            if (rect == null)
                return 0f;
            rect.GetWorldCorners(corners);
            return Mathf.Max(0f, keyboardHeight - corners[0].y);
        }

        private void OnDisable()
        {
            if (!IsLayoutCorrected)
                return;
            IsLayoutCorrected = false;
            if (OnRestorePosition != null)
                OnRestorePosition();
        }
    }
}
