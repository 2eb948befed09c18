/*
 * Acts as the objects tree window panel as a Unity component. Size, draggable area and the expand
 * and close events are forwarded to layoutElement. The list builder is initialized when the object
 * wakes up. When the window's node size changes, the new size goes to layoutElement and the list
 * width is marked dirty.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project.Props5;
using ui6.windows;
using ui6.windows.tree;
using Object = UnityEngine.Object;
using AppProfiler;

namespace V50
{
    public class ObjectsTreeV50_UI : MonoBehaviour, IPanel3D_UI
    {
        public Canvas canvas;
        public ui6.windows.Panel3D_UI_Simple layoutElement;
        public AppProfiler.DropdownButton resetDropbownButton;
        public AppProfiler.DropdownButton ContextMenuBtn;
        public AppProfiler.Dropdown contextMenu;
        public AppProfiler.Dropdown resetMenu;
        public AppProfiler.Dropdown contextMenuTransparency;
        public ObjectsTree_ListBuilderV50 listBuilder;

        public ObjectsTreeFindPanel findPanel;

        public Button showAllButton;
        public Button scrollAreaButton;
        public RightClickArea scrollRightClickArea;
        public GUIGesturesHandler5 guiBlockers;
         

        public WindowId Id => WindowId.ObjectsTree;
        public RectTransform RectTransform => layoutElement.rt;
        public RectTransform DragableArea => layoutElement.dragableArea;
        public Vector2 MinimumSize => layoutElement.minimumSize;
        public Vector2 PreferredSize => layoutElement.preferredSize;
        public string DevTitle => "Selection Tree";

        /// <summary>
        /// Adding or removing a handler goes straight to layoutElement's event, so subscribers are
        /// attached to it directly.
        /// </summary>
        public event Action OnExpand { add { layoutElement.OnExpand += value; } remove { layoutElement.OnExpand -= value; } }
        public event Action OnClose { add { layoutElement.OnClose += value; } remove { layoutElement.OnClose -= value; } }

        public WindowsNode Node { get; set; }




        void Awake()
        {
            // Awake runs before Start on this object, so listBuilder is set up before the panel is
            // used.
            listBuilder.Init();
        }



        void IPanel3D_UI.HandleNodeSizeChanged(Vector2 nodeEstimateSize)
        {
            layoutElement.HandleNodeSizeChanged(nodeEstimateSize);
            // The size goes to the layout first, then the builder is told that its width must be
            // recomputed.
            listBuilder.SetWidthDirsty();
        }

        void IPanel3D_UI.ShowAffectedByDrag(bool willBeCollapsedByDrag)
        {
            layoutElement.ShowAffectedByDrag(willBeCollapsedByDrag);
        }
    }
}
