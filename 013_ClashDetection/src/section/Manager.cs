/*
 * Drives the section cut feature by holding one current mode (minimized, box or plane, each in a
 * regular, issue-edit or sheet-viewport variant) and swapping it through ChangeCurrentMode. Every
 * mode is built by a getter that also hooks its events to Manager methods, so a button in one mode
 * leads to the next mode. ChangeCurrentMode closes the old mode, builds the new one, connects or
 * disconnects the 3D click handler when visibility flips, refreshes the toolbar's section toggle,
 * and only then activates the new mode. Screen state changes from FeaturesController decide
 * whether the modes are shown or minimized.
 */
using application.logic;
using issue;
using System.Collections.Generic;
using System;
using UnityEngine;
using vim;
using ralveto;
using ui.screens;
using aux;
using input2;
using input2.tools;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace section
{
    /*
    Section cut control.
    Responsible on switching various states.
    */
    public class Manager : IToggleConsumer, IConsumer
    {
        /// <summary>
        /// Box corners handed through OpenWithBoxCut to BoxModeRegular; the regular box getter
        /// passes null when no box is given.
        /// </summary>
        public struct MinMax
        {
            public Vector3 min;
            public Vector3 max;

            public MinMax(Vector3 min, Vector3 max)
            {
                this.min = min;
                this.max = max;
            }
        }

        /// <summary>
        /// Planes to start the box editor with, plus three callbacks; SectionBoxEdit_Getter picks
        /// which one fires from the planes the editor returns.
        /// </summary>
        public struct OpenBoxData
        {
            public List<vim.Marker.Plane> planes;
            public Action<List<vim.Marker.Plane>> handlerDone;
            public Action handlerDoneButNoBox;
            public Action handlerCancel;

            public OpenBoxData(List<vim.Marker.Plane> planes, Action<List<vim.Marker.Plane>> handlerDone,
                               Action handlerDoneButNoBox, Action handlerCancel)
            {
                this.planes = planes;
                this.handlerDone = handlerDone;
                this.handlerDoneButNoBox = handlerDoneButNoBox;
                this.handlerCancel = handlerCancel;
            }
        }

        readonly Context context;

        /// <summary>
        /// Camera area insets, registered with CameraArea only while the section UI is visible
        /// (toggled in ProcessStateChanging).
        /// </summary>
        readonly EventedProperty<RectOffsetStruct> cameraConnection;

        /// <summary>
        /// Created once and reused; ChangeCurrentMode connects it to Clicks3D only while the
        /// current mode is visible.
        /// </summary>
        readonly IClicks3DConnection clicks3DHandler;

        /// <summary>
        /// Screen state that means the section cut is open; ProcessStateChanging compares the
        /// incoming state against it.
        /// </summary>
        private ScreensEnum thisState = ScreensEnum.SECTION_CUT;

        /// <summary>
        /// Null only until the constructor's first ChangeCurrentMode call.
        /// </summary>
        IMode currentMode;

        ConsumersQueueAll queue;

        /// <summary>
        /// Set for the span of a mode swap so a nested ChangeCurrentMode can be reported.
        /// </summary>
        bool IsChangingState;

        /// <summary>
        /// Switching the global state reaches ProcessStateChanging, which keeps the current mode
        /// when its visibility already matches.
        /// </summary>
        void SetThisState()
        {
            Singleton<FeaturesController>.Instance.CurrentState = thisState;
        }

        /// <summary>
        /// False while no mode exists yet, so the first mode swap starts from "not visible".
        /// </summary>
        public bool IsVisible => currentMode != null && currentMode.IsVisible;

        public Manager()
        {
            context = new Context();

            var toolbarConnection = new MainBottomToolbar.Connection();
            toolbarConnection.visible = true;
            var view3D = new MainBottomToolbar.ViewBlock3D
            {
                visible = true,
                viewpointVisible = true,
                walkVisible = true,
                gyroscopeVisible = true,
            };
            view3D.SetSceneButtonsVisible();
            view3D.showIssueBubblesToggle3D = true;
            view3D.cameraButtonsVisible = true;
            toolbarConnection.view3D = view3D;

            cameraConnection = new EventedProperty<RectOffsetStruct>();
            cameraConnection.Value = new RectOffsetStruct(0, 0, 81, 33);

            // The toolbar's viewpoint button is routed to AddViewpoint, which tags the statistic
            // with the section cut as initiator.
            toolbarConnection.OnCreateViewpoint += AddViewpoint;

            context.toolbarConnection = toolbarConnection;
            context.view = Singleton<SectionUI>.Instance;
            context.box = Singleton<SectionBoxModel>.Instance;
            context.plane = Singleton<SectionPlaneModel>.Instance;

            // Shares the plane model so a second click in 3D moves the plane cut.
            clicks3DHandler = new Clicks3DConnection(context.plane);

            // Starts minimized: wasVisible is false and ModeMinimized is not visible, so the click
            // handler stays disconnected.
            ChangeCurrentMode(MinimizedMode_Getter);

            SceneBuilder.ClippingModeChanged += SceneBuilder_ClippingModeChanged;
            SceneBuilder.ClippingChanging += SceneBuilder_ClippingChanging;

            Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;

            // On project unload the section clipping is turned off, provided a SceneBuilder
            // instance still exists.
            LoadedProject.OnProjectWillUnloaded +=
                (project, b) =>
                {
                    var sceneBuilder = SceneBuilder.Instance;
                    if (sceneBuilder != null) {
                        sceneBuilder.DisableSectionClipping(false);
                    }
                    return;
                };

            InitHotkeys();
        }

        #region IToggleConsumer
        bool IToggleConsumer.IsActive => IsVisible;
        #endregion

        void InitHotkeys() {
            context.view.InitHotkeys();
            queue = new ConsumersQueueAll("Section Cut");
            queue.Register(context.view);
            LSingleton<Input2>.Instance.RegisterMainLogic(this);
        }

        #region IConsumer for ctx-hotkeys
        /// <summary>
        /// Hotkey input is passed to a queue that holds only the section view.
        /// </summary>
        void IConsumer.Consume(IReusableData inputData) {
            queue.Consume(inputData);
        }
        void IConsumer.Fill(Input2Log log) {
            queue.Fill(log);
        }
        #endregion

        /// <summary>
        /// When the mode does not allow a sheet without a plane cut and no plane cut exists, the
        /// sheet is cleared so it does not outlive the cut.
        /// </summary>
        private void SceneBuilder_ClippingChanging(bool clipping)
        {
            if (!currentMode.AllowsSheetApartFromPlaneCut &&
                !SceneBuilder.IsPlaneCutPresentProp.Value)
            {
                context.plane.ClearSheet();
            }
        }

        #region minimized
        ModeMinimized MinimizedMode_Getter()
        {
            return new ModeMinimized(context);
        }
        #endregion

        #region box regular mode
        void EnterBoxRegularMode()
        {
            ChangeCurrentMode(SectionBoxModeRegular_Getter);
        }

        BoxModeRegular SectionBoxModeRegular_Getter()
        {
            return SectionBoxModeRegular_Getter(null);
        }

        /// <summary>
        /// Both the plane/cube toggle and an outside switch to a plane cut lead to the regular
        /// plane mode; close returns to the scene screen.
        /// </summary>
        BoxModeRegular SectionBoxModeRegular_Getter(MinMax? minmax)
        {
            var mode = new BoxModeRegular(context, minmax);

            mode.OnClose += CloseButton;
            mode.OnCreateMarker += HandleOnCreateNewIssue;
            mode.OnTogglePlaneCube += EnterPlaneRegularMode;
            mode.OnSomeoneSwitchedToPlaneCut += EnterPlaneRegularMode;

            return mode;
        }
        #endregion

        #region box edit mode
        /// <summary>
        /// The mode is swapped before the state is set, so ProcessStateChanging does not replace it
        /// with a regular mode if this mode is visible.
        /// </summary>
        public void OpenEditBox(OpenBoxData data)
        {
            ChangeCurrentMode(() => SectionBoxEdit_Getter(data));
            SetThisState();
        }

        BoxModeEdit SectionBoxEdit_Getter(OpenBoxData data) {
            var s = new BoxModeEdit(context, data.planes);
            s.OnCancel += () => {
                data.handlerCancel?.Invoke();
            };
            // Exactly six planes count as a box: six calls handlerDone, while null or any other
            // count (for example four) calls handlerDoneButNoBox.
            s.OnDone += planes => {
                if (planes != null && planes.Count == 6) {
                    data.handlerDone?.Invoke(planes);
                } else {
                    data.handlerDoneButNoBox?.Invoke();
                }
            };
            return s;
        }
        #endregion

        #region box edit issue mode
        public void OpenWithBoxCut(MinMax box)
        {
            ChangeCurrentMode(() => SectionBoxModeRegular_Getter(box));
            SetThisState();
        }

        /// <summary>
        /// Example: an issue with clashes and no box cut first gets a section box from its data,
        /// then opens in box mode; an issue without clashes and no box cut opens in plane mode.
        /// </summary>
        public void OpenForIssueEdit(NN<MarkerComponent> issue)
        {
            var hasClashes = MarkersHelper.HasClashes(issue.nn.data);
            if (hasClashes && !SceneBuilder.IsBoxCutPresentProp.Value)
            {
                context.box.SetSectionBox(issue.nn.data);
            }

            if (SceneBuilder.IsBoxCutPresentProp.Value || hasClashes)
            {
                OpenBoxWithIssue(issue);
            }
            else
            {
                OpenPlaneWithIssue(issue);
            }
            SetThisState();
        }

        public void ClearCut()
        {
            currentMode.ClearCut();
        }

        void OpenBoxWithIssue(NN<MarkerComponent> issue)
        {
            ChangeCurrentMode(() =>
                SectionBoxModeEditIssue_Getter(issue)
            );
        }

        /// <summary>
        /// Done reopens the issue's 3D editor and cancel returns to the issue tracker; switching to
        /// a plane keeps the same issue.
        /// </summary>
        BoxModeEditIssue SectionBoxModeEditIssue_Getter(NN<MarkerComponent> issue)
        {
            var mode = new BoxModeEditIssue(context, MarkersHelper.HasClashes(issue.nn.data));

            mode.OnCancel += CancelIssueEdit;
            mode.OnDone += () => UpdateIssue3DWithSection(issue);
            mode.OnTogglePlaneCube += () => OpenPlaneWithIssue(issue);
            mode.OnSomeoneSwitchedToPlaneCut += () => OpenPlaneWithIssue(issue);
            return mode;
        }
        #endregion

        #region plane regular mode
        void EnterPlaneRegularMode()
        {
            ChangeCurrentMode(SectionPlaneModeRegular_Getter);
        }

        /// <summary>
        /// Mirror of the regular box getter: the toggle or an outside box cut leads back to the
        /// regular box mode.
        /// </summary>
        PlaneModeRegular SectionPlaneModeRegular_Getter()
        {
            var mode = new PlaneModeRegular(context);

            mode.OnClose += CloseButton;
            mode.OnCreateMarker += HandleOnCreateNewIssue;
            mode.OnTogglePlaneCube += EnterBoxRegularMode;
            mode.OnSomeoneSwitchedToBoxCut += EnterBoxRegularMode;

            return mode;
        }
        #endregion

        #region plane edit issue mode
        void OpenPlaneWithIssue(NN<MarkerComponent> issue)
        {
            ChangeCurrentMode(() =>
                SectionPlaneModeEditIssue_Getter(issue));
        }

        PlaneModeEditIssue SectionPlaneModeEditIssue_Getter(NN<MarkerComponent> issue)
        {
            var mode = new PlaneModeEditIssue(context);

            mode.OnCancel += CancelIssueEdit;
            mode.OnDone += () => UpdateIssue3DWithSection(issue);
            mode.OnTogglePlaneCube += () => OpenBoxWithIssue(issue);
            mode.OnSomeoneSwitchedToBoxCut += () => OpenBoxWithIssue(issue);
            return mode;
        }
        #endregion

        #region sheet viewport Init mode
        /// <summary>
        /// Without a sheet document there is nothing to place, so the regular plane mode opens
        /// instead.
        /// </summary>
        public void PlaceThisSheetIn3D(SheetEditInput inputData)
        {
            if (inputData.sheetDoc != null)
            {
                ChangeCurrentMode(() =>
                    SectionPlaneModeViewportInit_Getter(inputData));
            }
            else
            {
                EnterPlaneRegularMode();
            }
            SetThisState();
        }

        PlaneModeViewportInit SectionPlaneModeViewportInit_Getter(SheetEditInput inputData)
        {
            var mode = new PlaneModeViewportInit(context);

            mode.OnCancel += CancelViewportInit;
            mode.OnDone += plane => DoneViewportInit(inputData, plane);
            return mode;
        }

        /// <summary>
        /// The plane chosen in the init step seeds the viewport position step.
        /// </summary>
        void DoneViewportInit(SheetEditInput inputData, Plane plane)
        {
            ChangeCurrentMode(() => SectionPlaneModeViewportPositiont_Getter(inputData, plane));
        }

        /// <summary>
        /// Leaving for the sheet screen lets ProcessStateChanging minimize the section modes.
        /// </summary>
        void CancelViewportInit()
        {
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEET_FULLVIEW_SCREEN;
        }
        #endregion


        #region sheet viewport position mode
        PlaneModeViewportPosition SectionPlaneModeViewportPositiont_Getter(SheetEditInput inputData, SViewPort viewport)
        {
            var mode = new PlaneModeViewportPosition(context, inputData, viewport);
            InitMode(mode);
            return mode;
        }

        /// <summary>
        /// Two overloads: one starts from a cut plane after the init step, the other from an
        /// existing viewport when the bounds step is cancelled.
        /// </summary>
        PlaneModeViewportPosition SectionPlaneModeViewportPositiont_Getter(SheetEditInput inputData, Plane cutPlane)
        {
            var mode = new PlaneModeViewportPosition(context, inputData, cutPlane);
            InitMode(mode);
            return mode;
        }

        /// <summary>
        /// Cancel restarts the sheet flow at the init step with the same input.
        /// </summary>
        void InitMode(PlaneModeViewportPosition mode) {
            mode.OnCancel += PlaceThisSheetIn3D;
            mode.OnDone += ViewportPosition_OnDone;
        }

        void ViewportPosition_OnDone(SheetEditInput inputData, SViewPort newViewport, Project.Props5.EntityID bind)
        {
            ChangeCurrentMode(() => SectionBoxModeEditViewportBounds_Getter(inputData, newViewport, bind));
        }

        /// <summary>
        /// Cancel returns to the position step with the same viewport, so the user can go back one
        /// step.
        /// </summary>
        BoxModeEditViewportBounds SectionBoxModeEditViewportBounds_Getter(SheetEditInput inputData, SViewPort viewport, Project.Props5.EntityID bind)
        {
            var mode = new BoxModeEditViewportBounds(context, inputData, viewport);
            mode.OnDone += (upper, lower) => CompleteSheetCreation(inputData, viewport, bind, upper, lower);
            mode.OnCancel += () =>
            {
                ChangeCurrentMode(() =>
                    SectionPlaneModeViewportPositiont_Getter(inputData, viewport));
            };
            return mode;
        }

        /// <summary>
        /// Final step of the sheet flow: the viewport gets the chosen top and bottom offsets, is
        /// appended to the sheet, and the sheet is saved back.
        /// </summary>
        void CompleteSheetCreation(SheetEditInput inputData, SViewPort newViewport, Project.Props5.EntityID bind, float upper, float lower)
        {
            var sheetDoc = inputData.sheetDoc;
            // A sheet without viewports has a null list, which is created before the add.
            if (sheetDoc.sheet.viewPorts == null)
            {
                sheetDoc.sheet.viewPorts = new List<SViewPort>();
            }

            // Both levels are limited ranges whose cut offsets are the upper and lower values from
            // the bounds step.
            UserViewRange userViewRange = new UserViewRange();

            userViewRange.LevelTop = new UserRangeData();
            userViewRange.LevelTop.CutOffset = (double)upper;
            userViewRange.LevelTop.isUnlimited = false;

            userViewRange.LevelBottom = new UserRangeData();
            userViewRange.LevelBottom.CutOffset = (double)lower;
            userViewRange.LevelBottom.isUnlimited = false;

            newViewport.userViewRange = userViewRange;

            sheetDoc.sheet.viewPorts.Add(newViewport);
            sheetDoc.UpdateSSheet(sheetDoc.sheet);
            // An empty binding leaves the sheet's existing binding untouched.
            if (!bind.IsEmpty)
            {
                sheetDoc.SetBinding(bind);
            }

            Singleton<Markers2>.Instance.HandleNewPortAddedToTheSheet(sheetDoc);

            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEET_FULLVIEW_SCREEN;//go back to Sheed 2D view
        }
        #endregion

        /// <summary>
        /// Order matters: the old mode is closed before the new one is built, so the old mode's
        /// cleanup (such as reconnecting the toolbar) happens before the new mode's setup.
        /// </summary>
        void ChangeCurrentMode(Func<IMode> modeGetter)
        {
            var wasVisible = IsVisible;

            // A nested swap is only logged, not blocked; the swap still proceeds.
            if (IsChangingState)
            {
                Debug.LogError("Change ISectionMode recursive");
            }

            IsChangingState = true;

            if (currentMode != null)
            {
                currentMode.Close();
            }

            currentMode = modeGetter();

            // Clicks and statistics are toggled only on a visibility flip, so swapping between two
            // visible modes keeps the handler connected once.
            if (IsVisible != wasVisible)
            {
                if (IsVisible)
                {
                    Clicks3D.Instance.ConnectHandler(clicks3DHandler);
                }
                else
                {
                    Clicks3D.Instance.DisconnectHandler(clicks3DHandler);
                }

                context.box.ToggleSendStatOnAction(IsVisible);
                context.plane.ToggleSendStatOnAction(IsVisible);
            }

            // The toolbar block is read, its section toggle set from the new mode, assigned back,
            // and CallChange publishes the update.
            var block3D = context.toolbarConnection.view3D;
            block3D.toggleSection = currentMode.IsClearSectionVisible;
            context.toolbarConnection.view3D = block3D;
            context.toolbarConnection.CallChange();

            IsChangingState = false;

            // Activate runs after the guard is cleared, so a mode may start its own work here.
            currentMode.Activate();
        }

        /// <summary>
        /// Visible target state picks box mode when a box cut exists, otherwise plane mode; leaving
        /// the section state minimizes.
        /// </summary>
        protected void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            // Message and modal boxes sit over the section UI, so they must not minimize it.
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
            {
                return;
            }

            var isVisibleNow = to == thisState;

            // No action when visibility already matches, for example after OpenEditBox has set its
            // own mode before SetThisState.
            if (IsVisible != isVisibleNow)
            {
                CameraArea.ToggleHandler(cameraConnection, isVisibleNow);

                if (isVisibleNow)
                {
                    if (SceneBuilder.IsBoxCutPresentProp.Value)
                    {
                        ChangeCurrentMode(SectionBoxModeRegular_Getter);
                    }
                    else
                    {
                        ChangeCurrentMode(SectionPlaneModeRegular_Getter);
                    }
                }
                else
                {
                    ChangeCurrentMode(MinimizedMode_Getter);
                }
            }
        }

        /// <summary>
        /// Once the new issue is done, the app returns to the section state.
        /// </summary>
        void HandleOnCreateNewIssue()
        {
            Action handlerDone = () => { SetThisState(); };
            LSingleton<SceneScreenLogic>.Instance.CreateNewIssue(false, null, null, handlerDone, null);
        }

        public void AddViewpoint()
        {
            Statistics.AddStat(StatActionType.CreateViewpoint, "initiator", "section_cut");
            DocumentHelper.CreateNewViewpoint();
        }

        /// <summary>
        /// Each mode decides itself how to react to a switch between box and plane clipping.
        /// </summary>
        void SceneBuilder_ClippingModeChanged(bool byMapClipping)
        {
            currentMode.HandleClippingModeChanged();
        }

        #region IssueEdit3D
        void CancelIssueEdit()
        {
            LSingleton<SceneScreenLogic>.Instance.OpenWithIssueTracker();
        }

        void UpdateIssue3DWithSection(NN<MarkerComponent> issue)
        {
            LSingleton<SceneScreenLogic>.Instance.OpenEditIssue3d(issue.nn);
        }
        #endregion

        #region Close
        void CloseButton()
        {
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
        }
        #endregion

        #region Clicks3D Handler
        /// <summary>
        /// Click policy while section UI is shown: no 3D tooltip, teleport allowed, and a second
        /// click moves the plane cut.
        /// </summary>
        class Clicks3DConnection : IClicks3DConnection
        {
            SectionPlaneModel plane;

            public Clicks3DConnection(SectionPlaneModel plane)
            {
                this.plane = plane;
            }

            public bool Allows3DTooltip()
            {
                return false;
            }

            public bool AllowsTeleport()
            {
                return true;
            }

            public void HandleClick(Vector2 positionUI)
            {
                // no need
            }

            /// <summary>
            /// The UI position is converted into camera space before the plane model tries to move
            /// the cut there.
            /// </summary>
            public void HandleSecondClick(Vector2 positionUI)
            {
                Vector2 clickInModelGroup = UnityHelpers.AdoptUIToCamera(positionUI);
                //Moves the PlaneCut on 3d closwise to the click position.
                plane.TryRepositoinCut(clickInModelGroup);
            }
            public void HandleContextMenu(Vector2 positionUI) { }
            public void HandleClickVR(Ray ray) { }
            public void HandleSecondClickVR(Ray ray) { }

        }
        #endregion
    }
}
