/*
 * Shows a sheet, a flat image or a 360 image in one embedded area by switching between exclusive
 * IMode objects. Each Open call wraps a mode factory in a lambda, and ChangeCurrentMode runs it:
 * it closes the old mode, hands the factory the remembered revision-panel state, then connects
 * toolbars and activates the new mode. The sheet, image and 360 presenters and the revision story
 * table are created once in the constructor and shared by every mode through the InitData objects.
 * When visibility changes, the UI minimized flag and the main bottom toolbar connection change
 * with it. The exit, next and previous buttons only raise events, and the owner feeds back
 * counters and next/previous availability.
 */
using aux;
using System;
using System.Collections.Generic;
using ui;
using vim;
using UnityEngine.EventSystems;
using RevisionStory;
using UnityEngine;
using view360;

namespace embedded_viewer
{
    public class Viewer : IEmbeddedViewer
    {
        /// <summary>
        /// Per-call options for the Open methods. A null revisionsOpen keeps the remembered panel
        /// state, and a set value overrides it (see the ?? in the Create methods).
        /// </summary>
        public struct AuxData
        {
            public bool? revisionsOpen;
        }

        public event Action OnExit;
        public event Action OnNext;
        public event Action OnPrevious;

        /// <summary>
        /// False while no mode exists, as in the constructor before its first ChangeCurrentMode.
        /// </summary>
        public bool IsVisible
        {
            get
            {
                return currentMode != null && currentMode.IsVisible;
            }
        }

        private EmbeddedViewerUI ui;
        private AnySheetPresenter sheetPresenter;
        private ImagePresenter imgPresenter;
        private Image360Presenter img360Presenter;
        private RevisionsStoryTable storyTable;
        private IMode currentMode;

        /// <summary>
        /// Passed to SheetViewer.InitData as its multipage flag for every sheet mode.
        /// </summary>
        private const bool useMultipagedViewerForSheet = true;
        private MainBottomToolbar.Connection bottomToolbarConnection;

        private int bottomToolbarOffset = 33;
        private int topToolbarOffset = 33;
        /// <summary>
        /// Toolbar heights in pixels used by the margin methods. The local offset is 33 + 63 = 96.
        /// </summary>
        private int localToolbarOffset = 33 + 63; 

        /// <summary>
        /// Remembered panel state passed to each new mode's factory. It is updated only when a
        /// visible mode is closed, so closing a minimized mode keeps the last value.
        /// </summary>
        private bool wasRevisionsOpened = false;

        public Viewer(EmbeddedViewerUI ui)
        {
            this.ui = ui;
            this.ui.Init();

            {
                var sheetPresenterUI = MonoBehaviour.Instantiate(ui.sheetPresenterPrefab, ui.sheetPresenterParent);
                // The sheet presenter is built from a prefab with compare and halftone disabled,
                // and the mouse wheel is set not to zoom.
                sheetPresenter = new AnySheetPresenter(sheetPresenterUI, VectorDocumentProcessor.DocumentTextureType.Default, canUseCompare: false, canUseHalftone: false);
                sheetPresenter.SetWheelIsZoom(false);
            }
            imgPresenter = new ImagePresenter(ui.img, ui.imgGestureHandler, ui.imageBaseUI);
            img360Presenter = new Image360Presenter(ui.img360, ui.rawImage360Container, ui.img360GestureHandler, LSingleton<View360GyroControl>.Instance, ui.image360BaseUI);
            // A single story table is shared by the sheet, image and 360 modes.
            storyTable = MonoBehaviour.Instantiate(ui.revisionStoryTablePrefab, ui.revisionHistoryContent.gameObject.transform);

            // The buttons only raise events. With no subscribers the ?. makes a click a no-op.
            ui.independent.exit.onClick.AddListener(() => OnExit?.Invoke());
            ui.independent.next.onClick.AddListener(() => OnNext?.Invoke());
            ui.independent.previous.onClick.AddListener(() => OnPrevious?.Invoke());

            bottomToolbarConnection = new MainBottomToolbar.Connection();
            // Starts minimized, so the first switch has no previous mode to close.
            ChangeCurrentMode(MinimizedMode_Getter);
        }

        /// <summary>
        /// Closing does not destroy the viewer. It switches back to a MinimizedMode, and
        /// ChangeCurrentMode disconnects the bottom toolbar if visibility changes.
        /// </summary>
        public void Close()
        {
            ChangeCurrentMode(MinimizedMode_Getter);
        }

        void IEmbeddedViewer.OpenSheet(NN<SheetRevision> data, AuxData auxData)
        {
            SendStat(data);
            // The lambda captures data and auxData and runs inside ChangeCurrentMode after the old
            // mode has been closed.
            ChangeCurrentMode((bool rev) => SheetModeGetter(data, auxData, rev));
        }

        void IEmbeddedViewer.OpenSheet(MarkerAttach data, AuxData auxData)
        {
            // Attachment sheets send no open-file statistic, unlike the file and revision
            // overloads.
            ChangeCurrentMode((bool rev) => SheetModeGetter(data, auxData, rev));
        }

        void IEmbeddedViewer.OpenImg(NN<ICdeFile> file, bool as360, AuxData auxData)
        {
            SendStat(file);
            // as360 chooses between a 360 viewer and a flat image viewer for the same file.
            if (as360)
            {
                ChangeCurrentMode((bool rev) => Image360ModeGetter(file, auxData, rev));
            }
            else
            {
                ChangeCurrentMode((bool rev) => ImageModeGetter(file, auxData, rev));
            }
        }

        void IEmbeddedViewer.OpenSheet(NN<ICdeFile> file, Page page, AuxData auxData)
        {
            SendStat(file);
            ChangeCurrentMode((bool rev) => SheetModeGetter(file, page, auxData, rev));
        }

        /// <summary>
        /// Attachment images send no open-file statistic.
        /// </summary>
        void IEmbeddedViewer.OpenImg(ImageAttachConfig input, AuxData auxData)
        {
            if (input.as360)
            {
                ChangeCurrentMode((bool rev) => Image360ModeGetter(input.attach, auxData, rev));
            }
            else
            {
                ChangeCurrentMode((bool rev) => ImageModeGetter(input.attach, auxData, rev));
            }
        }

        private static void SendStat(NN<ICdeFile> file)
        {
            Statistics.AddStat(StatActionType.OPEN_FILE, "ext", Markers2.GetNotNullExtension(file.nn.Name));
        }

        /// <summary>
        /// The statistic is skipped when the revision has no cde or its name is null or empty.
        /// </summary>
        private static void SendStat(NN<SheetRevision> data)
        {
            string name = data.nn.cde?.GetName();
            if (!string.IsNullOrEmpty(name))
            {
                Statistics.AddStat(StatActionType.OPEN_FILE, "ext", Markers2.GetNotNullExtension(name));
            }
        }

        private static void SendStatViewAs360()
        {
            // The cast selects the dictionary overload of AddStat with no extra parameters.
            Statistics.AddStat(StatActionType.MARKUP_SELECTED_AS360, (IDictionary<string, string>)null);
        }

        private IMode SheetModeGetter(NN<SheetRevision> revision, AuxData auxData, bool wasRevisionsOpened)
        {
            var sheetViewerItem = new SheetViewer.Sheet2dViewerItem(revision);
            return CreateSheetViewer(sheetViewerItem, auxData, wasRevisionsOpened);
        }

        private IMode SheetModeGetter(MarkerAttach pdfAttach, AuxData auxData, bool wasRevisionsOpened)
        {
            // An attachment sheet always opens at Page(0, 0).
            var sheetViewerItem = new SheetViewer.AttachmentSheetViewerItem(
                 new SheetModeInput<MarkerAttach>(pdfAttach, new Page(0, 0))
            );

            return CreateSheetViewer(sheetViewerItem, auxData, wasRevisionsOpened);
        }

        private IMode SheetModeGetter(NN<ICdeFile> file, Page page, AuxData auxData, bool wasRevisionsOpened)
        {
            var sheetViewerItem = new SheetViewer.CdeSheetViewerItem(file.nn, page);

            return CreateSheetViewer(sheetViewerItem, auxData, wasRevisionsOpened);
        }

        private SheetViewer CreateSheetViewer(ISheetViewerItem item, AuxData auxData, bool wasRevisionsOpened)
        {
            var data = CreateSheetInitData();
            var viewerItem = item;
            // Margins are passed as a delegate, so RightOffset reads the current mode's panel
            // state each time the viewer asks rather than once at creation.
            Func<RectOffset> marginRectCalculate = GetMarginsForUpLeftRect;

            // Example: if auxData.revisionsOpen is false and the remembered state is true, the
            // panel opens closed.
            return new SheetViewer(data, viewerItem, marginRectCalculate, auxData.revisionsOpen ?? wasRevisionsOpened);
        }

        private SheetViewer.InitData CreateSheetInitData()
        {
            return new SheetViewer.InitData(sheetPresenter, useMultipagedViewerForSheet, storyTable, ui.sheetModeData, ui.gestureSystem, ui.sheetModeData.scrollbar);
        }

        private IMode Image360ModeGetter(MarkerAttach attach, AuxData auxData, bool wasRevisionsOpened)
        {
            var item = new ImageViewer.AttachmentImageViewerItem(attach);
            return Create360ImageMode(auxData, wasRevisionsOpened, item);
        }

        private IMode Image360ModeGetter(NN<ICdeFile> file, AuxData auxData, bool wasRevisionsOpened)
        {
            var item = new ImageViewer.CdeImageViewerItem(file.nn);
            return Create360ImageMode(auxData, wasRevisionsOpened, item);
        }

        private Image360Viewer Create360ImageMode(AuxData auxData, bool wasRevisionsOpened, IImageViewerItem item)
        {
            var data = CreateImage360InitData();
            Image360Viewer result = new Image360Viewer(data, item, auxData.revisionsOpen ?? wasRevisionsOpened);
            // Switching to a flat image reuses the same item, so no reload of the source is asked
            // for here.
            result.OnViewAsRegularImage += () => Mode_OnViewAsRegularImage(item);
            return result;
        }

        private void Mode_OnViewAsRegularImage(IImageViewerItem item)
        {
            // A fresh AuxData has a null revisionsOpen, so the flat image mode inherits the panel
            // state remembered from the 360 mode.
            ChangeCurrentMode((bool rev) => CreateImageMode(new AuxData(), rev, item));
        }

        private Image360Viewer.InitData CreateImage360InitData()
        {
            return new Image360Viewer.InitData(img360Presenter, storyTable, ui.img360ModeData, ui.gestureSystem);
        }

        private IMode ImageModeGetter(MarkerAttach attach, AuxData auxData, bool wasRevisionsOpened)
        {
            var item = new ImageViewer.AttachmentImageViewerItem(attach);
            return CreateImageMode(auxData, wasRevisionsOpened, item);
        }

        private IMode ImageModeGetter(NN<ICdeFile> file, AuxData auxData, bool wasRevisionsOpened)
        {
            var item = new ImageViewer.CdeImageViewerItem(file.nn);
            return CreateImageMode(auxData, wasRevisionsOpened, item);
        }

        private ImageViewer CreateImageMode(AuxData auxData, bool wasRevisionsOpened, IImageViewerItem item)
        {
            var data = CreateImageInitData();
            var viewerItem = item;
            Func<RectOffset> marginRectCalculate = GetMarginsForLowerLeftRect;

            ImageViewer result = new ImageViewer(data, viewerItem, marginRectCalculate, auxData.revisionsOpen ?? wasRevisionsOpened);
            result.OnViewAs360Image += () => Mode_OnViewAs360Image(item);
            return result;
        }

        private void Mode_OnViewAs360Image(IImageViewerItem item)
        {
            // The 360 statistic is sent only when switching from a flat image, not when a file is
            // opened directly as 360.
            SendStatViewAs360();
            ChangeCurrentMode((bool rev) => Create360ImageMode(new AuxData(), rev, item));
        }

        private ImageViewer.InitData CreateImageInitData()
        {
            return new ImageViewer.InitData(imgPresenter, storyTable, ui.imgModeData, ui.gestureSystem);
        }

        /// <summary>
        /// The panel-state argument is ignored, since a minimized mode has no panel.
        /// </summary>
        private MinimizedMode MinimizedMode_Getter(bool wasRevisionsOpened)
        {
            return new MinimizedMode();
        }

        /// <summary>
        /// Sheet margins are left 0, top 96 and bottom 33 + 33 = 66, with the right margin
        /// depending on the revision panel.
        /// </summary>
        private RectOffset GetMarginsForUpLeftRect() => new RectOffset(
            0,
            RightOffset,
            localToolbarOffset,
            topToolbarOffset + bottomToolbarOffset
        );

        /// <summary>
        /// Image margins are left 0, top 96 + 33 = 129 and bottom 33, with the right margin
        /// depending on the revision panel.
        /// </summary>
        private RectOffset GetMarginsForLowerLeftRect() => new RectOffset(
            0,
            RightOffset,
            localToolbarOffset + topToolbarOffset,
            bottomToolbarOffset
        );



        /// <summary>
        /// Reserves 256 pixels on the right while the current mode's revision panel is open, and 0
        /// when it is closed or no mode exists.
        /// </summary>
        private int RightOffset
        {
            get
            {
                if (
                    currentMode?.IsRevisionPanelOpened ?? false
                )
                {
                    return 256;
                } else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Set only while the old mode closes and the new one is built, to detect a mode switch
        /// triggered from inside that work.
        /// </summary>
        private bool IsChangingState;

        private void ChangeCurrentMode(Func<bool, IMode> modeGetter)
        {
            // Visibility is captured before closing so the toolbar and minimized state can be
            // updated only on a real change.
            bool wasVisible = IsVisible;

            // Re-entry is only logged. The switch still proceeds.
            if (IsChangingState)
            {
                Debug.LogError("Change embedded viewer mode recursive");
            }

            IsChangingState = true;
            if (null != currentMode)
            {
                // The panel state is recorded only from a visible mode, so a minimized mode never
                // overwrites the remembered value.
                if (currentMode.IsVisible)
                {
                    wasRevisionsOpened = currentMode.IsRevisionPanelOpened;
                }
                currentMode.Close();
            }
            // The factory receives the remembered panel state, which it uses unless its AuxData
            // overrides it.
            currentMode = modeGetter(wasRevisionsOpened);
            IsChangingState = false;
            // Mode-dependent toolbars are reconnected on every switch, even when visibility does
            // not change.
            ui.modeDependentToolbars.Connect(currentMode.ToolbarConnection);

            // Example: going from minimized to a sheet connects the bottom toolbar once, and going
            // from sheet to image leaves it alone.
            if (wasVisible != IsVisible)
            {
                ui.IsMinimized = !currentMode.IsVisible;

                if (IsVisible)
                {
                    MainBottomToolbar.Instance.ConnectHandler(bottomToolbarConnection);
                } else
                {
                    MainBottomToolbar.Instance.DisconnectHandler(bottomToolbarConnection);
                }
            }

            // Activation comes last, after toolbars and the minimized flag already match the new
            // mode.
            currentMode.Activate();
        }

        /// <summary>
        /// Stores the index data on the bottom toolbar connection and notifies it so the x-of-y
        /// display refreshes.
        /// </summary>
        public void RefreshNumbers(IndexData? indexState)
        {
            bottomToolbarConnection.xofy = indexState;
            bottomToolbarConnection.CallChange();
        }

        /// <summary>
        /// A null state hides both buttons. Otherwise both are shown and each is enabled by its own
        /// flag.
        /// </summary>
        public void RefreshNextPrevious(NextPrevData? nextState)
        {
            ui.independent.next.gameObject.SetActive(nextState != null);
            ui.independent.previous.gameObject.SetActive(nextState != null);

            if (nextState != null)
            {
                ui.independent.next.interactable = nextState.Value.hasNext;
                ui.independent.previous.interactable = nextState.Value.hasPrev;
            }
        }
    }
}
