/*
 * Stretches each Shrinker child of a vertical iGUIContainer by an equal share of the spare inner
 * height, never below its minimalSize. Initialize sorts every child, enabled or not, into
 * shrinkers and fixed-height others. Resolution, language and UI scale changes only set
 * doesNeedToRearange, and Update then runs a single Rearange on a frame when the container is
 * visible. In the editor outside play mode, no events are subscribed.
 */
using System;

using UnityEngine;
using System.Collections;
using Daltalia.Localization;
using iGUI;
using System.Collections.Generic;


namespace ui.common
{
    [ExecuteInEditMode]
    [RequireComponent(typeof(iGUIContainer))]
    public sealed class ShrinkVerticalGroup : MonoBehaviour
    {
        iGUIContainer Holder;

        private void Awake()
        {
            Holder = GetComponent<iGUIContainer>();
            Holder.layout = iGUILayout.Vertical;
        }

        /// <summary>
        /// Children are listed at once, and the first layout is requested after half a second of
        /// real time, whatever the height is by then.
        /// </summary>
        private IEnumerator Start()
        {
            Initialize();

            yield return new WaitForSecondsRealtime(0.5f);
            FireRequestToRearange();
        }

        List<Shrinker> shrinkers = new List<Shrinker>();
        List<iGUIElement> nonShrinkers = new List<iGUIElement>();

        /// <summary>
        /// Disabled children are listed too, so the height of a disabled fixed child still counts
        /// against the shared space.
        /// </summary>
        private void Initialize()
        {
            shrinkers.Clear();
            nonShrinkers.Clear();
            foreach (var element in Holder.items)
            {
                var shrink = element.GetComponent<Shrinker>();
                if (shrink != null)
                    shrinkers.Add(shrink);
                else
                    nonShrinkers.Add(element);
            }
        }

        private void OnEnable()
        {
            if (Application.isEditor && !Application.isPlaying)
                return;
            Events.Subscribe<ResolutionChange>(HandlerResolutionWasChanged);
            LocalizationImpl.Instance.OnLanguageWasChanged += FireRequestToRearange;
            RetinaSupport.OnUiDPIScaleWasChanged += FireRequestToRearange;
        }


        private void OnDisable()
        {
            if (Application.isEditor && !Application.isPlaying)
                return;

            Events.Unsubscribe<ResolutionChange>(HandlerResolutionWasChanged);
            if (LocalizationImpl.Instance != null)
                LocalizationImpl.Instance.OnLanguageWasChanged -= FireRequestToRearange;
            RetinaSupport.OnUiDPIScaleWasChanged -= FireRequestToRearange;
        }


        private void HandlerResolutionWasChanged(ResolutionChange e)
        {
            FireRequestToRearange();
        }

        bool doesNeedToRearange = false;

        private void FireRequestToRearange()
        {
            doesNeedToRearange = true;
        }

        /// <summary>
        /// Requests made while the container is hidden wait until it is visible again.
        /// </summary>
        private void Update()
        {
            if (!iGUIHelper.IsVisible(Holder))
                return;

            if (doesNeedToRearange)
            {
                Rearange();
                doesNeedToRearange = false;
            }
        }

        /// <summary>
        /// Example: an inner height of 400 after top and bottom padding, shrinker minimums 50 and
        /// 50, and fixed children 100 tall give an extra 200, so each shrinker is resized to 150. A
        /// negative extra leaves every shrinker at its minimum.
        /// </summary>
        [ContextMenu("Rearange")]
        private void Rearange()
        {
            if (!Application.isEditor || Application.isPlaying)
                Holder.refreshRect();

            if (shrinkers == null || shrinkers.Count == 0)
                return;


            var shrinkersMinHeight = 0.0f;
            foreach (var item in shrinkers)
                shrinkersMinHeight += item.minimalSize.y;

            var nonShrinkersHeight = 0.0f;
            foreach (var item in nonShrinkers)
                nonShrinkersHeight += item.positionAndSize.height;

            var shrinkedHeight = shrinkersMinHeight + nonShrinkersHeight;

            var extraHeight = Holder.rect.height - Holder.padding.top - Holder.padding.bottom - shrinkedHeight;
            var shrinkerExtraHeight = extraHeight > 0.0f ? extraHeight / shrinkers.Count : 0.0f;

            foreach (var item in shrinkers)
            {
                var shrinkerSize = item.minimalSize;
                shrinkerSize.y += shrinkerExtraHeight;
                item.Resize(shrinkerSize);
            }

            var layoutedHeight = nonShrinkersHeight;
            foreach (var item in shrinkers)
                layoutedHeight += item.Holder.positionAndSize.height;

            if (!Application.isEditor || Application.isPlaying)
                Holder.refreshRect();
        }

        /// <summary>
        /// Re-lists the children on every validation, so inspector changes to the child set are
        /// picked up before the flagged rearrangement.
        /// </summary>
        private void OnValidate()
        {
            if (Holder == null)
                Awake();

            Initialize();
            if (!Application.isPlaying)
                FireRequestToRearange();
        }
    }
}
