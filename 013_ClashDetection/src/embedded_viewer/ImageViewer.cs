/*
 * Shows an image in an embedded viewer mode by tying a viewer item, an image presenter, a gesture
 * system and the image toolbar together. The constructor routes toolbar buttons to presenter
 * actions, turns the mode container on and subscribes to the presenter's loaded state. When
 * content is loaded, the gesture system is rebuilt with the presenter's handler and the mode's
 * gesture target, switched on, and the image is fitted; zoom and fit do nothing while gestures are
 * inactive. Attachment items load directly and offer export but no revisions, while CDE items pass
 * loading and revision choice to their base class.
 */
using System;
using System.Collections.Generic;
using aux;
using loader;
using RevisionStory;
using UnityEngine;

namespace embedded_viewer
{
    public class ImageViewer : BaseImageViewer
    {
        /// <summary>
        /// References set up in the scene: the container is switched on when the viewer opens and
        /// off when it closes, and the gesture target is handed to the gesture system next to the
        /// presenter's handler.
        /// </summary>
        [Serializable] public struct ModeData
        {
            [SerializeField] public ui5.ToggleActive5 container;
            [SerializeField] public GestureTargetHandler5 gestureTarget;
        }
        /// <summary>
        /// Groups the constructor's dependencies: revisions goes to the base class, and the viewer
        /// keeps the other three.
        /// </summary>
        public struct InitData
        {
            public ImagePresenter presenter;
            public RevisionStory.IRevisionStoryTable revisions;
            public ModeData modeData;
            public GestureSystem gestureSystem;

            public InitData(ImagePresenter presenter, RevisionStory.IRevisionStoryTable revisions, ModeData modeData, GestureSystem gestureSystem)
            {
                this.presenter = presenter;
                this.revisions = revisions;
                this.modeData = modeData;
                this.gestureSystem = gestureSystem;
            }
        }

        public class AttachmentImageViewerItem : AttachmentViewerItemBase, IImageViewerItem, IViewerItem
        {
            private IconButtonConnection exportConnection;

            /// <summary>
            /// The export connection is created once, so GetExportConnection returns the same
            /// instance on every call.
            /// </summary>
            public AttachmentImageViewerItem(MarkerAttach attach) : base(attach)
            {
                exportConnection = new IconButtonConnection(HandleExport); 
            }

            public override IIconButtonConnection GetExportConnection()
            {
                return exportConnection;
            }


            void IImageViewerItem.LoadIn(BaseImagePresenter presenter)
            {
                // A null success handler is passed, so this item gets no callback when the load
                // finishes.
                presenter.Load(attach, (IImageSuccessHandler)null);
            }

            /// <summary>
            /// Left empty because an attachment has no revisions to switch between.
            /// </summary>
            void IImageViewerItem.SelectRevision(NN< IRevisionItem > revisionItem)
            {
            }

            private void HandleExport()
            {
                ExportAttachmentAsImage exportService = new ExportAttachmentAsImage();
                exportService.Export(attach);
            }
            
            ICanSelectMyLastVersion IImageViewerItem.CanSelectLastVersion()
            {
                // Returning null means an attachment offers no way to select its last version.
                return null;
            }

        }

        public class CdeImageViewerItem : CdeViewerItemBase, IImageViewerItem, IViewerItem
        {
            public CdeImageViewerItem(ICdeFile cdeFile) : base(cdeFile)
            {
            }

            ICanSelectMyLastVersion IImageViewerItem.CanSelectLastVersion()
            {
                // The item returns itself, so its class, through its base, has to implement
                // ICanSelectMyLastVersion.
                return this;
            }

            void IImageViewerItem.LoadIn(BaseImagePresenter presenter)
            {
                LoadImageIn(presenter);
            }

            void IImageViewerItem.SelectRevision(NN< IRevisionItem > revisionItem)
            {
                SelectRevisionInternal(revisionItem.nn);
            }
        }

        private readonly ImagePresenter presenter;
        private readonly ModeData modeData;
        private readonly GestureSystem gestureSystem;
        private readonly Func<RectOffset> marginsGetter;

        /// <summary>
        /// Raised by the toolbar's 360 button; the viewer only forwards the click, and listeners do
        /// the actual switch.
        /// </summary>
        public event Action OnViewAs360Image; 

        public ImageViewer(InitData initData, IImageViewerItem item, Func< RectOffset > marginsGetter, bool tryOpenRevisionsPanel = false) : base(item, initData.revisions, tryOpenRevisionsPanel)
        {
            this.presenter = initData.presenter;
            this.modeData = initData.modeData;
            this.gestureSystem = initData.gestureSystem;
            this.marginsGetter = marginsGetter;

            ImageToolbar.Connection connection = new ImageToolbar.Connection();
            connection.zoomIn = new IconButtonConnection(HandleZoomIn);
            connection.zoomOut = new IconButtonConnection(HandleZoomOut);
            // Fit to screen reuses Fit, so every press also reapplies the current margins.
            connection.fitToScreen = new IconButtonConnection(Fit);
            connection.viewAs360Image = new IconButtonConnection(ViewAs360Image);

            toolbarConnection.imageToolbarConnection = connection;
            Toggle(modeActive: true);
            Subscribe();
        }

        private void ViewAs360Image()
        {
            OnViewAs360Image?.Invoke();
        }

        protected override void Subscribe()
        {
            base.Subscribe();
            // Unsubscribe removes this same method group from OnChanged, so the two methods must
            // keep using HandleLoadedChanged.
            presenter.HasContent.SetHandlerAndRefresh( HandleLoadedChanged );
        }

        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            presenter.HasContent.OnChanged -= HandleLoadedChanged;
        }

        /// <summary>
        /// When loaded, the handler list is rebuilt before activation so gestures reach the new
        /// content; when unloaded, gestures are only switched off. Fit always resets the margins
        /// but fits only while gestures are active.
        /// </summary>
        private void HandleLoadedChanged(bool loaded)
        {
            if (loaded)
            {
                gestureSystem.Refresh(new List<IGestureHandler>()
                {
                    presenter.GetGestureHandler(),
                    modeData.gestureTarget
                });
            }
            gestureSystem.SetActive(loaded, true);
            Fit();
        }

        private void Toggle(bool modeActive)
        {
            modeData.container.SetState(modeActive);
        }
        private void Fit()
        {
            // If marginsGetter is null, SetMargins is called with null.
            presenter.SetMargins(marginsGetter?.Invoke());
            
            // Gestures are active only after content has loaded, so fitting is skipped while
            // nothing is shown.
            if(gestureSystem.IsActive)
                presenter.Fit();
        }

        private void HandleZoomOut()
        {
            if(gestureSystem.IsActive)
                presenter.ZoomOut();
        }

        private void HandleZoomIn()
        {
            if(gestureSystem.IsActive)
                presenter.ZoomIn();
        }

        /// <summary>
        /// The operation argument is unused; the item chooses how it loads into the presenter.
        /// </summary>
        protected override void Load(Operation op)
        {
            item.LoadIn(presenter);
        }

        public override void Close()
        {
            base.Close();
            Toggle(modeActive: false);
            presenter.AbortLoadingAndClear();
            // Runs the unloaded path directly: gestures are switched off and margins are reset
            // without fitting.
            HandleLoadedChanged(loaded: false);
        }

    }
}
