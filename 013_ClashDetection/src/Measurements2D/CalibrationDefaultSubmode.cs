/*
 * Lets the user manage a sheet's custom viewports in calibration mode while no drawing is in
 * progress. It shows a viewport list and turns the list's button requests into its own events for
 * the owning mode, except for copying chosen viewports onto other sheets, which it does itself.
 * The constructor fills the list from the shared viewport collection. Activate marks the modes
 * toolbar as calibration, shows the list and subscribes to the list, the project manager and the
 * edit-rights value; Close unsubscribes, hides the list and deselects every viewport. Pointer
 * input is left unhandled, while raw input goes to the sheet chooser popup and the list when they
 * are active.
 */
using System;
using System.Collections.Generic;
using input2;
using UnityEngine;
using static ralveto.Project;

namespace Measurements2D
{
    public class CalibrationDefaultSubmode: CalibrationMode.ICalibrationSubmode
    {
        /// <summary>
        /// Shared context supplying the viewport list, current sheet, modes toolbar and viewport
        /// selection state.
        /// </summary>
        private SheetMeasurement.Context context;
        private ViewportListController viewportList;
        /// <summary>
        /// The same list instance the owning mode holds; this class reads it and refreshes the view
        /// from it but never adds or removes items.
        /// </summary>
        private List<CustomViewport> customViewports;

        public event Action OnCreateNewViewportRequested;
        public event Action OnExitFromModeRequested;
        public event Action<List<CustomViewport>> OnRemoveCustomViewportsRequested;
        public event Action OnSaveCustomViewportsRequested;
        public event Action<List<CustomViewport>> OnCalibrateCustomViewportsRequested;

        /// <summary>
        /// Only refreshes the list and sets edit rights here; subscriptions are made in Activate,
        /// so each Activate and Close pair balances them.
        /// </summary>
        public CalibrationDefaultSubmode(List<CustomViewport> customViewports, SheetMeasurement.Context ctx)
        {
            this.context = ctx;
            this.customViewports = customViewports;
            this.viewportList = ctx.ViewportList;
            this.viewportList.Refresh(customViewports);
            this.viewportList.SetHasRightsToEditSheet(ctx.CanEditCurrentDocument.Value);
        }

        public void Activate()
        {
            context.ModesToolbar.SetCurrentMode(ModesToolbar.eModeType.CALIBRATION);
            viewportList.SetIsVisible(true);
            SubscribeToEvents();
        }

        /// <summary>
        /// Must follow Activate, since it removes exactly the handlers Activate added; skipping it
        /// leaves the project manager singleton and the rights value holding this instance's
        /// handlers.
        /// </summary>
        public void Close()
        {
            UnsubscribeFromEvents();
            viewportList.SetIsVisible(false);
            if (this.customViewports != null)
            {
                // Deselects every viewport so no selection remains in the context after the list
                // is hidden; a null collection skips this step.
                this.customViewports.ForEach(delegate(CustomViewport port) { this.context.SetIsViewportSelected(port, false); });
            }
        }

        private void SubscribeToEvents()
        {
            viewportList.OnCreateNewViewportRequested += OnAddNewViewportRequestedHandler;
            viewportList.OnCloseButtonClicked += this.ButtonCloseClickHandler;
            viewportList.OnCalibrateSelectedPresentersRequested += this.OnCalibrateSelectedPresentersHandler;
            viewportList.OnApplyToWithSelectedPresentersRequested += OnApplyToWithSelectedViewportsRequestHandler;
            viewportList.OnRemoveCustomViewportsRequested += OnRemoveCustomViewportsRequestedHandler;
            viewportList.OnSaveCustomViewportsRequested += OnSaveCustomViewportsRequstedHandler;
            viewportList.OnViewportChangeIsSelected += this.ViewportList_OnViewportChangeIsSelected;
            // The project manager is a singleton that outlives this submode, so this handler has
            // to be removed again in UnsubscribeFromEvents.
            aux.Singleton<ProjectManager>.Instance.Prj4_ChangedDocuments += OnDocumentChangeHandler;
            this.context.CanEditCurrentDocument.OnChanged += this.OnCanEditCurrentDocChangedHandler;
        }

        private void UnsubscribeFromEvents()
        {
            viewportList.OnCreateNewViewportRequested -= OnAddNewViewportRequestedHandler;
            viewportList.OnCloseButtonClicked -= this.ButtonCloseClickHandler;
            viewportList.OnCalibrateSelectedPresentersRequested -= this.OnCalibrateSelectedPresentersHandler;
            viewportList.OnApplyToWithSelectedPresentersRequested -= OnApplyToWithSelectedViewportsRequestHandler;
            viewportList.OnRemoveCustomViewportsRequested -= OnRemoveCustomViewportsRequestedHandler;
            viewportList.OnSaveCustomViewportsRequested -= OnSaveCustomViewportsRequstedHandler;
            viewportList.OnViewportChangeIsSelected -= this.ViewportList_OnViewportChangeIsSelected;
            aux.Singleton<ProjectManager>.Instance.Prj4_ChangedDocuments -= OnDocumentChangeHandler;
            this.context.CanEditCurrentDocument.OnChanged -= this.OnCanEditCurrentDocChangedHandler;
        }

        private void OnCanEditCurrentDocChangedHandler(bool value)
        {
            viewportList.SetHasRightsToEditSheet(value);
        }

        private void ViewportList_OnViewportChangeIsSelected(CustomViewport viewport, bool value)
        {
            context.SetIsViewportSelected(viewport, value);
        }

        /// <summary>
        /// Rebuilds the list once for each change whose document UUID matches the current sheet, so
        /// a batch touching the current sheet twice refreshes it twice; changes to other sheets are
        /// ignored.
        /// </summary>
        private void OnDocumentChangeHandler(List<DocumentChange> docs)
        {
            docs.ForEach(delegate(DocumentChange docChange)
            {
                if (docChange.doc.UUID == this.context.CurrentSheet.UUID)
                {
                    this.viewportList.Refresh(this.customViewports);
                }
            });
        }
        
        private void OnSaveCustomViewportsRequstedHandler()
        {
            this.OnSaveCustomViewportsRequested?.Invoke();
        }

        private void OnRemoveCustomViewportsRequestedHandler(List<CustomViewport> viewports)
        {
            this.OnRemoveCustomViewportsRequested?.Invoke(viewports);
        }

        /// <summary>
        /// A null or empty selection opens nothing. Otherwise the sheet chooser opens, and each
        /// sheet picked there receives the viewports only if the user has the edit-viewports right
        /// on it; sheets without that right are skipped without notice.
        /// </summary>
        private void OnApplyToWithSelectedViewportsRequestHandler(List<CustomViewport> viewports)
        {
            if (viewports != null && viewports.Count > 0)
            {
                ChooseSheetsPopup.Instance.Open(context.CurrentSheet, (List<Sheet> sheets) =>
                {
                    foreach (var sheet in sheets)
                    {
                        if (SheetsHelper.HasActionRights(sheet, SheetsHelper.eSheetActions.EDIT_VIEWPORTS))
                        {
                            ApplyViewportsToSheet(viewports, sheet);
                        }
                    }
                });
            }
        }
        
        /// <summary>
        /// Works on the target sheet's stored data: when the sheet has none yet, a new record is
        /// created from the sheet's name and UUID, a missing viewport list is created empty, the
        /// viewports are merged in, and the result is written back through UpdateSSheet.
        /// </summary>
        private void ApplyViewportsToSheet(List<CustomViewport> viewports, Sheet doc)
        {
            vim.SSheet prj = doc.sheet;
            if (prj == null)
            {
                prj = vim.SSheet.Create(aux.ProjectHelper.Name(doc), doc.UUID);
            }
            if (prj.userViewports == null)
            {
                prj.userViewports = new List<vim.SUserViewPort>();
            }
            this.ApplyCustomViewportsListToUserViewportsList(viewports, prj.userViewports);

            doc.UpdateSSheet(prj);
        }
        
        /// <summary>
        /// Merges in place: each incoming viewport is converted, renamed through GenerateNewName
        /// against the names already on the target plus those added earlier in this call, and
        /// appended. A whole-page viewport instead replaces the first existing whole-page entry,
        /// when there is one, and keeps its own name; for example, a target holding whole-page
        /// "Full" and region "A" that receives a whole-page "Page" ends with "Page" in the slot of
        /// "Full" and "A" untouched.
        /// </summary>
        private void ApplyCustomViewportsListToUserViewportsList(List<CustomViewport> viewports, List<vim.SUserViewPort> userViewports)
        {
            List<string> existNames = new List<string>();
            foreach (vim.SUserViewPort viewport in userViewports)
            {
                existNames.Add(viewport.name);
            }
            foreach (CustomViewport p in viewports)
            {
                var viewport = p.Convert2VimUserViewport();
                viewport.name = aux.DocumentHelper.GenerateNewName(viewport.name, existNames);
                if (p.IsWholePage)
                {
                    int wholePageViewportIndex = userViewports.FindIndex((vim.SUserViewPort p) => { return p.isWholePage; });
                    if (wholePageViewportIndex > -1)
                    {
                        // Frees the replaced entry's name for later items in this batch; the
                        // generated name, not the kept one, is what gets recorded.
                        existNames.Remove(userViewports[wholePageViewportIndex].name);
                        existNames.Add(viewport.name);
                        viewport.name = p.Name;
                        userViewports[wholePageViewportIndex] = viewport;
                        continue;
                    }
                }
                userViewports.Add(viewport);
                existNames.Add(viewport.name);
            }
        }

        private void OnCalibrateSelectedPresentersHandler(List<CustomViewport> viewports)
        {
            OnCalibrateCustomViewportsRequested?.Invoke(viewports);
        }
        
        private void OnAddNewViewportRequestedHandler()
        {
            OnCreateNewViewportRequested?.Invoke();
        }
        
        private void ButtonCloseClickHandler()
        {
            OnExitFromModeRequested?.Invoke();
        }

        /// <summary>
        /// Every pointer method from here on returns false or does nothing, so this submode reacts
        /// to no pointer action.
        /// </summary>
        public bool BlockMouseDown(Vector2 mouse)
        {
            return false;
        }

        public bool Click(Vector2 mouse)
        {
            return false;
        }

        public bool DoubleClick(Vector2 mouse)
        {
            return false;
        }

        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {

        }

        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            return false;
        }

        public void FinishDrag()
        {
            
        }

        public bool Hover(Vector2 mouse)
        {
            return false;
        }

        public bool Press(Vector2 mouse)
        {
            return false;
        }

        public void PressUp()
        {
            
        }

        public bool RightClick(Vector2 mouse)
        {
            return false;
        }

        public bool Wheel(Vector2 center, float value)
        {
            return false;
        }

        public bool ZoomGesture(Vector2 center, float value)
        {
            return false;
        }

        /// <summary>
        /// Raw input goes to the sheet chooser first and then to the viewport list, each only while
        /// it is active, so both receive it when both are open.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            if (ChooseSheetsPopup.Instance.IsActive)
            {
                ChooseSheetsPopup.Instance.Consume(inputData);
            }
            
            if (context.ViewportList.IsActive)
            {
                context.ViewportList.Consume(inputData);
            }
        }
    }
}
