/*
 * Shows the project gallery and keeps it in step with login, network and the loaded project.
 * Leaving the minimized state clears the search, asks for a user licence update and schedules a
 * repaint, while minimizing empties the gallery controller. OnEnable and OnDisable attach and
 * detach the connection, loaded project and ticket handlers, which rebuild the gallery while it is
 * visible or focus the loaded project. ProcessStateChanging decides on each screen change whether
 * to show, delay or minimize, and sends the user to login first when authorization is needed.
 * Repaints are deferred: requests set a flag that Update handles once per visible frame.
 */
using System;
using System.Collections;
using UnityEngine;
using aux;
using licenses;
using ui;
using application.logic;
using amazon.lib;
using ui.common;

namespace ui.screens.gallery.mvc
{
    public sealed class ProjectsScreen : GalleryScreen
    {
public static ProjectsScreen Instance => Singleton<ProjectsScreen>.Instance;
#pragma warning disable 0612

        [Header("Project gallery")]
        [SerializeField] Area storageFilter;
        [SerializeField] private ProjectFilters filter;

        [Space]
        [SerializeField] private Area authWarningGroup;
        [SerializeField] iGUI.iGUIElement galleryGroup;
        [SerializeField] private Area authElement;

#pragma warning restore 0612

        /// <summary>
        /// Making the toolbar passive also makes the storage filter area passive.
        /// </summary>
        protected override bool ToolbarPassivity
        {
            set
            {
                base.ToolbarPassivity = value;
                storageFilter.Passive = value;
            }
        }

        protected override void Start()
        {
            base.Start();
            // Registers the project filter so its changes reach the gallery filtering.
            filterRequestManager.ConnectRequest(filter);

            this.OriginalStateChanged += (bool minimized) => {
                if (minimized) {
                    OnViewDidDisappear ();
                } else {
                    OnViewDidAppear ();
                }
            };

            Controller.OnElementWasAdded   += ProjectElementWasAdded;
            // A changed element is passed on only when it is the focused one.
            Controller.OnElementWasChanged += (GalleryElementModel element) =>
            {
                if (element == Controller.FocusedItem)
                    OnFocusedItemWasChangedHandler(element);
            };
            Controller.OnFocusedItemWasChanged += OnFocusedItemWasChangedHandler;
            Controller.OnFocusedItemWillShow   += OnFocusedItemWasChangedHandler;
            Controller.OnFocusedItemWillHide   += OnFocusedItemWasChangedHandler;
            // Called once with the current focus so the screen starts in step.
            OnFocusedItemWasChangedHandler(Controller.FocusedItem);
			
            authElement.clickCallback += () => {
                Singleton<LoginScreen>.Instance.Show();
            };
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            // On the macOS player, the close button is passive while no project is loaded.
            if (Application.platform == RuntimePlatform.OSXPlayer)
                closeButton.Passive = LoadedProject.Instance == null;

            amazon.lib.Web.OnConnectionChanged += InternetConnectionChanged;
            LoadedProject.OnProjectWasChanged += LoadedProjectChanged;
            Singleton<RevisionControl>.Instance.TicketChanged += CurrentUserChanged;
            // Called once with the current project so the close button and the focus are set
            // without waiting for a change.
            LoadedProjectChanged(null, LoadedProject.Instance);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            amazon.lib.Web.OnConnectionChanged -= InternetConnectionChanged;
            if (Singleton<RevisionControl>.Instance != null)
                Singleton<RevisionControl>.Instance.TicketChanged -= CurrentUserChanged;

            if (Singleton<ProjectOpener>.Instance != null)
                LoadedProject.OnProjectWasChanged -= LoadedProjectChanged;
        }

        void OnViewDidAppear()
        {
            ClearSearch();

            // A repaint is requested now and again when the licence request answers, whether it
            // succeeded or failed.
            amazon.lib.RevisionControl.RequestUpdateUserLicenses((ResultInfo info) => {
                if (info.IsOk)
                    Debug.Log("RequestUpdateUserLicenses SUCCESSFULLY ended");
                else
                    Debug.Log("RequestUpdateUserLicenses FAILED, result: " + info.ToString());
                FireRepaintRequest();
            });
            FireRepaintRequest();
        }

        void OnViewDidDisappear()
        {
            Controller.Clear();
        }

        protected override void ProcessStateChanging(ScreensEnum @from, ScreensEnum to)
        {
            // Message and modal boxes open over the gallery and leave its state unchanged.
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
                return;

            if (to == ScreensEnum.PROJECTS_GALLERY_SCREEN)
            {
                // Coming back from the progress or modal screen slides in from the right; any
                // other source uses the unboxing animation.
                AnimationType = from == ScreensEnum.PROGRESS_SCREEN || from == ScreensEnum.MODAL_SCREEN ? AnimationEnum.Right : AnimationEnum.Unboxing;

                var singleton = Singleton<RevisionControl>.Instance;
                if (singleton.NeedAuthorization)
                {
                    // When this callback runs, the gallery is shown directly if it is already the
                    // current state; otherwise it becomes the current state.
                    Action beforeEditor = () =>
                    {
                        if (Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.PROJECTS_GALLERY_SCREEN)
                        {
                            StopAllCoroutines();
                            Minimized = false;
                        }
                        else
                            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
                    };

                    Singleton<LoginScreen>.Instance.ShowNextFrame(beforeEditor);
                }
                else
                {
                    // Stopping coroutines cancels a pending MinimizeWithDelay, so a delayed
                    // minimize cannot hide the gallery after it is shown.
                    StopAllCoroutines();
                    Minimized = false;
                }
                return;
            }

            if (to == ScreensEnum.PROGRESS_SCREEN || to == ScreensEnum.MODAL_SCREEN)
            {
                // The progress and modal screens minimize the gallery after 0.3 seconds; every
                // other target minimizes it at once.
                IEnumerator thr = MinimizeWithDelay(0.3f);
                StartCoroutine(thr);
                return;
            }

            Minimized = true;
        }

        /// <summary>
        /// Several repaint requests in one frame lead to a single Repaint.
        /// </summary>
        private bool _needToBeRepainted;

        void Update()
        {
            // While the screen is hidden, the flag stays set, so the repaint happens on the first
            // visible frame.
            if (!Visible)
                return;

            if (_needToBeRepainted)
            {
                Repaint();
                _needToBeRepainted = false;
            }
        }

        void FireRepaintRequest()
        {
            _needToBeRepainted = true;
        }

        void Repaint()
        {
            var value = LicensesHelper.DoesAuthenticationNeed;
			
            // The warning shows only when authentication is needed, and the gallery's bottom
            // margin takes its height. For example, a 40 px warning gives a bottom margin of 40,
            // and the margin is 0 once the warning is hidden.
            this.authWarningGroup.enabled = value;

            var m = this.galleryGroup.margin;
            m.bottom = value ? (int)this.authWarningGroup.rect.height : 0;
            this.galleryGroup.margin = m;

            Holder.refreshRect();
        }

        private void OnFocusedItemWasChangedHandler(GalleryElementModel to)
        {
        }

        private void ProjectElementWasAdded(GalleryElementModel e)
        {
            var model = e as ProjectElementModel;
            if (model == null)
                return;

            // A new element takes focus when nothing is focused or when its project is cloud, and
            // in both cases only if its project is loaded.
            if (Controller.FocusedItem == null || model.Project.IsCloud)
            {
                if (model.ProjectAdapter.IsProjectLoaded)
                    Controller.FocusedItem = model;
            }
        }

        void CurrentUserChanged(ITicket ticket)
        {
            // The user ticket changed; the gallery is rebuilt only while it is visible.
            if (Visible)
                Controller.Rebuild();
        }

        void InternetConnectionChanged(bool connected)
        {
            if (Visible)
                Controller.Rebuild();
        }

        private void LoadedProjectChanged(ralveto.Project from, ralveto.Project to)
        {
            if (Application.platform == RuntimePlatform.OSXPlayer)
                closeButton.Passive = to == null;

            // Focus moves only when a non-empty id is found, so no project or an unknown id leaves
            // focus where it is.
            var id = to != null ? ProjectHelper.Id(to) : null; // may be NULL!!
            if (!String.IsNullOrEmpty(id))
                Controller.FocusElement(id);
        }

        protected override void Quit()
        {
            // Quitting reverts the feature state only when a project is loaded; otherwise it does
            // nothing.
            var project = LoadedProject.Instance;
            if (project != null)
                Singleton<FeaturesController>.Instance.RevertState();
        }
    }
}
