/*
 * Inspector-assigned references for the clash results panel and its toolbar. ResultPanelView holds
 * the panel's scroll areas, header and list builders, selection and total captions and row
 * prefabs. It also raises OnTick once per frame from Update, so subscribers can run per-frame
 * work. ResultsPanelToolbar only holds button references and attaches no behaviour to them.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ClashDetection.ClashTestRevision;

namespace ClashDetection.ResultsPanel
{
    public class ResultPanelView : MonoBehaviour
    {
        /// <summary>
        /// Raised from Unity's Update, so it fires only while this component is enabled and its
        /// object is active.
        /// </summary>
        public event Action OnTick;

        // main
        public ResultPanelHeadersBuilder HeadersBuilder;
        public LayoutElement MainScrollLayoutElement;
        public ScrollRect MainScrollRect;
        public ScrollRect ScrollRect;
        public Scrollbar HorizontalScroll;
        public RectTransform DragableArea;
        public ListBuilder ListBuilder;
        public AppProfiler.Dropdown ClashStatusDropdown;
        public Button ButtonExpandCollapsAllGroup;
        public DragColumnGhost DraggingGhost;
        public ClashTestSettingsPanel ClashSettingsPanel;
        public GUIGesturesHandler5 GestureBlockers;
        public Button UnselectAllClickArea;
        public RectTransform MainContentRT;
        public RectTransform HorizontalScrollContainerRT;
        public RightClickArea BodyRightClickArea;

        // selection
        [Space]
        [Header("Bottom captions")]
        public GameObject VisibleSelectionTextObject;
        public Text VisibleSelectionCaption;
        public GameObject InvisibleSelectionTextObject;
        public Text InvisibleSelectionCaption;
        public GameObject TotalElementsTextObject;
        public Text TotalCaption;
        public Text TotalElementsCaption;

        // prefabs
        [Header("Prefabs")]
        public MainRowElement MainRowElement;
        public RowElement RowElement;

        private void Update()
        {
            OnTick?.Invoke();
        }
    }

    /// <summary>
    /// Holds toolbar control references only. It has no methods, so reading and wiring these fields
    /// is up to its users.
    /// </summary>
    public class ResultsPanelToolbar : MonoBehaviour
    {
        public Button ButtonRename;
        public Button ButtonNewEmptyGroup;
        public Button ButtonGroup;
        public Button ButtonUngroup;
        public Image ButtonUngroupIcon;
        public StaticTooltip ButtonUngroupTooltip;
        public Button ButtonRunClashDetection;
        public Button ButtonSyncWithIT;
        public Button ButtonRunClashDetectionAndSyncWithIT;
        public ui6.ToggleButton6 ToggleButtonViewSettings;
        public ui6.ToggleButton6 ToggleButtonClashSettings;
        public AppProfiler.DropdownButton DropdownButtonMore;
    }
}
