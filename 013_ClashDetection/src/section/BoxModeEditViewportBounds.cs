/*
 * Edit mode in which the user sets a sheet viewport's upper and lower bounds by dragging the faces
 * of a section box. The constructor puts the box into single-face move mode, shows the view and
 * wires the buttons. Activate builds the box over the sheet from the viewport's current bounds and
 * flies the camera to it. Every finished box update rewrites the two bound labels, Done reports
 * both bounds measured at the sheet centre, and Close unhooks everything and clears the sheet and
 * box.
 */
using System;
using UnityEngine;
using ralveto;
using vim;
using Vector3 = UnityEngine.Vector3;

namespace section
{
    public class BoxModeEditViewportBounds : IMode
    {
        private SheetEditInput inputData;
        public bool IsVisible { get { return true; } }
        public bool AllowsSheetApartFromPlaneCut { get { return true; } }
        public bool IsClearSectionVisible { get { return false; } }

        /// <summary>
        /// Both events start with empty handlers, so they can be invoked without a null check.
        /// </summary>
        public event Action OnCancel = () => { };
        public event Action<float, float> OnDone = (a, b) => { };
        private SViewPort viewport;
        private SectionBoxModel box;
        private ISectionBoxUIEditViewportBounds view;
        private Vector3 sheetCenter;

        public BoxModeEditViewportBounds(Context context, SheetEditInput inputData, SViewPort viewport)
        {
            this.inputData = inputData;
            this.viewport = viewport;
            box = context.box;
            view = context.view;
            // The sheet centre is computed once here, and every bound reading and the two-plane
            // mode use it.
            sheetCenter = SheetsHelper.GetSheetCenter(inputData.sheetDoc, viewport);
            box.SetMode(SectionBoxModel.Mode.MOVE_ONE_FACE);

            view.Show();
            Subscribe();
        }
        public void Activate()
        {
            // The bounds come back as doubles and are narrowed to float for the box.
            SheetsHelper.CalculateFiniteViewportBounds(inputData.sheetDoc, viewport, out double upperBound, out double lowerBound);

            box.CreateBoxOverSheetAndFlyCamera(inputData.sheetDoc,
                viewport, (float)upperBound, (float)lowerBound);

            box.ToggleInteractable(true);
            box.Activate2IndividualPlanesMode(sheetCenter);
        }

        public void Close()
        {
            Unsubscribe();

            // Close reverses the constructor and Activate: the box leaves two-plane mode, stops
            // taking input, and both the scene sheet and the box are emptied.
            box.ActivateNormalMoveMode();
            box.ToggleInteractable(false);
            aux.Singleton<SceneSheet>.Instance.Clear();
            box.Clear();
        }

        public void HandleClippingModeChanged()
        {
        }

        private void Subscribe()
        {
            // Unsubscribing first keeps a repeated Subscribe from attaching the handlers twice.
            Unsubscribe();

            box.OnFinishUpdate += Box_OnFinishUpdate;
            view.cancel.onClick.AddListener(HandleCancel);
            view.done.onClick.AddListener(HandleDone);
        }
        private void Unsubscribe()
        {
            box.OnFinishUpdate -= Box_OnFinishUpdate;
            view.cancel.onClick.RemoveListener(HandleCancel);
            view.done.onClick.RemoveListener(HandleDone);
        }

        private void HandleCancel()
        {
            OnCancel();
        }

        private void Box_OnFinishUpdate()
        {
            string upper = UnitsConverter.FormatLengthToString(box.GetUpperBound(sheetCenter), true);
            view.boundsUpperText.text = string.Format("Upper bound: {0}", upper);

            string lower = UnitsConverter.FormatLengthToString(box.GetLowerBound(sheetCenter), true);
            view.boundsLowerText.text = string.Format("Lower bound: {0}", lower);
        }

        private void HandleDone()
        {
            var upper = box.GetUpperBound(sheetCenter);
            var lower = box.GetLowerBound(sheetCenter);
            OnDone(upper, lower);
        }

        public void ClearCut()
        {
            box.Clear();
        }
    }
}
