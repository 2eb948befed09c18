/*
 * Hosts the 2D stamp mode screen. It exposes its serialized buttons and widgets through
 * ISheetStampSelectUI and ISheetStampCreateUI, so the code driving select and create modes sees
 * only those interfaces. Visibility means the canvas is enabled, and the stamp list is activated
 * or deactivated with it. Open and Close also toggle the bottom toolbar and a subscription to the
 * right panel's visibility, which is mirrored onto a placeholder object. The right panel is a
 * singleton that may appear after Awake, so its setup runs at once or on its OnInstantiated event.
 * Frame updates are passed to create-mode subscribers only while the screen is visible.
 */
using System;
using aux;
using iGUI;
using markup;
using ui5;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using Image = UnityEngine.UI.Image;
using Selectable = UnityEngine.UI.Selectable;
using Text = UnityEngine.UI.Text;
using MarkupsViewDecorator = GalnotroNs.MarkupsViewDecorator;

namespace ui6
{
    public class StampsMode2D : MonoBehaviour, ISheetStampSelectUI, ISheetStampCreateUI
    {
        [SerializeField] Canvas canvas;

        [SerializeField] public StampsListUI list;
        [SerializeField] public StampsModeBottomToolbar2D bottomToolbar;

        [SerializeField] public GUIGesturesHandler5 guiBlockers5;

        [SerializeField] public GUIGesturesHandler guiBlockers;
        [SerializeField] public StampsMarkupShapeDrawer5 markupsManager;


        [SerializeField] public ToggleActive5 offlinePanel;

        [SerializeField] public embedded_viewer.OfflineLayoutUI offlineLayout;

        /// <summary>
        /// Looked up from the singleton on every access rather than cached.
        /// </summary>
        public StampModeRightPanel rightPanel => Singleton<StampModeRightPanel2D>.Instance;
        bool isRightPanelExist => Singleton<StampModeRightPanel2D>.IsInstantiated();


        /// <summary>
        /// canvas.enabled is the single source of truth for visibility; the setter keeps the list's
        /// active state in step with it.
        /// </summary>
        private bool Visible
        {
            get => canvas.enabled;
            set
            {
                canvas.enabled = value;
                if (value)
                {
                    list.Actiate();
                }
                else
                {
                    list.Deactivate();
                }
            }
        }

        #region standard select mode

        [Header("standard select mode")]
        [SerializeField] GameObject standardTopToolBar;

        [SerializeField] Button gallery;
        [SerializeField] Button manageStamps;
        [SerializeField] Button createStamp;

        [SerializeField] Button close;
        [SerializeField] Button next;
        [SerializeField] Button prev;

        [SerializeField] Button zoomIn;
        [SerializeField] Button zoomOut;
        [SerializeField] Button zoomFit;

        [SerializeField] Button historyBack;
        [SerializeField] Button historyForward;

        [SerializeField] ZText backTitle;
        [SerializeField] ZText forwardTitle;

        [SerializeField] StaticTooltip backTooltip;
        [SerializeField] StaticTooltip forwardTooltip;

        [SerializeField] ZText documentName;
        [SerializeField] GameObject fakeRightPanel;

        Button ISheetStampSelectUI.gallery => gallery;
        Button ISheetStampSelectUI.manageStamps => manageStamps;
        Button ISheetStampSelectUI.createStamp => createStamp;

        Button ISheetStampSelectUI.close => close;
        Button ISheetStampSelectUI.next => next;
        Button ISheetStampSelectUI.prev => prev;

        Button ISheetStampSelectUI.zoomIn => zoomIn;
        Button ISheetStampSelectUI.zoomOut => zoomOut;
        Button ISheetStampSelectUI.zoomFit => zoomFit;

        /// <summary>
        /// The interface's back and forward buttons are the history navigation buttons.
        /// </summary>
        Button ISheetStampSelectUI.back => historyBack;
        Button ISheetStampSelectUI.forward => historyForward;

        ZText ISheetStampSelectUI.documentName => documentName;
        StampsMarkupShapeDrawer5 ISheetStampSelectUI.markupsManager => markupsManager;
        StampModeRightPanel ISheetStampSelectUI.rightPanel => rightPanel;

        /// <summary>
        /// Showing or hiding the select toolbar also shows or hides the navigation bar. That relies
        /// on NavigationBarIsActive, which is created in Awake, so this must not be called before
        /// Awake.
        /// </summary>
        void ISheetStampSelectUI.ToggleVisible(bool visible)
        {
            standardTopToolBar.SetActive(visible);
            NavigationBarIsActive.Value = visible;
        }

        #endregion

        #region create mode

        [Header("create mode")]
        [SerializeField] GameObject createStampTopToolBar;
        [SerializeField] Button createStampZoomIn;
        [SerializeField] Button createStampZoomOut;
        [SerializeField] Button createStampZoomFit;
        [SerializeField] Button createStampCancel;

        Button ISheetStampCreateUI.cancel => createStampCancel;
        Button ISheetStampCreateUI.zoomIn => createStampZoomIn;
        Button ISheetStampCreateUI.zoomOut => createStampZoomOut;
        Button ISheetStampCreateUI.zoomFit => createStampZoomFit;
        StampsMarkupShapeDrawer5 ISheetStampCreateUI.markupsManager => markupsManager;

        /// <summary>
        /// The interface event is implemented explicitly and stored in _Update, because a class
        /// member named Update would clash with Unity's Update method below, which raises it.
        /// </summary>
        event Action ISheetStampCreateUI.Update
        {
            add => _Update += value;
            remove => _Update -= value;
        }

        private event Action _Update;

        void ISheetStampCreateUI.ToggleVisible(bool visible) => createStampTopToolBar.SetActive(visible);

        #endregion


        #region nav bar

        /// <summary>
        /// Wraps the navigation bar object; it is built in Awake and is not serialized.
        /// </summary>
        [NonSerialized] public aux.GameObjectIsActiveFacade NavigationBarIsActive;
        [SerializeField] GameObject navigationBar;

        #endregion

        void Awake()
        {
            // Only logs a missing inspector reference; it does not stop the setup below.
            if (bottomToolbar == null)
            {
                Debug.LogError("bottomToolbar == null");
            }

            // The toolbar's and presets dropdown's blocker elements are registered with the
            // gesture handler at runtime.
            guiBlockers.runtimeblockContainers.Add(bottomToolbar.GestureBlockerElement);
            guiBlockers.runtimeblockContainers.Add(bottomToolbar.presetsDropDown.GestureBlockerElement);
            markupsManager.Init(MarkupsViewDecorator.TextureType.Default);
            // Stamp markups start hidden.
            markupsManager.Visible = false;

            NavigationBarIsActive = new aux.GameObjectIsActiveFacade(navigationBar);

            // If the right panel singleton exists, it is set up now; otherwise setup waits for its
            // creation.
            if (isRightPanelExist)
            {
                InitRightPanel();
            }
            else
            {
                Singleton<StampModeRightPanel2D>.OnInstantiated += InitRightPanel;
            }
        }


        public void RefreshNextPrevState(bool nextInteractable, bool prevInteractable)
        {
            next.interactable = nextInteractable;
            prev.interactable = prevInteractable;
        }

        public void RefreshHistoryBackForward(bool backInteractable, bool forwardInteractable, string backTitle, string forwardTitle,
            string backTooltip, string forwardTooltip)
        {
            historyBack.interactable = backInteractable;
            historyForward.interactable = forwardInteractable;

            this.backTitle.text = backTitle;
            this.forwardTitle.text = forwardTitle;
            this.backTooltip.SetText(backTooltip);
            this.forwardTooltip.SetText(forwardTooltip);
        }


        /// <summary>
        /// RefreshRightPanel runs after subscribing, so the placeholder matches the panel's current
        /// state even before any change event fires.
        /// </summary>
        public void Open()
        {
            Visible = true;
            bottomToolbar.SetVisible(true);
            Subscribe();
            RefreshRightPanel();
        }

        public void Close()
        {
            Visible = false;
            bottomToolbar.SetVisible(false);
            Unsubscribe();
        }


        private void Subscribe()
        {
            // Removing the handler first means repeated Open calls leave one subscription, not
            // several.
            Unsubscribe();
            rightPanel.IsVisible.OnChanged += HandleRightVisibilityChange;
        }

        private void Unsubscribe()
        {
            rightPanel.IsVisible.OnChanged -= HandleRightVisibilityChange;
        }

        private void HandleRightVisibilityChange(bool value)
        {
            RefreshRightPanel();
        }

        private void InitRightPanel()
        {
            // Sets the panel's chat type to the 2D stamps mode and adds its blocker element to the
            // gesture handler.
            rightPanel.SetChatType(Markers2.eGoBackToChatModes.Stamps2D);
            guiBlockers.runtimeblockContainers.Add(rightPanel.GestureBlockerElement);
        }

        private void RefreshRightPanel()
        {
            // The placeholder object is shown exactly when the real right panel is visible.
            fakeRightPanel.SetActive(rightPanel.Visible);
        }

        private void Update()
        {
            // Create-mode frame updates are suppressed while the canvas is disabled.
            if (!Visible)
            {
                return;
            }

            _Update?.Invoke();
        }
    }
}
