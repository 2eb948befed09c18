/*
 * Builds the header row of a table whose columns can be resized and reordered, and copies the
 * selected rows to the clipboard as fixed-width text. It also holds per-row data and shows only
 * the rows near the scroll position. AdditionalHeaderBuilder spawns one ColumnHeader per column
 * type and places them left to right by their summed widths. It forwards hover, border-drag and
 * column-drag input to the headers and reports the drop index so the caller can reorder.
 * CopyColumnHelper measures the widest text in each column over the scene tree, then pads each
 * selected row to those widths. ListBuilder walks the presenter tree when the scroll moves or a
 * change is flagged, and creates views only within a band around the viewport.
 */
using aux;
using amazon.lib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System;
using ui;
using UnityEngine.UI;

namespace ui.screens.SceneAndScheduler
{
    /// <summary>
    /// The order of spawnedHeaders is the display order, and GetColumnsTypeOrder reports it back to
    /// the caller after a reorder.
    /// </summary>
    public class AdditionalHeaderBuilder : MonoBehaviour
    {
        [SerializeField] ColumnHeader prefabColumn;

        public List<ColumnHeader> spawnedHeaders;

        public RectTransform viewport;
        public RectTransform content;

        public float viewportWidth => viewport.rect.width;

        public event Action OnRefreshSize;
        public event Action<float> OnStartDrag;

        public int draggedIndex = 0;

        private void Awake()
        {
            spawnedHeaders = new List<ColumnHeader>();
        }

        /// <summary>
        /// Old headers are recycled first. width is read at the same index as types, so it needs at
        /// least as many entries. SetWidth raises any width below 70 to 70.
        /// </summary>
        public void Refresh(ColumnType[] types, float[] width)
        {
            ClearHeaders();
            for (int i = 0; i < types.Length; i++)
            {
                spawnedHeaders.Add(prefabColumn.Spawn(transform));
                spawnedHeaders[i].SetType(types[i]);
                spawnedHeaders[i].SetName(CopyColumnHelper.GetColumnName(types[i]));
                spawnedHeaders[i].SetWidth(width[i]);
                spawnedHeaders[i].OnChangeWidth += Column_OnChangeWidth;
            }
            RefreshPositions();
        }

        public void RefreshColumnsCaption()
        {
            for (int i = 0; i < spawnedHeaders.Count; i++)
            {
                var type = spawnedHeaders[i].columnType;
                spawnedHeaders[i].SetName(CopyColumnHelper.GetColumnName(type));
            }
        }

        public ColumnType[] GetColumnsTypeOrder()
        {
            ColumnType[] result = new ColumnType[spawnedHeaders.Count];
            for (int i = 0; i < spawnedHeaders.Count; i++)
            {
                result[i] = spawnedHeaders[i].columnType;
            }
            return result;
        }

        /// <summary>
        /// Resizing one header shifts every header after it, so all positions are recomputed before
        /// listeners hear of the new size.
        /// </summary>
        private void Column_OnChangeWidth()
        {
            RefreshPositions();
            OnRefreshSize?.Invoke();
        }

        /// <summary>
        /// Widths 100, 80 and 120 give x positions 0, 100 and 180 and a content width of 300. If
        /// the viewport is wider than that, the content takes the viewport width instead.
        /// </summary>
        public void RefreshPositions()
        {
            float offset = 0;
            foreach (var column in spawnedHeaders)
            {
                column.SetPosition(offset);
                offset += column.width;
            }
            var sizeDelta = content.sizeDelta;
            sizeDelta.x = Mathf.Max(offset, viewportWidth);
            content.sizeDelta = sizeDelta;
        }

        /// <summary>
        /// Handlers are removed before recycling so a pooled header does not keep calling this
        /// builder.
        /// </summary>
        private void ClearHeaders()
        {
            foreach (var item in spawnedHeaders)
            {
                item.OnChangeWidth -= Column_OnChangeWidth;
                item.Recycle();
            }
            spawnedHeaders.Clear();
        }

        /// <summary>
        /// Headers are asked in display order, and the first one that reports a target wins.
        /// </summary>
        public HoverTarget ConsumeHover(Vector2 mouse)
        {
            HoverTarget result = HoverTarget.NONE;

            foreach (var head in spawnedHeaders)
            {
                var consumed = head.ConsumeHover(mouse);

                if (consumed != HoverTarget.NONE)
                {
                    result = consumed;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// draggedIndex starts at -1 and is set only when a header's body is hit; OnStartDrag then
        /// receives that column's width. A border hit starts a resize inside that header, ends the
        /// loop and leaves draggedIndex at -1.
        /// </summary>
        public HoverTarget ConsumeDragStart(Vector2 mousePos, Vector2 delta)
        {
            HoverTarget result = HoverTarget.NONE;
            draggedIndex = -1;
            for (int i = 0; i < spawnedHeaders.Count; i++)
            {
                result = spawnedHeaders[i].ConsumeDragStart(mousePos, delta);
                if (result == HoverTarget.DRAGAREA)
                {
                    draggedIndex = i;
                    OnStartDrag?.Invoke(spawnedHeaders[i].width);
                }
                if (result != HoverTarget.NONE) break;
            }

            return result;
        }

        /// <summary>
        /// delta is not used. Only a header whose isDragged flag was set by a border hit in
        /// ConsumeDragStart changes width.
        /// </summary>
        public void ConsumeDragRightBorder(Vector2 mouse, Vector2 delta)
        {
            foreach (var head in spawnedHeaders)
            {
                head.ConsumeDragRightBorder(mouse);
            }
        }

        /// <summary>
        /// Returns the world x for the drop marker: the left or right edge of the header under the
        /// mouse, depending on which half it is in. Off every header, the marker goes to the last
        /// header's right edge if the mouse is past the first header's midpoint, and to the first
        /// header's left edge otherwise. Because spawnedHeaders[0] is read, at least one header
        /// must exist.
        /// </summary>
        public DragResult ConsumeDragColumn(Vector2 mouse, Vector2 delta)
        {
            DragResult result = new DragResult(false, HoverTarget.NONE, 0);

            foreach (var head in spawnedHeaders)
            {
                result = head.ConsumeDrag(mouse, delta);
                if (result.IsStarted)
                {
                    result.DraggedElement = HoverTarget.DRAGAREA;
                    break;
                }
            }
            if (result.DraggedElement != HoverTarget.DRAGAREA)
            {
                if (spawnedHeaders[0].MouseOnRightOfIt(mouse))
                {
                    var lastColumn = spawnedHeaders[spawnedHeaders.Count - 1];
                    // The rect width is multiplied by ui3Scale so it is in the same units as
                    // transform.position.
                    float offset = lastColumn.transform.position.x + lastColumn.width * UnityHelpers.ui3Scale;
                    result = new DragResult(true, HoverTarget.DRAGAREA, offset);
                }
                else
                {
                    result = new DragResult(true, HoverTarget.DRAGAREA, spawnedHeaders[0].transform.position.x);
                }
            }

            return result;
        }

        /// <summary>
        /// Every header's isDragged flag is cleared first, which ends any border resize. A drop on
        /// the left half of header i returns i and a drop on its right half returns i+1, so the
        /// right half of header 2 gives 3. Off every header, the result is Count past the first
        /// header's midpoint and 0 otherwise.
        /// </summary>
        public int GetIndexOfDropConsumedHead(Vector2 mouse)
        {
            spawnedHeaders.ForEach(h => h.SetIsDragged(false));

            int result = -1;

            for (int i = 0; i < spawnedHeaders.Count; i++)
            {
                if (spawnedHeaders[i].ConsumeDrop(mouse))
                {
                    if (spawnedHeaders[i].MouseOnRightOfIt(mouse))
                    {
                        result = i + 1;
                        break;
                    }
                    else
                    {
                        result = i;
                        break;
                    }
                }
            }

            if (result == -1)
            {
                if (spawnedHeaders[0].MouseOnRightOfIt(mouse))
                {
                    result = spawnedHeaders.Count;
                }
                else
                {
                    result = 0;
                }
            }


            return result;
        }

    }

    /// <summary>
    /// A single header cell whose width always comes from its RectTransform. The resize drag is
    /// measured from the press point stored in startDragX and startWidth.
    /// </summary>
    public class ColumnHeader : MonoBehaviour
    {
        [SerializeField] Text Name;
        [SerializeField] RectTransform rightBorder;
        RectTransform rectTransform;

        public ColumnType columnType { get; private set; }
        public float width => rectTransform.rect.width;

        float startDragX;
        float startWidth;

        private bool isDragged;

        public event Action OnChangeWidth;

        void Awake()
        {
            // rectTransform must be set before any other member is used, because every width and
            // position call reads it.
            rectTransform = transform as RectTransform;
        }
        public void SetType(ColumnType type)
        {
            columnType = type;
        }

        public void SetName(string str)
        {
            Name.text = str;
        }
        public void SetWidth(float w)
        {
            var sizedelta = rectTransform.sizeDelta;
            // The minimum width is 70, so SetWidth(40) gives 70.
            sizedelta.x = Mathf.Max(w, 70);
            rectTransform.sizeDelta = sizedelta;
        }


        public void SetPosition(float x)
        {
            rectTransform.anchoredPosition = new Vector2(x, rectTransform.anchoredPosition.y);
        }

        public HoverTarget ConsumeHover(Vector2 mouse)
        {
            return GetHoverTarget(mouse);
        }

        /// <summary>
        /// The start x and width are recorded only on a border hit, so the resize follows the total
        /// mouse travel since the press instead of adding up per-frame deltas.
        /// </summary>
        public HoverTarget ConsumeDragStart(Vector2 mousePos, Vector2 delta)
        {
            var result = GetHoverTarget(mousePos);
            if (result == HoverTarget.BORDER)
            {
                startDragX = mousePos.x;
                startWidth = width;
                isDragged = true;
            }
            return result;
        }

        /// <summary>
        /// The border is tested first, so a point inside both the border and the body counts as
        /// BORDER.
        /// </summary>
        private HoverTarget GetHoverTarget(Vector2 mousePos)
        {
            var result = HoverTarget.NONE;

            if (IsConsumedByRightBorder(mousePos))
            {
                result = HoverTarget.BORDER;
            }
            else if (IsConsumeByMain(mousePos))
            {
                result = HoverTarget.DRAGAREA;
            }

            return result;
        }

        /// <summary>
        /// For example, a start x of 500, a start width of 120 and a mouse at 530 give 150; a mouse
        /// at 400 gives 20, which is raised to 70.
        /// </summary>
        public void ConsumeDragRightBorder(Vector2 mouse)
        {
            if (isDragged)
            {
                float dx = mouse.x - startDragX;
                SetWidth(startWidth + dx);
                OnChangeWidth?.Invoke();
            }
        }


        /// <summary>
        /// Only the horizontal span is tested, so the mouse may be above or below the header. The
        /// offset is the header's world left edge, or its right edge when the mouse is in the right
        /// half.
        /// </summary>
        public DragResult ConsumeDrag(Vector2 mouse, Vector2 delta)
        {
            if (ConsumeByVerticalBorders(mouse))
            {
                float offset = transform.position.x;
                if (MouseOnRightOfIt(mouse))
                {
                    offset += rectTransform.rect.width * UnityHelpers.ui3Scale;
                }
                return new DragResult(true, HoverTarget.DRAGAREA, offset);
            }
            else
            {
                return new DragResult(false, HoverTarget.NONE, 0);
            }
        }

        /// <summary>
        /// The mouse point and the header size are converted to screen space, and the header's
        /// position is projected through the UI camera. The projected point is used as the left
        /// edge, so the span fits the rect only when the pivot is on its left side.
        /// </summary>
        public bool ConsumeByVerticalBorders(Vector2 mouse)
        {
            mouse = mouse.AdoptUIToScreen();
            var viewport = transform.position;

            var viewportScreenPos = RectTransformUtility.WorldToScreenPoint(UnityHelpers.UICamera, viewport);

            var viewportSize = new Vector2(rectTransform.rect.width, rectTransform.rect.height);
            viewportSize = viewportSize.AdoptUIToScreen();

            var rowLeft = viewportScreenPos.x;
            var rowRight = viewportScreenPos.x + viewportSize.x;

            return (mouse.x >= rowLeft && mouse.x <= rowRight);
        }

        /// <summary>
        /// The comparison is made in UI space: the result is true when the mouse x is at or past
        /// the position plus half the width, using the same left-edge position as
        /// ConsumeByVerticalBorders.
        /// </summary>
        public bool MouseOnRightOfIt(Vector2 mouse)
        {
            var pos = ((Vector2)transform.position).AdoptScreenToUI();
            return mouse.x >= pos.x + rectTransform.rect.width / 2;
        }
        public bool ConsumeDrop(Vector2 mouse)
        {
            return ConsumeByVerticalBorders(mouse);
        }

        public void SetIsDragged(bool value)
        {
            isDragged = value;
        }

        private bool IsConsumeByMain(Vector2 mouse)
        {
            mouse = mouse.AdoptUIToScreen();
            return (RectTransformUtility.RectangleContainsScreenPoint(rectTransform, mouse));
        }

        /// <summary>
        /// A hit test against the rightBorder child rect, which is the grab area for resizing.
        /// </summary>
        private bool IsConsumedByRightBorder(Vector2 mouse)
        {
            mouse = mouse.AdoptUIToScreen();
            return (RectTransformUtility.RectangleContainsScreenPoint(rightBorder, mouse));
        }


    }

    /// <summary>
    /// State is static and shared by the passes of one StartSave: columnsWidth[0] is the name
    /// column and columnsWidth[i + 1] is columns[i], each holding a width in characters.
    /// </summary>
    public static class CopyColumnHelper
    {
        private static int[] columnsWidth;

        private const string hierarchySeparator = "  ";
        private const string columnSeparator = "  ";

        private static System.Text.StringBuilder sb;

        /// <summary>
        /// Widths start from the header captions and then grow over the whole tree, unselected rows
        /// included, so a column can be wider than any row that gets printed. BuildData then writes
        /// the text and copies it to the clipboard.
        /// </summary>
        public static void StartSave(ColumnType[] columns, List<ScenePresenter> scenes)
        {
            columnsWidth = new int[columns.Length + 1];
            columnsWidth[0] = UserText.Name.Length;
            for (int i = 0; i < columns.Length; i++)
            {
                columnsWidth[i + 1] = GetColumnName(columns[i]).Length;
            }



            foreach (var scene in scenes)
            {
                CalculateWidth(columns, scene);
            }

            BuildData(columns, scenes);
        }

        private static void BuildData(ColumnType[] columns, List<ScenePresenter> scenes)
        {
            if (sb == null)
            {
                sb = new System.Text.StringBuilder();
            }
            else
            {
                sb.Clear();
            }
            sb.Append(UserText.Name);
            // The name header is padded to its column's width; a width of 12 after the 4-character
            // caption "Name" adds 8 spaces before the separator.
            int instertCount = columnsWidth[0] - UserText.Name.Length;
            AppendSymb(sb, " ", instertCount);
            sb.Append(columnSeparator);

            for (int i = 0; i < columns.Length; i++)
            {
                string str = GetColumnName(columns[i]);
                sb.Append(str);
                instertCount = columnsWidth[i + 1] - str.Length;
                // The last column gets no padding or separator, so lines have no trailing spaces.
                if (i != columns.Length - 1)
                {
                    AppendSymb(sb, " ", instertCount);
                    sb.Append(columnSeparator);
                }
            }
            sb.AppendLine();

            foreach (var scene in scenes)
            {
                AppendScene(sb, scene);
            }
            SaveToClipboard(sb.ToString());
        }

        private static void AppendScene(System.Text.StringBuilder sb, ScenePresenter scene)
        {
            // An unselected scene prints nothing, but its children are still visited, so a
            // selected child of an unselected parent still appears with its indent.
            if (scene.IsSelected)
            {
                AppendSymb(sb, hierarchySeparator, scene.HierarchyLevel);
                sb.Append(scene.data.Name);
                // Each level adds two characters of indent, the length of hierarchySeparator, just
                // as CalculateWidth counts it. "Roof" at level 2 in a 12-wide column gets 4
                // indent, 4 name and 4 padding characters.
                int instertCount = columnsWidth[0] - scene.data.Name.Length - 2 * scene.HierarchyLevel;
                AppendSymb(sb, " ", instertCount);
                sb.Append(columnSeparator);

                ColumnData[] pres = scene.GetColumnsData();
                int i = 1;
                foreach (var item in pres)
                {
                    // i starts at 1 because slot 0 is the name column. The values from
                    // GetColumnsData are matched to columns by position.
                    instertCount = columnsWidth[i] - item.Value.Length;
                    sb.Append(item.Value);
                    if (i < pres.Length)
                    {
                        AppendSymb(sb, " ", instertCount);
                        sb.Append(columnSeparator);
                    }
                    i++;
                }
                sb.AppendLine();
            }

            foreach (var child in scene.Children)

            {
                AppendScene(sb, child);
            }
        }

        /// <summary>
        /// A count of zero or less appends nothing.
        /// </summary>
        private static void AppendSymb(System.Text.StringBuilder sb, string symb, int count)
        {
            for (int i = 0; i < count; i++)
            {
                sb.Append(symb);
            }
        }

        private static void CalculateWidth(ColumnType[] columns, ScenePresenter scene)
        {
            // The name width includes the same two characters per level of indent that AppendScene
            // writes.
            columnsWidth[0] = Mathf.Max(columnsWidth[0], scene.data.Name.Length + 2 * scene.HierarchyLevel);
            var pres = scene.GetColumnsData();

            for (int i = 0; i < columns.Length; i++)
            {
                columnsWidth[i + 1] = Mathf.Max(columnsWidth[i + 1], pres[i].Value.Length);
            }

            foreach (var child in scene.Children)
            {
                CalculateWidth(columns, child);
            }

        }

        /// <summary>
        /// A type not listed here returns an empty caption.
        /// </summary>
        public static string GetColumnName(ColumnType type)
        {
            switch (type)
            {
                case ColumnType.LastExported:
                    return UserText.SceneAndSchedulerV5_Header_LastExported;
                case ColumnType.LastExportedBy:
                    return UserText.SceneAndSchedulerV5_Header_LastExportedBy;
                case ColumnType.LastSynced:
                    return UserText.SceneAndSchedulerV5_Header_LastSynced;
                case ColumnType.LastSyncedBy:
                    return UserText.SceneAndSchedulerV5_Header_LastSyncedBy;
                case ColumnType.OriginalName:
                    return UserText.SceneAndSchedulerV5_Header_OriginalName;
                case ColumnType.Size:
                    return UserText.SceneAndSchedulerV5_Header_Size;
                case ColumnType.Positioning:
                    return UserText.SceneAndSchedulerV5_Header_Positioning;
                case ColumnType.UnitTransform:
                    return UserText.SceneAndSchedulerV5_Header_UnitTransform;
                case ColumnType.EvvirelExportVersion:
                    return UserText.SceneAndSchedulerV5_Header_EvvirelExportVersion;
                case ColumnType.LinkID:
                    return UserText.SceneAndSchedulerV5_Header_LinkID;
            }
            return "";
        }


        /// <summary>
        /// systemCopyBuffer writes to the operating system clipboard.
        /// </summary>
        private static void SaveToClipboard(string str)
        {
            GUIUtility.systemCopyBuffer = str;
        }
    }

    /// <summary>
    /// One table row held as display strings, with Children and Parent linking the rows into a
    /// tree.
    /// </summary>
    public class HeadData
    {
        public ralveto.Project.Props5.EntityID entity;

        public string Name;
        public string Exported;
        public string ExportedBy;
        public string Synced;
        public string SyncedBy;
        public string Size;


        public string OriginalName;
        public string Positioning;
        public string UnitTransform;
        public string EvvirelExportVersion;
        public string LinkID;


        public List<HeadData> Children;
        public HeadData Parent;

        public bool IsLoaded;

        public string CadID;
        public vim.HostApp.Id HostAppId;
        public string SourceFilePath;


        public Action<ColumnType, string> OnColumnDataChanged;


        public HeadData(string name, string originalName, string exported, string exportedBy, string synced, string syncedBy, string size, string positioning, string unitTransform, string evvirelExportVersion, string linkID, ralveto.Project.Props5.EntityID entity)
        {
            this.entity = entity;
            Children = new List<HeadData>();
            Name = name;
            OriginalName = originalName;
            Exported = exported;
            Synced = synced;
            ExportedBy = exportedBy;
            SyncedBy = syncedBy;
            Size = size;
            Positioning = positioning;
            UnitTransform = unitTransform;
            LinkID = linkID;
            EvvirelExportVersion = evvirelExportVersion;
        }

        /// <summary>
        /// Listeners receive the column type together with the new text so they can update just
        /// that cell.
        /// </summary>
        public void SetEvvirelExportVersion(string value)
        {
            EvvirelExportVersion = value;
            OnColumnDataChanged?.Invoke(ColumnType.EvvirelExportVersion, value);
        }

        /// <summary>
        /// The long is cast to ulong, so a negative value prints as a large unsigned number; for
        /// example, -1 becomes 18446744073709551615.
        /// </summary>
        public void SetEvvirelID(long value)
        {
            ulong intValue = (ulong)value;
            LinkID = intValue.ToString();
            OnColumnDataChanged?.Invoke(ColumnType.LinkID, LinkID);
        }
    }

    /// <summary>
    /// Places presenters one below another by their heights and keeps views only for rows that
    /// start within renderDistance of the viewport.
    /// </summary>
    public class ListBuilder : MonoBehaviour
    {
        [SerializeField] private SSet.LinkedScrolls linkedScrolls;
        private List<ScenePresenter> topLevelPresenters;

        private float renderDistance = 100;

        /// <summary>
        /// -1 means no height has been recorded yet, so the first measurement is stored without
        /// marking the list dirty.
        /// </summary>
        private float lastViewportHeight = -1;

        public bool IsActive = false;
        private bool isDirty = false;
        private float lastContentPosition;

        public void LinkList(List<ScenePresenter> presenters)
        {
            topLevelPresenters = presenters;
        }

        public void SetDirty()
        {
            isDirty = true;
        }

        public void ForceRefresh()
        {
            isDirty = true;
            Refresh();
        }


        /// <summary>
        /// A change in viewport height marks the list dirty, and Refresh is called every frame so
        /// it can pick up scroll movement.
        /// </summary>
        void Update()
        {
            if (lastViewportHeight != linkedScrolls.mainScroll.viewport.rect.height)
            {
                if (lastViewportHeight != -1)
                {
                    SetDirty();
                }
                lastViewportHeight = linkedScrolls.mainScroll.viewport.rect.height;
            }
            Refresh();

        }

        /// <summary>
        /// Work is done only while IsActive, and only when the list is dirty or the scroll moved by
        /// at least 0.0001 in normalized units. An overscroll position outside 0..1 is clamped
        /// before layout.
        /// </summary>
        private void Refresh()
        {
            if (!IsActive) return;

            var pos = linkedScrolls.mainScroll.verticalNormalizedPosition;

            if (isDirty || Mathf.Abs(lastContentPosition - pos) >= 0.0001f)
            {
                if (pos < 0 || pos > 1)
                {
                    linkedScrolls.mainScroll.verticalNormalizedPosition = Mathf.Clamp01(pos);
                }
                isDirty = false;
                lastContentPosition = linkedScrolls.mainScroll.verticalNormalizedPosition;
                RefreshVisibility();
            }
        }

        /// <summary>
        /// With a top offset of 400 and a viewport height of 300, the band is 300..800. The walk's
        /// final y becomes the content height.
        /// </summary>
        private void RefreshVisibility()
        {
            float minY = linkedScrolls.mainScroll.TopOffset() - renderDistance;
            float maxY = linkedScrolls.mainScroll.TopOffset() + linkedScrolls.mainScroll.viewport.rect.height + renderDistance;

            float offset = 0;
            foreach (var presenter in topLevelPresenters)
            {
                offset = CheckState(presenter, offset, minY, maxY);
            }
            linkedScrolls.SetContentHeight(offset);
        }

        /// <summary>
        /// Returns the y just below this presenter and its expanded descendants. Only a row's top y
        /// is tested against the band, so a row starting at y 250 is released even if it reaches
        /// into 300..800. Out-of-band rows still add their height so the content height stays
        /// right. Filtered rows and the children of collapsed rows take no space and have their
        /// views released.
        /// </summary>
        private float CheckState(ScenePresenter presenter, float y, float minY, float maxY)
        {
            if (presenter.isFiltered)
            {
                ReleaseSelfAndChilds(presenter);
                return y;
            }

            if (minY <= y && maxY >= y)
            {
                if (!presenter.IsViewExist)
                {
                    presenter.Create(null);
                }
                presenter.SetPosition(0, y);

            }
            else
            {
                if (presenter.IsViewExist)
                {
                    presenter.Release();
                }
            }
            y += presenter.height;
            if (presenter.IsExpanded)
            {
                foreach (var child in presenter.Children)
                {
                    y = CheckState(child, y, minY, maxY);
                }
            }
            else
            {
                foreach (var child in presenter.Children)
                {
                    ReleaseSelfAndChilds(child);
                }
            }
            return y;
        }

        /// <summary>
        /// Walks the whole subtree and releases every view that exists, whatever the expanded
        /// state.
        /// </summary>
        private void ReleaseSelfAndChilds(ScenePresenter presenter)
        {
            if (presenter.IsViewExist)
            {
                presenter.Release();
            }
            foreach (var child in presenter.Children)
            {
                ReleaseSelfAndChilds(child);
            }
        }
    }
}
