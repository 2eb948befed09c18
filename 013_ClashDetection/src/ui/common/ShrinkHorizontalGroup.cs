/*
 * Gives the Shrinker children of a horizontal iGUIContainer an equal share of the width left over,
 * never less than each one's minimalSize. CatalogizeItems sorts enabled children into shrinkers
 * and fixed-width others. Resolution, ticket, language and UI scale events only set
 * doesNeedToRearange, and Update then runs a single Rearange on a frame when the container is
 * visible. In the editor outside play mode, no events are subscribed, and OnValidate sets the
 * request instead.
 */
using System;

using UnityEngine;
using System.Collections;
using Daltalia.Localization;
using iGUI;
using System.Collections.Generic;
using aux;

namespace ui.common
{
    [ExecuteInEditMode]
    [RequireComponent(typeof(iGUIContainer))]
    public sealed class ShrinkHorizontalGroup : MonoBehaviour
    {
        iGUIContainer Holder;

        private void Awake()
        {
            Holder = GetComponent<iGUIContainer>();
            Holder.layout = iGUILayout.Horizontal;
        }

        /// <summary>
        /// After half a second of real time the children are listed, and a first layout is
        /// requested only if the working width is positive by then.
        /// </summary>
        private IEnumerator Start()
        {
            yield return new WaitForSecondsRealtime(0.5f);
            CatalogizeItems();
            if(WorkingWidth > 0.0f) FireRequestToRearange();
        }

        List<Shrinker> shrinkers = new List<Shrinker>();
        List<iGUIElement> nonShrinkers = new List<iGUIElement>();

        /// <summary>
        /// Only elements enabled when this runs are listed. Children added or enabled later are not
        /// picked up until it runs again.
        /// </summary>
        private void CatalogizeItems()
        {
            shrinkers.Clear();
            nonShrinkers.Clear();
            foreach (var element in Holder.items)
            {
                if (!element.enabled)
                    continue;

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
            aux.Singleton<RevisionControl>.Instance.TicketChanged += HandlerTicketWasChanged;
            LocalizationImpl.Instance.OnLanguageWasChanged += FireRequestToRearange;
            RetinaSupport.OnUiDPIScaleWasChanged += FireRequestToRearange;
        }


        private void OnDisable()
        {
            if (Application.isEditor && !Application.isPlaying)
                return;

            Events.Unsubscribe<ResolutionChange>(HandlerResolutionWasChanged);
            if (aux.Singleton<RevisionControl>.Instance != null)
                aux.Singleton<RevisionControl>.Instance.TicketChanged -= HandlerTicketWasChanged;
            if(LocalizationImpl.Instance != null)
                LocalizationImpl.Instance.OnLanguageWasChanged -= FireRequestToRearange;
            RetinaSupport.OnUiDPIScaleWasChanged -= FireRequestToRearange;
        }


        private void HandlerResolutionWasChanged(ResolutionChange e)
        {
            FireRequestToRearange();
        }

        private void HandlerTicketWasChanged(amazon.lib.ITicket ticket)
        {
            FireRequestToRearange();
        }

        bool doesNeedToRearange = false;

        private void FireRequestToRearange()
        {
            doesNeedToRearange = true;
        }

        /// <summary>
        /// Requests made while the container is hidden wait until it is visible. A negative working
        /// width, padding wider than the rect, re-requests the layout every frame until it becomes
        /// non-negative.
        /// </summary>
        private void Update()
        {
            if(!iGUIHelper.IsVisible(Holder))
                return;

            if (doesNeedToRearange)
            {
                Rearange();
                doesNeedToRearange = false;
            }

            if(WorkingWidth < 0.0f) FireRequestToRearange();
        }

        float WorkingWidth { get { return Holder.rect.width - Holder.padding.left - Holder.padding.right; } }

        /// <summary>
        /// Example: working width 500, shrinker minimums 100 and 100, and fixed children 150 wide
        /// give an extra 150, so each shrinker is resized to 175. If the fixed widths and minimums
        /// already exceed the working width, every shrinker stays at its minimum. The container
        /// rect is refreshed before measuring and after resizing, except in the editor outside play
        /// mode.
        /// </summary>
        [ContextMenu("Rearange")]
        private void Rearange()
        {
            if (!Application.isEditor || Application.isPlaying)
                Holder.refreshRect();

            if (shrinkers == null || shrinkers.Count == 0)
                return;

            var shrinkersMinWidth = 0.0f;
            foreach (var item in shrinkers)
                shrinkersMinWidth += item.minimalSize.x;

            var nonShrinkersWidth = 0.0f;
            foreach (var item in nonShrinkers)
                nonShrinkersWidth += item.positionAndSize.width;

            var shrinkedWidth = shrinkersMinWidth + nonShrinkersWidth;

            var extraWidth = WorkingWidth - shrinkedWidth;
            var shrinkerExtraWidth = extraWidth > 0.0f ? extraWidth / shrinkers.Count : 0.0f;

            foreach (var item in shrinkers)
            {
                var shrinkerSize = item.minimalSize;
                shrinkerSize.x += shrinkerExtraWidth;
                item.Resize(shrinkerSize);
            }

            var layoutedWidth = nonShrinkersWidth;
            foreach (var item in shrinkers)
                layoutedWidth += item.Holder.positionAndSize.width;

            if (!Application.isEditor || Application.isPlaying)
                Holder.refreshRect();
        }

        /// <summary>
        /// If Holder was never set, this runs Awake and the cataloguing first. Outside play mode it
        /// then flags a rearrangement for the next Update.
        /// </summary>
        private void OnValidate()
        {
            if (Holder == null)
            {
                Awake();
                CatalogizeItems();
            }
            if (!Application.isPlaying)
                FireRequestToRearange();
        }
    }
}
