/*
 * Edit mode that places a sheet in the scene on a section plane so the user can position a
 * viewport. It is built either from an existing viewport, whose plane and point are applied to the
 * section plane, or from a cut plane, from which Activate estimates a new viewport off the current
 * view. Activate also creates the scene sheet and its outline when they are missing and puts the
 * sheet into reposition mode. Done writes the user's sheet offset back into the viewport's crop
 * box and reports a scene entity id. Close keeps the sheet only after Done.
 */
using System;
using UnityEngine;
using ralveto;
using vim;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using aux;

namespace section
{
    public class PlaneModeViewportPosition : IMode
    {
        public bool IsVisible { get { return true; } }
        public bool AllowsSheetApartFromPlaneCut { get { return false; } }
        public bool IsClearSectionVisible { get { return false; } }
        public event Action<SheetEditInput, SViewPort, ralveto.Project.Props5.EntityID> OnDone = (a, b, c) => { };
        public event Action<SheetEditInput> OnCancel = (a) => { };

        protected Context context { get; private set; }

        protected SectionPlaneModel plane { get; private set; }
        protected IPlaneUIViewportPosition view { get; private set; }
        private SViewPort viewport;
        private Vector2 sheetSizeLessOne;
        private SheetEditInput input;
        private ralveto.Project.Sheet sheetDoc;
        private AllTrueProps doneActive;
        private Plane cutPlane;

        /// <summary>
        /// Each constructor sets only one of viewport and cutPlane; Activate checks viewport for
        /// null to choose between estimating a new viewport and reusing the given one.
        /// </summary>
        public PlaneModeViewportPosition(Context context, SheetEditInput input, SViewPort viewportData)
        {
            viewport = viewportData;
            Init(context, input);
        }
        public PlaneModeViewportPosition(Context context, SheetEditInput input, Plane cutPlane)
        {
            this.cutPlane = cutPlane;
            Init(context, input);
        }

        private void Init(Context context, SheetEditInput input)
        {
            this.context = context;
            this.plane = context.plane;
            this.view = context.view;
            this.input = input;
            this.sheetDoc = input.sheetDoc;

            Subscribe();
        }

        public void Activate()
        {
            // Normalises the sheet size so its longer side is 1; for example, 420 by 297 becomes 1
            // by about 0.707. That size serves as the default outline.
            float maxsize = Mathf.Max(input.size.x, input.size.y);
            sheetSizeLessOne = input.size / maxsize;

            // A missing scene sheet is created from the sheet's name and UUID before the outline
            // is read.
            if (sheetDoc.sheet == null)
            {
                var sheet = vim.SSheet.Create(aux.ProjectHelper.Name(sheetDoc), sheetDoc.UUID);
                sheetDoc.UpdateSSheet(sheet);
            }

            if (sheetDoc.sheet.outline == null)
            {
                sheetDoc.sheet.outline = new BoundingBox2
                {
                    minPt = Vector2.zero.ToVimVector2d(),
                    maxPt = sheetSizeLessOne.ToVimVector2d()
                };
            }

            var outline = sheetDoc.sheet.outline;
            // Rect takes a position and a size, so the size is maxPt minus minPt.
            var outlineRect = new Rect(outline.minPt.ToVector2(), outline.maxPt.ToVector2() - outline.minPt.ToVector2());

            if (viewport == null)
            {
                // Without a viewport, one is estimated from the sheet, the port UV, the outline
                // and the cut plane.
                viewport = SheetsHelper.EstimateSheetPortFromCurentView(sheetDoc, input.portUV, outlineRect, cutPlane);
            }
            else
            {
                SheetsHelper.GetSheetPlaneExtended(sheetDoc, viewport, out Plane sectionPlane, out Vector3 sectionPoint);
                plane.SetSectionPlane(sectionPlane, sectionPoint);
            }

            plane.SetSheetWithReposition(sheetDoc, viewport, true);

            plane.ToggleInteractable(true);
            view.Show();
        }

        public void Close()
        {
            Unsubscribe();

            plane.DisableSheetRepositionMode();
            plane.ToggleInteractable(false);

            if (clearSheetOnExit)
            {
                plane.ClearSheet();
            }
        }

        private bool clearSheetOnExit = true;

        private void Subscribe()
        {
            Unsubscribe();

            // The Done button's interactable state follows doneActive, which is built from the
            // scene's plane-cut prop and the plane's sheet-exists prop.
            doneActive = new AllTrueProps(SceneBuilder.IsPlaneCutPresentProp, plane.IsSheetExists);
            doneActive.SetHandlerAndRefresh(HandleDoneActiveChange);
            view.done.onClick.AddListener(HandleDone);
            view.cancel.onClick.AddListener(HandleCancel);
        }
        private void HandleDoneActiveChange(bool active)
        {
            view.done.interactable = active;
        }

        private void Unsubscribe()
        {
            // doneActive is set to null after unsubscribing, so a second Unsubscribe, including
            // the one at the start of Subscribe, skips this block.
            if (doneActive != null)
            {
                doneActive.OnChanged -= HandleDoneActiveChange;
                doneActive.UnsubscribeAndClear(false);
                doneActive = null;
            }

            view.done.onClick.RemoveListener(HandleDone);
            view.cancel.onClick.RemoveListener(HandleCancel);
        }

        private void HandleDone()
        {
            // The crop box origin is taken to world space through the sheet transform, shifted by
            // the sheet's offset in Unity space, and taken back to sheet space. The saved viewport
            // therefore follows where the user moved the sheet.
            Vector3 UnityOffset = plane.GetSheetOriginOffset();
            Vector3d realViewCenterPoint = sheetDoc.transform.TransformPoint(viewport.cropBox.transform.Orig);
            realViewCenterPoint = (realViewCenterPoint.toUnity2() + UnityOffset).ToVimVector3d();
            viewport.cropBox.transform.Orig = sheetDoc.transform.TransformPointInv(realViewCenterPoint);

            ralveto.Project.Props5.EntityID savedSectionBox = new SceneBinding(sheetDoc, viewport).SceneEntityID;

            // Keeps the placed sheet in the scene when Close runs after Done; cancelling leaves
            // the flag true, so Close clears the sheet.
            this.clearSheetOnExit = false;
            OnDone(input, viewport, savedSectionBox);
        }

        private void HandleCancel()
        {
            OnCancel(input);
        }

        public void HandleClippingModeChanged() { }

        public void ClearCut()
        {
            plane.Clear();
        }
    }
}
