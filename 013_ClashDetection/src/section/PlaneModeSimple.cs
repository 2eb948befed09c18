/*
 * Shared base for plane cut modes: the constructor makes the plane model interactable and
 * subscribes view buttons and sheet state handlers, and Close reverses both. The link button is
 * shown only while a sheet exists and shows whether it is linked. Derived modes add their own
 * buttons by overriding Subscribe and Unsubscribe and calling the base versions.
 */
using aux;
using System;
using UnityEngine;

namespace section
{
    public abstract class PlaneModeSimple<T> : IMode where T : IPlaneUISimple
    {
        public event Action OnTogglePlaneCube = () =>
        {
        };
        public event Action OnSomeoneSwitchedToBoxCut = () =>
        {
        };

        protected Context context { get; private set; }
        protected SectionPlaneModel plane { get; private set; }
        protected T view { get; private set; }

        public bool IsVisible => true;
        public bool AllowsSheetApartFromPlaneCut => false;
        public bool IsClearSectionVisible => true;

        protected PlaneModeSimple(Context context, T view)
        {
            this.context = context;
            plane = context.plane;
            this.view = view;

            // Close sets this back to false, so only the active plane mode can be dragged.
            plane.ToggleInteractable(true);

            Subscribe();
        }

        /// <summary>
        /// A box cut appearing raises OnSomeoneSwitchedToBoxCut, which Manager turns into a box
        /// mode.
        /// </summary>
        public void HandleClippingModeChanged()
        {
            if (SceneBuilder.IsBoxCutPresentProp.Value)
            {
                OnSomeoneSwitchedToBoxCut();
            }
        }

        /// <summary>
        /// Unlike the viewport init mode, an existing cut is kept; the control is only placed at
        /// screen center when no cut is present.
        /// </summary>
        public void Activate()
        {
            plane.ClearAndPositionCutControlAtScreenCenterIfNoCut();
        }

        public void Close()
        {
            Unsubscribe();
            plane.ToggleInteractable(false);
        }

        public void ClearCut()
        {
            plane.Clear();
        }

        protected virtual void Unsubscribe()
        {
            view.newButton.onClick.RemoveListener(HandleNew);
            view.clearButton.onClick.RemoveListener(HandleClear);
            view.togglePlaneCube.clickCallback -= HandleTogglePlaneCube;
            view.linkSheet.clickCallback -= HandleLinkSheetClick;
            plane.IsSheetExists.OnChanged -= HandleSheetExistsChanged;
            plane.IsSheetLinked.OnChanged -= HandleSheetLinkedChanged;
        }

        protected virtual void Subscribe()
        {
            // Removing first keeps a second Subscribe from adding each listener twice.
            Unsubscribe();     
            view.newButton.onClick.AddListener(HandleNew);
            view.clearButton.onClick.AddListener(HandleClear);

            view.togglePlaneCube.clickCallback += HandleTogglePlaneCube;

            view.linkSheet.clickCallback += HandleLinkSheetClick;
            plane.IsSheetExists.SetHandlerAndRefresh(HandleSheetExistsChanged);
            plane.IsSheetLinked.SetHandlerAndRefresh(HandleSheetLinkedChanged);
        }

        void HandleTogglePlaneCube()
        {
            OnTogglePlaneCube();
        }

        void HandleSheetLinkedChanged(bool isLinked)
        {
            view.linkSheet.SetState(isLinked);
        }

        void HandleSheetExistsChanged(bool exists)
        {
            view.linkSheet.gameObject.SetActive(exists);
        }

        /// <summary>
        /// A linked sheet is unlinked; otherwise the scene cut is moved back to the sheet's cut.
        /// </summary>
        void HandleLinkSheetClick()
        {
            if (plane.IsSheetLinked.Value)
            {
                plane.UnlinkSheetFromCut();
            }
            else
            {
                plane.PositionSceneCutBySheetCut();//reset
            }
        }

        void HandleNew()
        {
            plane.ClearAndPositionCutControlAtScreenCenter();
        }

        void HandleClear()
        {
            plane.Clear();
        }
    }
}
