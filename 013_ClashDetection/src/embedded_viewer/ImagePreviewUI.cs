/*
 * Serializable UI sections of the embedded document viewer. They cover a document header with
 * name, revision and offline state, plus toolbars for sheets, flat images and 360 images. Each
 * section builds its presenters in Init and binds them in Connect to a Connection object of
 * evented properties and button connections. Init must run before Connect, because Connect calls
 * into those presenters. Null connections or null fields are passed on to the presenters, and each
 * toolbar sets its container state from whether a connection was given. Nested helper classes turn
 * a revision flag and a sync date into display strings.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using vim;
using ui5;
using aux;
using UnityEngine.SceneManagement;

namespace embedded_viewer
{
    /// <summary>
    /// Header widgets and action buttons bound to the loaded document. In Unity, renaming a
    /// serialized field drops the reference assigned to it in existing scenes and prefabs.
    /// </summary>
    [Serializable]
    public class DependentUI
    {
        [SerializeField]
        Text docName;
        [SerializeField]
        Button refresh;
        [SerializeField]
        ButtonToggle5 revisions;
        [SerializeField]
        Button export;
        [SerializeField]
        ButtonToggle5 makeAvaliableOffline;
        [SerializeField]
        Button turnInto2d;
        [SerializeField]
        Button showAs2d;
        [SerializeField]
        Button showInCdeGallery;
        [SerializeField]
        ImageToolbar imageToolbar;
        [SerializeField]
        ImageToolbar360 imageToolbar360;
        [SerializeField]
        SheetToolbar sheetToolbar;
        [SerializeField]
        ToggleActive5 historyGameObject;
        [SerializeField]
        ToggleActive5 historyOldHighlight;
        [SerializeField]
        ToggleActive5 offlinePanel;
        [SerializeField]
        OfflineLayoutUI offileLayout;

        UIConnection.TextPresenter namePS;
        UIConnection.VisibilityPresenter offlinePS;
        UIConnection.VisibilityPresenter historyOldHighlightPS;
        UIConnection.VisibilityPresenter historyGameObjectPS;
        UIConnection.IconBtnPresenter exportPS;
        UIConnection.IconBtnPresenter refreshPS;
        UIConnection.IconTogglePresenter revisionsPS;
        UIConnection.IconTogglePresenter maoPS;
        UIConnection.IconBtnPresenter turnInto2dPS;
        UIConnection.IconBtnPresenter showAs2dPS;
        UIConnection.IconBtnPresenter showInCdeGalleryPS;

        /// <summary>
        /// The three toolbars are initialized first, then one presenter is built per widget.
        /// Connect dereferences every one of these presenters.
        /// </summary>
        public void Init()
        {
            sheetToolbar.Init();
            imageToolbar.Init();
            imageToolbar360.Init();

            namePS = new UIConnection.TextPresenter(docName);
            offlinePS = new UIConnection.VisibilityPresenter(offlinePanel);
            historyOldHighlightPS = new UIConnection.VisibilityPresenter(historyOldHighlight);
            historyGameObjectPS = new UIConnection.VisibilityPresenter(historyGameObject);
            exportPS = new UIConnection.IconBtnPresenter(export);
            refreshPS = new UIConnection.IconBtnPresenter(refresh);
            revisionsPS = new UIConnection.IconTogglePresenter(revisions);
            maoPS = new UIConnection.IconTogglePresenter(makeAvaliableOffline);
            turnInto2dPS = new UIConnection.IconBtnPresenter(turnInto2d);
            showAs2dPS = new UIConnection.IconBtnPresenter(showAs2d);
            showInCdeGalleryPS = new UIConnection.IconBtnPresenter(showInCdeGallery);
        }

        /// <summary>
        /// Rebinds every presenter on each call. A null connection, or a null field within it, is
        /// passed straight through to the matching presenter.
        /// </summary>
        public void Connect(Connection connection)
        {
            IGetEventedProperty<string> textProp = null;
            // The name is wrapped in a NameConnection only when a text property exists, so that
            // old revisions get the tagged prefix; otherwise the name presenter receives null.
            if (connection?.text != null)
            {
                var connectName = new NameConnection(connection.text, connection.isLatestRevision);
                textProp = connectName.NameProp;
            }

            namePS.Connect(textProp);

            IGetEventedProperty<string> syncDateProp = null;
            // Without a sync date, the offline layout receives null instead of a formatted string.
            if (connection?.offlineSyncDate != null)
            {
                var connectSyncDate = new LastSyncDateConnection(connection.offlineSyncDate);
                syncDateProp = connectSyncDate.NameProp;
            }
            offileLayout.Connect(syncDateProp);

            offlinePS.Connect(connection?.isOffline);
            IGetEventedProperty<bool> isOldRevisionProp = null;
            // The old-revision highlight gets an observer over the nullable latest-revision flag,
            // built with false as its first argument. When the connection has no such flag, the
            // highlight receives null.
            if (connection?.isLatestRevision != null)
            {
            isOldRevisionProp = new EventedPropObserver<bool?>(false, connection?.isLatestRevision);
            }
            historyOldHighlightPS.Connect(isOldRevisionProp);
            historyGameObjectPS.Connect(connection?.revisionsPanelVisible);
            exportPS.Connect(connection?.export);
            refreshPS.Connect(connection?.refresh);
            revisionsPS.Connect(connection?.revisions);
            maoPS.Connect(connection?.makeAvaliableOffline);
            turnInto2dPS.Connect(connection?.turnInto2d);
            showAs2dPS.Connect(connection?.showAs2d);
            showInCdeGalleryPS.Connect(connection?.showInCdeGallery);
            imageToolbar.Connect(connection?.imageToolbarConnection);
            imageToolbar360.Connect(connection?.imageToolbar360Connection);
            sheetToolbar.Connect(connection?.sheetToolbarConnection);
        }

        /// <summary>
        /// Plain holder of bindings for the header and toolbars. Any field may be null, and the
        /// matching presenter is then given null. Export is typed as the IIconButtonConnection
        /// interface, while the other buttons use the concrete IconButtonConnection class.
        /// </summary>
        public class Connection
        {
            public IGetEventedProperty<string> text;
            public IGetEventedProperty<bool?> isLatestRevision;
            public IGetEventedProperty<bool> isOffline;
            public IGetEventedProperty<DateTime?> offlineSyncDate;
            public IGetEventedProperty<bool> revisionsPanelVisible;
            public IIconButtonConnection export;
            public IconButtonConnection refresh;
            public IconButtonConnection turnInto2d;
            public IconButtonConnection showAs2d;
            public IconButtonConnection showInCdeGallery;
            public IconToggleButtonConnection revisions;
            public IconToggleButtonConnection makeAvaliableOffline;
            public ImageToolbar.Connection imageToolbarConnection;
            public ImageToolbar360.Connection imageToolbar360Connection;
            public SheetToolbar.Connection sheetToolbarConnection;
        }

        /// <summary>
        /// Formats a nullable date as a "Last Sync:" line with the local date followed by the time.
        /// A null date yields a null string.
        /// </summary>
        public class LastSyncDateConnection
        {
            IGetEventedProperty<DateTime?> dateProp;
            EventedProperty<string> result;
            public IGetEventedProperty<string> NameProp => result;

            public LastSyncDateConnection(IGetEventedProperty<DateTime?> dateProp)
            {
                result = new EventedProperty<string>();
                Connect(dateProp);
            }

            /// <summary>
            /// Unhooks the previous property before hooking the new one, so repeated calls keep a
            /// single subscription. The current value is formatted at once, and a null property
            /// yields a null string.
            /// </summary>
            public void Connect(IGetEventedProperty<DateTime?> dateProp)
            {
                if (this.dateProp != null)
                    this.dateProp.OnChanged -= Refresh;

                this.dateProp = dateProp;

                if (this.dateProp != null)
                    this.dateProp.OnChanged += Refresh;

                Refresh(dateProp?.Value);
            }

            void Refresh(DateTime? date)
            {
                if (date == null)
                    result.Value = null;
                else
                    result.Value = $"Last Sync: {Markers2.GetDateString_ToLocal(date.Value, false, true)} {Markers2.GetTimeString(date.Value)}";
            }
        }
        /// <summary>
        /// Produces the display name, adding an old-version tag in the constant colour when the
        /// revision flag is false. When no revision property is given, one holding true is used
        /// instead, so only the plain name is shown.
        /// </summary>
        private class NameConnection
        {
            IGetEventedProperty<string> stringProp;
            IGetEventedProperty<bool?> isLatestRevisionProp;
            EventedProperty<string> result;
            public IGetEventedProperty<string> NameProp => result;

            const string color = "#FF8C19FF"; // orange

            public NameConnection(IGetEventedProperty<string> stringProp, IGetEventedProperty<bool?> isLatestRevisionProp = null)
            {
                this.stringProp = stringProp;
                this.isLatestRevisionProp = isLatestRevisionProp;

                if (this.isLatestRevisionProp == null)
                    this.isLatestRevisionProp = new EventedProperty<bool?>(true);

                // Starts as an empty string, then Init immediately replaces it with the first
                // computed name.
                result = new EventedProperty<string>("");
                Init();
            }

            void Init()
            {
                // Both handlers ignore the value they receive and rebuild from the two properties
                // together, so a change to either one gives a consistent string.
                stringProp.OnChanged += val => { Refresh(); };
                isLatestRevisionProp.OnChanged += val => { Refresh(); };
                Refresh();
            }

            void Refresh()
            {
                // Only an explicit false marks an old revision; null and true both show the plain
                // name. For "Plan A" with false, the result is the coloured, bracketed OLD_VERSION
                // text followed by a space and "Plan A".
                if (isLatestRevisionProp.Value == false)
                {
                    result.Value = $"<color={color}>[{UserText.OLD_VERSION}]</color> {stringProp.Value}";
                }
                else
                {
                    result.Value = stringProp.Value;
                }

            }
        }
    }

    /// <summary>
    /// Navigation buttons exposed as public fields. Nothing here wraps them in presenters or binds
    /// them through a Connection.
    /// </summary>
    [Serializable]
    public class IndependentUI
    {
        [SerializeField]
        public Button exit;
        [SerializeField]
        public Button next;
        [SerializeField]
        public Button previous;
    }

    /// <summary>
    /// Toolbar for paged documents, with previous and next page buttons, a page number field, a
    /// total page count and zoom buttons.
    /// </summary>
    [Serializable]
    public class SheetToolbar
    {
        [SerializeField]
        ToggleActive5 container;
        [SerializeField]
        Button prevPage;
        [SerializeField]
        Button nextPage;
        [SerializeField]
        InputField input;
        [SerializeField]
        Text totalPages;
        [SerializeField]
        Button zoomIn;
        [SerializeField]
        Button fitToScreen;
        [SerializeField]
        Button zoomOut;

        UIConnection.TextPresenter totalPagesPS;
        UIConnection.IconBtnPresenter prevPagePS;
        UIConnection.IconBtnPresenter nextPagePS;
        UIConnection.IconBtnPresenter zoomInPS;
        UIConnection.IconBtnPresenter fitToScreenPS;
        UIConnection.IconBtnPresenter zoomOutPS;
        UIConnection.NumericInputPresenter currentPageInputPS;

        /// <summary>
        /// Bindings for the sheet toolbar. The current page and the entered-page handler go to a
        /// single numeric input presenter.
        /// </summary>
        public class Connection
        {
            public IconButtonConnection prevPage;
            public IconButtonConnection nextPage;
            public IGetEventedProperty<string> totalPages;
            public IGetEventedProperty<int> currentPage;
            public Action<int> UserEnteredPageHandler;
            public IconButtonConnection zoomIn;
            public IconButtonConnection fitToScreen;
            public IconButtonConnection zoomOut;
        }

        public void Init()
        {
            prevPagePS = new UIConnection.IconBtnPresenter(prevPage);
            nextPagePS = new UIConnection.IconBtnPresenter(nextPage);
            zoomInPS = new UIConnection.IconBtnPresenter(zoomIn);
            fitToScreenPS = new UIConnection.IconBtnPresenter(fitToScreen);
            zoomOutPS = new UIConnection.IconBtnPresenter(zoomOut);
            totalPagesPS = new UIConnection.TextPresenter(totalPages);
            currentPageInputPS = new UIConnection.NumericInputPresenter(input);
        }

        /// <summary>
        /// Container state is set from whether a connection was given, and with null every
        /// presenter receives null. The page input gets the current page property and the handler
        /// it calls with the number the user enters.
        /// </summary>
        public void Connect(Connection connection)
        {
            container.SetState(connection != null);
            totalPagesPS.Connect(connection?.totalPages);
            prevPagePS.Connect(connection?.prevPage);
            nextPagePS.Connect(connection?.nextPage);
            zoomInPS.Connect(connection?.zoomIn);
            fitToScreenPS.Connect(connection?.fitToScreen);
            zoomOutPS.Connect(connection?.zoomOut);
            currentPageInputPS.Connect(connection?.currentPage, connection?.UserEnteredPageHandler);
        }
    }

    /// <summary>
    /// Toolbar for flat images, with zoom, fit to screen and a button that switches to the 360
    /// view.
    /// </summary>
    [Serializable]
    public class ImageToolbar
    {
        [SerializeField]
        ToggleActive5 container;
        [SerializeField]
        Button zoomIn;
        [SerializeField]
        Button fitToScreen;
        [SerializeField]
        Button zoomOut;
        [SerializeField]
        Button viewAs360Image;

        UIConnection.IconBtnPresenter zoomInPS;
        UIConnection.IconBtnPresenter zoomOutPS;
        UIConnection.IconBtnPresenter fitToScreenPS;
        UIConnection.IconBtnPresenter viewAs360ImagePS;

        public class Connection
        {
            public IconButtonConnection zoomIn;
            public IconButtonConnection fitToScreen;
            public IconButtonConnection zoomOut;
            public IconButtonConnection viewAs360Image;
        }

        public void Init()
        {
            zoomInPS = new UIConnection.IconBtnPresenter(zoomIn);
            zoomOutPS = new UIConnection.IconBtnPresenter(zoomOut);
            viewAs360ImagePS = new UIConnection.IconBtnPresenter(viewAs360Image);
            fitToScreenPS = new UIConnection.IconBtnPresenter(fitToScreen);
        }

        /// <summary>
        /// Container state is set from whether a connection was given, so a null connection passes
        /// false and leaves all four buttons unbound.
        /// </summary>
        public void Connect(Connection connection)
        {
            container.SetState(connection != null);
            zoomInPS.Connect(connection?.zoomIn);
            fitToScreenPS.Connect(connection?.fitToScreen);
            zoomOutPS.Connect(connection?.zoomOut);
            viewAs360ImagePS.Connect(connection?.viewAs360Image);
        }
    }

    /// <summary>
    /// Toolbar for the 360 view, with zoom buttons, a button that returns to the flat image and a
    /// gyro toggle.
    /// </summary>
    [Serializable]
    public class ImageToolbar360
    {
        [SerializeField]
        ToggleActive5 container;
        [SerializeField]
        Button zoomIn;
        [SerializeField]
        Button zoomOut;
        [SerializeField]
        Button viewAsRegularImage;
        [SerializeField]
        ButtonToggle5 gyroToggle;

        UIConnection.IconBtnPresenter zoomInPS;
        UIConnection.IconBtnPresenter zoomOutPS;
        UIConnection.IconBtnPresenter viewAsRegularImagePS;
        UIConnection.IconTogglePresenter gyroTogglePS;

        public class Connection
        {
            public IconButtonConnection zoomIn;
            public IconButtonConnection zoomOut;
            public IconButtonConnection viewAsRegularImage;
            public IconToggleButtonConnection gyroToggle;
        }

        public void Init()
        {
            zoomInPS = new UIConnection.IconBtnPresenter(zoomIn);
            zoomOutPS = new UIConnection.IconBtnPresenter(zoomOut);
            viewAsRegularImagePS = new UIConnection.IconBtnPresenter(viewAsRegularImage);
            gyroTogglePS = new UIConnection.IconTogglePresenter(gyroToggle);
        }

        /// <summary>
        /// Works like the flat image toolbar's Connect, except the gyro control is bound through a
        /// toggle presenter rather than a button presenter.
        /// </summary>
        public void Connect(Connection connection)
        {
            container.SetState(connection != null);
            zoomInPS.Connect(connection?.zoomIn);
            zoomOutPS.Connect(connection?.zoomOut);
            viewAsRegularImagePS.Connect(connection?.viewAsRegularImage);
            gyroTogglePS.Connect(connection?.gyroToggle);
        }
    }
}
