/*
 * Shared controller for the CDE gallery screen. Its visibility is an evented flag mirrored onto
 * the UI canvas, and the flag also drives toolbar and navigation-history subscriptions. The
 * gallery opens either through the Show methods, which record a history element and switch modes,
 * or when FeaturesController moves to the gallery screen state. Any other non-overlay state closes
 * it. A project change closes the gallery and clears the history. Input reaches the gallery as
 * main logic, and from there goes to a hotkey queue that is built on the first open.
 */
using application.logic;
using cde.homefolder;
using cde.maingallery;
using cde.multioperations;
using cde.navhistory;
using input2;
using input2.tools;
using System;
using System.Collections.Generic;
using ralveto;
using vim;

namespace cde {
    public class Gallery : IMultiOperationsAPI, IToggleConsumer {
        public static Gallery Instance => aux.LSingleton<Gallery>.Instance;
        /// <summary>
        /// ProcessStateChanging compares against this screen value, and SetThisScreenState writes
        /// it.
        /// </summary>
        [NonSerialized] ScreensEnum thisScreenEnum = ScreensEnum.CDE_GALLERY;
        public IEventedProperty<bool> isVisibleProp {
            get => isVisible;
        }

        EventedProperty<bool> isVisible = new EventedProperty<bool>();
        MainBottomToolbar.Connection toolbarConnection;
        GalleryModesController modesController;
        NavigationHistory navHistory;
        /// <summary>
        /// The UI is fetched from its singleton on each access rather than stored.
        /// </summary>
        CdeGalleryUI ui => aux.Singleton<CdeGalleryUI>.Instance;
        ConsumersQueueAll queue;

        public Gallery() {
            this.toolbarConnection = new MainBottomToolbar.Connection();

            isVisible.OnChanged += IsThisVisible_OnChanged;

            aux.Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;

            LoadedProject.OnProjectWasChanged += HandleProjectWasChanged;

            navHistory = new NavigationHistory();
            modesController = new GalleryModesController(this.navHistory);

            // Registers as main input logic at construction, before any hotkey queue exists;
            // Consume and Fill stay no-ops until the first Open.
            aux.LSingleton<Input2>.Instance.RegisterMainLogic(this);
        }

        public void ShowHistoryOrDefault() {
            // Reopens whatever the history currently points at, and falls back to the default view
            // when the history is empty.
            if(!TryShowCurrentHistoryElement()) {
                ShowDefaultView();
            }
        }

        public void ShowHomeFolder(HomeOpenData openData) {
            // The history element is pushed before the mode switch, so the new view is already the
            // current entry when the gallery opens.
            navHistory.AddElement(new HomeFolderNavHistoryElement());
            modesController.ShowHomeFolder(openData);
            EnsureOpened();
        }

        public void ShowMainGallery(BaseOpenData openData) {
            navHistory.AddElement(new MainGalleryNavHistoryElement(openData));
            modesController.ShowMainGallery(openData);
            EnsureOpened();
        }

        public void StartAttachOperation(MarkerComponent markerComponent, Markers2.eGoBackToChatModes lastView) {
            modesController.StartAttachOperation(markerComponent, lastView);
        }

        public void StartMAOOperation() {
            modesController.StartMAOOperation();
        }

        public void StartExportOperation() {
            modesController.StartExportOperation();
        }

        public void StartToSheet2DOperation(StatActionType stat, ralveto.Project.Sheet targetSheet = null, System.Collections.Generic.List<string> targetPath = null) {
            modesController.StartToSheet2DOperation(stat, targetSheet, targetPath);
        }

        bool TryShowCurrentHistoryElement() {
            var current = navHistory.CurrentElement;
            if(current == null) {
                return false;
            }
            // Opening a history element does not push a new one, so back and forward do not grow
            // the history.
            current.OpenIn(modesController);
            EnsureOpened();
            return true;
        }

        void ShowDefaultView() {
            // The same list is passed to every CDE, so each check sees the running total. If CDE A
            // contributes one shortcut and CDE B one more, the count reaches 2 after B and the
            // home folder is shown. A single shortcut opens the main gallery directly, and none
            // falls back to the home folder.
            List<BaseOpenData> shortcutOpendatas = new List<BaseOpenData>();
            foreach(var cde in CdeHelper.CDEs) {
                cde.nn.GetGalleryShortcutOpenDatas(shortcutOpendatas);
                if(shortcutOpendatas.Count > 1) {
                    ShowHomeFolder(new HomeOpenData(null));
                    return;
                }
            }
            if(shortcutOpendatas.Count == 1) {
                ShowMainGallery(shortcutOpendatas[0]);
            } else {
                ShowHomeFolder(new HomeOpenData(null));
            }
        }

        void EnsureOpened() {
            if(!isVisible.Value) {
                Open();
            }
        }

        void NavHistory_OnOpenElementRequested(INavHistoryElement element) {
            // Only subscribed while the gallery is open, so history navigation requests are
            // ignored while it is hidden.
            element.OpenIn(modesController);
        }

        void HandleProjectWasChanged(Project oldProj, Project newProj) {
            if(isVisible.Value) {
                Close();
            }
            // The history is cleared whether or not the gallery was visible.
            navHistory.Clear();
        }

        void Open() {
            // SetThisScreenState sets isVisible first, so when FeaturesController then reports the
            // gallery state, ProcessStateChanging finds nothing to change and does not reopen. If
            // the controller is minimized, it calls back into ShowHistoryOrDefault, whose
            // EnsureOpened also sees isVisible true and does not re-enter Open.
            Subscribe();
            SetThisScreenState();
            modesController.SetVisible(this.ui);
            if(!isHotkeysInitialized) {
                InitHotkeys();
            }
        }

        void Close() {
            // Only the visibility flag, subscriptions and mode change here. The FeaturesController
            // state is left as it is.
            isVisible.Value = false;
            Unsubscribe();
            modesController.SetHidden();
        }

        void SetThisScreenState() {
            isVisible.Value = true;
            aux.Singleton<FeaturesController>.Instance.CurrentState = thisScreenEnum;
        }

        void ProcessStateChanging(ScreensEnum from, ScreensEnum to) {
            // Message, modal and progress screens overlay the gallery, so switching to them leaves
            // the current visibility unchanged.
            if(to == ScreensEnum.MEASSAGE_BOX ||
                      to == ScreensEnum.MODAL_BOX ||
                           to == ScreensEnum.PROGRESS_SCREEN
            ) {
                return;
            }

            var newVisible = to == thisScreenEnum;
            if(newVisible != isVisible.Value) {
                if(newVisible) {
                    Open();
                } else {
                    Close();
                }
            }
        }

        void IsThisVisible_OnChanged(bool visible) {
            ui.Visible = visible;
        }

        void Subscribe() {
            // Unsubscribing first keeps a repeated Subscribe from registering the navigation
            // handler twice.
            Unsubscribe();
            aux.Singleton<MainBottomToolbar>.Instance.ConnectHandler(this.toolbarConnection);
            navHistory.OnOpenElementRequested += NavHistory_OnOpenElementRequested;
        }

        void Unsubscribe() {
            aux.Singleton<MainBottomToolbar>.Instance.DisconnectHandler(this.toolbarConnection);
            navHistory.OnOpenElementRequested -= NavHistory_OnOpenElementRequested;
        }
        
        bool IToggleConsumer.IsActive {
            get => isVisible.Value;
        }

        bool isHotkeysInitialized => queue != null;

        void InitHotkeys() {
            // The UI is registered before the navigation history in this queue.
            queue = new ConsumersQueueAll("CDE Gallery", true);
            queue.Register(this.ui);
            queue.Register(navHistory);
        }

        void IConsumer.Consume(IReusableData inputData) {
            queue?.Consume(inputData);
        }


        void IConsumer.Fill(Input2Log log) {
            queue?.Fill(log);
        }
    }
}
