/*
 * Holds the current gallery mode and swaps it, showing modes only while a view is attached. It
 * starts in MinimizedMode, and SetHidden returns to it before detaching the view. Every mode it
 * creates shares the same navigation history and a single MultiOperationsController, and the
 * multi-operation start calls are forwarded to that controller.
 */
using System.Collections.Generic;
using UnityEngine;
using cde.navhistory;
using cde.multioperations;
using ralveto;
using vim;

namespace cde {
    public class GalleryModesController : INavHistoryElementOpener, IMultiOperationsAPI {
        MultiOperationsController multiOperations;
        INavHistory navHistory;
        ICdeGalleryMode currentMode;

        CdeGalleryUI view;

        public GalleryModesController(INavHistory navHistory) {
            this.navHistory = navHistory;
            this.multiOperations = new MultiOperationsController();
            this.currentMode = new MinimizedMode();
        }

        public void ShowHomeFolder(homefolder.HomeOpenData openData) {
            ChangeModeTo(new homefolder.HomeFolderMode(navHistory, multiOperations, openData));
        }

        public void ShowMainGallery(maingallery.BaseOpenData openData) {
            ChangeModeTo(new maingallery.MainGalleryMode(navHistory, multiOperations, openData));
        }

        public void SetVisible(CdeGalleryUI view) {
            // The view must be stored before calling back into Gallery, because
            // ShowHistoryOrDefault switches mode through ChangeModeTo, which shows the new mode
            // only when a view is present.
            this.view = view;
            if (currentMode is MinimizedMode) {
                aux.LSingleton<Gallery>.Instance.ShowHistoryOrDefault();
            } else {
                currentMode.ShowIn(view);
            }
            multiOperations.HandleGalleryVisibilityChanged(true);
        }

        public void SetHidden() {
            // The mode changes while the view is still attached, so the old mode is disposed; the
            // view is cleared only afterwards.
            ChangeModeTo(new MinimizedMode());
            multiOperations.HandleGalleryVisibilityChanged(false);
            this.view = null;
        }

        void ChangeModeTo(ICdeGalleryMode mode) {
            var oldMode = currentMode;
            currentMode = mode;
            // Without a view the new mode is only stored. The old one is not disposed and the new
            // one is not shown until SetVisible calls ShowIn.
            if(view != null) {
                oldMode.Dispose();
                currentMode.ShowIn(view);
            }
        }

        public void StartAttachOperation(MarkerComponent markerComponent, Markers2.eGoBackToChatModes lastView) {
            multiOperations.StartAttachOperation(markerComponent, lastView);
        }

        public void StartMAOOperation() {
            multiOperations.StartMAOOperation();
        }

        public void StartExportOperation()
        {
            multiOperations.StartExportOperation();
        }

        public void StartToSheet2DOperation(StatActionType stat, Project.Sheet targetSheet, List<string> targetPath) {
            multiOperations.StartToSheet2DOperation(stat, targetSheet, targetPath);
        }
    }
}
