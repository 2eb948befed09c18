/*
 * Scene-side view for the appearance templates window, holding serialized references to its
 * canvas, list, drag visuals, filter, toolbar and header controls. The members required by
 * IPanel3D_UI are forwarded to layoutElement, including the expand and close events. Update raises
 * OnUpdateEvent once per frame.
 */
using System;
using AppProfiler;
using UnityEngine;
using UnityEngine.UI;

using ui;
using ui.screens.SceneAndScheduler;
using ui6;
using ui6.windows;
using ui6.windows.tree;

public class AppearanceTemplatesViewer : MonoBehaviour, IPanel3D_UI
{
    public Canvas canvas;
    public AppearanceSetElement AppearanceSetElementPrefab;

    public CustomHeightListBuilder5 ListBuilder;

    public SceneAndSchedulerGhost DragGhost;
    public RectTransform DropLineRT;
    public AppProfiler.Dropdown RightClickContextMenu;

    public RectTransform contentRT;

    public SimpleFilterViewImpl5 Filter;

    public Button ClickNowhere;
    public GUIGesturesHandler5 GestureHandler;
    public RightClickArea RightClickArea;

    [Header("Toolbar")]
    public Button ButtonReorder;
    public Button ButtonSetHomeSet;
    public Button ButtonImport;
    public GameObject ButtonImportLayout;
    public DropdownButton ButtonContextMenu;

    [Header("Header")]
    public MultiStateButton6 ButtonMainCheckbox;

    public GameObject TabletContentHeader;

    public Panel3D_UI_Simple layoutElement;

    #region Panel3D_UI

    public WindowsNode Node { get; set; }
    public RectTransform RectTransform => layoutElement.rt;
    public RectTransform DragableArea => layoutElement.dragableArea;
    public Vector2 MinimumSize => layoutElement.minimumSize;
    public Vector2 PreferredSize => layoutElement.preferredSize;
    public string DevTitle => "Appearance Templates";
    public WindowId Id => WindowId.AppearanceTemplate;

    /// <summary>
    /// Custom accessors attach handlers directly to layoutElement's event, so subscribing here is
    /// the same as subscribing there.
    /// </summary>
    public event Action OnExpand
    {
        add => layoutElement.OnExpand += value;
        remove => layoutElement.OnExpand -= value;
    }

    public event Action OnClose
    {
        add => layoutElement.OnClose += value;
        remove => layoutElement.OnClose -= value;
    }

    public void HandleNodeSizeChanged(Vector2 nodeEstimateSize)
    {
        layoutElement.HandleNodeSizeChanged(nodeEstimateSize);
    }

    public void ShowAffectedByDrag(bool willBeCollapsedByDrag)
    {
        layoutElement.ShowAffectedByDrag(willBeCollapsedByDrag);
    }

    #endregion

    public event Action OnUpdateEvent;
    /// <summary>
    /// Raised every frame while the component is enabled; with no subscribers it does nothing.
    /// </summary>
    private void Update()
    {
        OnUpdateEvent?.Invoke();
    }
}
