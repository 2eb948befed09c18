/*
 * First step of placing a sheet in 3D: the user positions a fresh plane cut and confirms it. Done
 * is clickable only while a plane cut exists, and Done passes the scene's clipping plane to
 * Manager, which moves on to the viewport position step. Cancel, or a box cut appearing, returns
 * to the sheet screen through OnCancel.
 */
using aux;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace section
{
    public class PlaneModeViewportInit : IMode
    {
        public event Action<Plane> OnDone = a => { };
        public event Action OnCancel = () => { };

        public bool AllowsSheetApartFromPlaneCut => false;
        public bool IsClearSectionVisible => false;

        protected Context context { get; private set; }
        protected SectionPlaneModel plane { get; private set; }
        protected IPlaneUIViewportInit view { get; private set; }

        public bool IsVisible => true;

        public PlaneModeViewportInit(Context context)
        {
            this.context = context;
            plane = context.plane;
            view = context.view;

            plane.ToggleInteractable(true);

            Subscribe();
            view.Show();
        }

        /// <summary>
        /// Always starts from a cleared cut centered on screen, even if a cut was present before.
        /// </summary>
        public void Activate()
        {
            plane.ClearAndPositionCutControlAtScreenCenter();
        }

        public void Close()
        {
            Unsubscribe();
            plane.ToggleInteractable(false);
        }

        public void HandleClippingModeChanged()
        {
            if (SceneBuilder.IsBoxCutPresentProp.Value)
            {
                // The flow needs a plane cut, so a switch to a box cut aborts it like Cancel.
                OnCancel();
            }
        }

        void Subscribe()
        {
            // Keeps Done enabled only while a plane cut exists.
            SceneBuilder.IsPlaneCutPresentProp.SetHandlerAndRefresh(HandleCutExistChanged);
            view.done.onClick.AddListener(HandleDone);
            view.cancel.onClick.AddListener(HandleCancel);
            view.reset.onClick.AddListener(HandleReset);
        }

        void Unsubscribe()
        {
            SceneBuilder.IsPlaneCutPresentProp.OnChanged -= HandleCutExistChanged;
            view.done.onClick.RemoveListener(HandleDone);
            view.cancel.onClick.RemoveListener(HandleCancel);
            view.reset.onClick.RemoveListener(HandleReset);


        }

        void HandleCutExistChanged(bool exist)
        {
            view.done.interactable = exist;
        }

        void HandleReset()
        {
            plane.ClearAndPositionCutControlAtScreenCenter();
        }

        void HandleDone()
        {
            // Checked again, so a click arriving after the cut vanished does nothing.
            if (SceneBuilder.IsPlaneCutPresentProp.Value)
            {
                OnDone(SceneBuilder.Instance.ClippingPlane);
            }
        }

        void HandleCancel()
        {
            OnCancel();
        }

        public void ClearCut()
        {
            plane.Clear();
        }
    }
}
