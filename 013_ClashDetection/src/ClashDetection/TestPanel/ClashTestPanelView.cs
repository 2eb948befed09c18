/*
 * Holds the scene references of the clash test panel: scroll areas, list builder, row parents,
 * click areas and row prefabs. They are assigned in the Unity inspector and read by other code;
 * the class has no logic of its own.
 */
using aux;
using ClashDetection.ResultsPanel;
using ClashDetection.TestPanel;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.TestPanel
{
    public class ClashTestPanelView : MonoBehaviour
    {
        public RectTransform RectTransform;
        public ClashTestHeadersBuilder HeadersBuilder;

        public ScrollRect MainScroll;
        public LayoutElement MainScrollElement;
        public ScrollRect AddScroll;
        public ScrollRect ButtonsOpenScroll;

        public CustomHeightListBuilder5 ListBuilder;

        public Transform AddRowsParent;

        public GUIGesturesHandler5 GestureBlockers;

        public Button UnselectAllClickArea;

        public RightClickArea NoWhereRightClickArea;

        /// <summary>
        /// Templates the panel instantiates for main rows, add rows and open-button rows.
        /// </summary>
        [Header("Prefab")]
        public MainRowElement MainRowPrefab;
        public ClashTestRowElement AddRowElementPrefab;
        public ButtonOpenElement ButtonRowPrefab;
    }
}
