/*
 * Unity component that fills the window panel contract for the clash detection window. Size, drag
 * area, minimum and preferred sizes, node resize and drag hints, and the expand and close events
 * are all delegated to the serialized Panel3D_UI_Simple. Visibility is just the enabled flag of
 * its Canvas. The other fields are inspector references to the clash tests tab, the results tab,
 * and their toolbars, filter panels and settings views. Update raises OnTick on each frame in
 * which the canvas is enabled, so tick subscribers run only while the window is shown.
 */
using aux;
using System;
using AppProfiler;
using ui6;
using ui6.windows;
using ui6.windows.tree;
using UnityEngine;
using UnityEngine.Serialization;
using Panel3D_UI_Simple = ui6.windows.Panel3D_UI_Simple;

namespace ClashDetection
{
    public class ClashDetectionWindow : MonoBehaviour, IPanel3D_UI
    {
        #region Unity Inspector

        [SerializeField] public Canvas canvas;
        [SerializeField] public Panel3D_UI_Simple layoutElement;

        [Header("No Evvirel+")]
        public ClashDetection.NoEvvirelPlusPanelController NoEvvirelPlusPanel;

        [Header("Clash Tests")]
        [SerializeField] public ClashDetection.FiltersPanel testsTabFiltersPanel;
        public GameObject ClashTestsTab;

        public ClashDetection.TestPanel.ClashTestPanelView ClashTestPanelView;
        public ClashDetection.TestPanel.ClashTestToolbar ClashTestToolbar;
        public ClashDetection.ClashTestSettingsPanel ClashTestSettingsPanel;


        /// <summary>
        /// FormerlySerializedAs lets serialized data stored under the name filtersPanel load into
        /// resultsTabFiltersPanel.
        /// </summary>
        [Header("Clash Results")]
        [SerializeField] [FormerlySerializedAs("filtersPanel")]
        public ClashDetection.FiltersPanel resultsTabFiltersPanel;
        public GameObject ResultsTab;

        public ClashDetection.ResultsPanel.ResultsPanelToolbar ResultsPanelToolbar;
        public ClashDetection.ResultsPanel.ClashResultTopBar TopToolbar;

        public GameObject ClashResultPanelLoadingScreen;


        public Sprite UngroupButtonArrowIcon;
        public Sprite UngroupButtonCrossIcon;

        #endregion

        #region Properties

        /// <summary>
        /// This is not an inspector reference: it is read from LSingleton on every access.
        /// </summary>
        public ClashDetection.ResultsPanel.ResultPanelController ResultPanel => LSingleton<ClashDetection.ResultsPanel.ResultPanelController>.Instance;

        #endregion


        #region IPanel

        public WindowId Id => WindowId.ClashDetection;
        public RectTransform RectTransform => layoutElement.rt;
        public RectTransform DragableArea => layoutElement.dragableArea;
        public Vector2 MinimumSize => layoutElement.minimumSize;
        public Vector2 PreferredSize => layoutElement.preferredSize;
        public string DevTitle => "Clash Detection";
        /// <summary>
        /// IsVisible and SetVisible share canvas.enabled, so hiding the window through SetVisible
        /// also stops OnTick.
        /// </summary>
        public bool IsVisible => canvas.enabled;
        public void SetVisible(bool value) => canvas.enabled = value;

        public WindowsNode Node { get; set; }
        void IPanel3D_UI.HandleNodeSizeChanged(Vector2 nodeEstimateSize) => layoutElement.HandleNodeSizeChanged(nodeEstimateSize);
        void IPanel3D_UI.ShowAffectedByDrag(bool willBeCollapsedByDrag) => layoutElement.ShowAffectedByDrag(willBeCollapsedByDrag);


        /// <summary>
        /// Add and remove are forwarded to layoutElement, so handlers are stored on and raised by
        /// that component, not this one.
        /// </summary>
        public event Action OnExpand { add => layoutElement.OnExpand += value; remove => layoutElement.OnExpand -= value; }
        public event Action OnClose { add => layoutElement.OnClose += value; remove => layoutElement.OnClose -= value; }

        #endregion

        #region Unity API

        [Space]
        public AppProfiler.Dropdown ContextMenu;

        public GUIGesturesHandler5 DropdownsGestureHandler;

        [SerializeField] public RuntimeClashViewSettingsView runtimeClashViewSettingsView;
        [SerializeField] public ClashDetection.ResultsPanel.ResultPanelView resultPanelView;

        void Update()
        {
            // Ticks are not queued while hidden; a disabled canvas simply gets none.
            if (canvas.enabled)
                OnTick?.Invoke();
        }
        #endregion

        public event Action OnTick;
    }
}
