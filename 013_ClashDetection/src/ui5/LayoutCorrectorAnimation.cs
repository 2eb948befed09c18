/*
 * Animates a LayoutCorrector's target element between its initial anchored position and the
 * corrected one. When the corrector reports a change, ApplyCorrection records the current position
 * as the start, picks the end and marks the animation ready. A restore request aborts any running
 * animation and snaps the element back. The corrector's DpiScale is kept equal to
 * RetinaSupport.uiDPIScale at Start and on every DPI change.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [RequireComponent(typeof(LayoutCorrector))]
    public sealed class LayoutCorrectorAnimation : PanelAnimation
    {
        private LayoutCorrector corrector;
        private Vector2 fromPosition;
        private Vector2 targetPosition;

        protected override void Awake()
        {
            if (Debug.isDebugBuild)
            {
                LayoutCorrector.CallInDebugModeToPreventLinkerOptimization();
            }

            base.Awake();

            // Starts idle; only ApplyCorrection moves it to ReadyToStart.
            AnimationStateSilent = AnimationStateEnum.Idle;
            corrector = GetComponent<LayoutCorrector>();
        }

        private void Start()
        {
            corrector.OnIsLayoutCorrectedWasChanged += ApplyCorrection;
            corrector.OnRestorePosition += RestorePosition;
            RetinaSupport.OnUiDPIScaleWasChanged += RefreshCorrector;

            RefreshCorrector();
        }

        private void ApplyCorrection(bool isCorrected)
        {
            if (corrector.TargetElement == null)
            {
                return;
            }

            // Overwriting Element makes the position updates inherited from PanelAnimation move
            // the corrector's target instead of this object.
            Element = corrector.TargetElement;
            fromPosition = Element.anchoredPosition;
            // Divides by DpiScale, so an AnchoredPosition of (200, 100) at scale 2 targets (100,
            // 50); when not corrected, the initial position is used instead.
            Vector2 deviceDependentPosition = corrector.AnchoredPosition/corrector.DpiScale;
            targetPosition = !isCorrected ? corrector.InitialAnchoredPositionOfTargetElement : deviceDependentPosition;

            Debug.LogFormat("************************ correct layut ui5:\n{0}, change position: {2} => {3}, isCorrected: {1}"
                , Element.FullName(), isCorrected, fromPosition, targetPosition);

            AnimationState = AnimationStateEnum.ReadyToStart;
        }

        private void RestorePosition()
        {
            if (corrector.TargetElement == null)
            {
                return;
            }

            if (IsInTheProcessOfAnimation)
            {
                AbortAnimation();
            }

            // Any running animation is aborted first so it cannot move the element after the snap.
            corrector.TargetElement.anchoredPosition = corrector.InitialAnchoredPositionOfTargetElement;

            Debug.LogFormat("---------------------- restore layut ui5:\n{0}\n{1}"
                , corrector.TargetElement.FullName(), corrector.InitialAnchoredPositionOfTargetElement);
        }

        private void RefreshCorrector()
        {
            corrector.DpiScale = RetinaSupport.uiDPIScale;
        }

        protected override Vector2 FromPosition
        {
            get
            {
                return fromPosition;
            }
        }

        protected override Vector2 TargetPosition
        {
            get
            {
                return targetPosition;
            }
        }
    }
}
