/*
 * Holds one node of the search set picker tree: its folder or set type, name, hierarchy level,
 * selection, broken and shared flags, and its children. Views are created lazily. Create spawns a
 * row view and a separate icon view and pushes the stored state into them, and Release recycles
 * both and recurses into the children. While no views exist, the setters only update fields. Row
 * clicks flow from the main view through private handlers into this node's public events, and
 * Width estimates the room the row needs from its indent and measured text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

public class SearchSetPickerData : ISearchSetSortingData {

    public struct Context {
        public SearchSetPickerElementMain MainViewPrefab;
        public SearchSetPickerIconElement IconViewPrefab;
        public Transform MainViewParent;
        public Transform IconViewParent;
    }

    public event Action OnExpandClicked;

    public event Action OnClick;

    public event Action OnDoubleClick;

    public event Action OnToggleButtonClicked;

    /// <summary>
    /// Shared by all nodes. This works because a folder's nested GetWarningCaption calls only reach
    /// nodes without children, which return before touching the builder.
    /// </summary>
    private static StringBuilder stringBuilder = new StringBuilder();

    private const float toggleWidth = 32f;

    private const float captionLeftOffset = 57f;

    public MarkerSearchSet MarkerSearchSet;

    public SearchSetPicker.DataTypeEnum type;

    public int HierarchyLevel;

    public bool isFiltered;

    private SearchSetPickerElementMain mainView;

    private SearchSetPickerIconElement iconView;

    private bool isSelectable;

    /// <summary>
    /// Expansion is tracked twice: isOpenByUser remembers the user's choice, while isOpenAuto is
    /// the state currently shown and reported by IsExpanded. This lets an automatic expansion be
    /// undone later by ReturnToUserOpenState.
    /// </summary>
    private bool isOpenByUser;

    private bool isOpenAuto;

    public SearchSetPickerData Parent;

    private string name;

    private bool enableToggle;

    private TextGenerationSettings txtGenSettings;

    private Context context;

    public List<SearchSetPickerData> children = new List<SearchSetPickerData>();

    /// <summary>
    /// True only when both the row view and the icon view are spawned; Create and Release always
    /// set or clear them as a pair.
    /// </summary>
    public bool IsViewerExist {
        get {
            if (mainView != null)
                return iconView != null;
            return false;
        }
    }

    public bool IsBroken { get; private set; }

    public bool IsShared { get; private set; }

    public bool IsExpanded {
        get {
            return isOpenAuto;
        }
    }

    public float Width { get; private set; }

    public bool IsSelected { get; private set; }

    public string Name { get { return name; } }

    public bool IsFolder {
        get {
            return type == SearchSetPicker.DataTypeEnum.Folder;
        }
    }

    /// <summary>
    /// Width is computed here while HierarchyLevel is still 0; SetLevel recalculates it once the
    /// node is placed in the tree.
    /// </summary>
    public SearchSetPickerData(MarkerSearchSet data, TextGenerationSettings txtGenSettings, Context context, bool isSelectable, bool enabledToggle) {
        this.context = context;
        enableToggle = enabledToggle;
        IsShared = data.share == MarkerSearchSet.ShareEnum.Everyone;
        IsBroken = data.Status != MarkerSearchSet.SearchSetStatus.Ok;
        MarkerSearchSet = data;
        name = data.Name;
        this.isSelectable = isSelectable;
        if (data.Role == MarkerSearchSet.NodeRole.Folder) {
            type = SearchSetPicker.DataTypeEnum.Folder;
        } else {
            type = SearchSetPicker.DataTypeEnum.SearchSet;
        }
        this.txtGenSettings = txtGenSettings;
        RecalcWidth(txtGenSettings);
    }

    /// <summary>
    /// Measures the name at the DPI-scaled size, divides back to UI units and rounds, then adds the
    /// toggle, the indent and the caption offset. Example: level 2 and a measured width of 100 give
    /// 32 + 16 + 57 + 100 = 205.
    /// </summary>
    private void RecalcWidth(TextGenerationSettings settings) {
        TextGenerator textGenerator = new TextGenerator();
        settings.scaleFactor = RetinaSupport.uiDPIScale;
        textGenerator.Populate(name, settings);
        float size = Mathf.Round(textGenerator.GetPreferredWidth(Name, settings) / RetinaSupport.uiDPIScale);
        Width = toggleWidth + 8f * HierarchyLevel + captionLeftOffset + size;
    }

    public void SetIsSelectable(bool value) {
        isSelectable = value;
        if (IsViewerExist) {
            mainView.SetIsSelectable(value);
        }
    }

    public void SetIsSelected(bool value) {
        IsSelected = value;
        if (IsViewerExist) {
            mainView.SetIsSelected(IsSelected);
            iconView.SetIsSelected(IsSelected);
        }
    }

    public void SetIsBroken(bool value) {
        IsBroken = value;
        RefreshIsBrokenIconView();
    }

    /// <summary>
    /// An expanded folder hides its warning because its children are shown with their own icons;
    /// collapsed folders and leaves show IsBroken with a caption.
    /// </summary>
    private void RefreshIsBrokenIconView() {
        if (IsViewerExist) {
            if (IsFolder && IsExpanded) {
                iconView.SetIsBroken(false, null);
            } else {
                iconView.SetIsBroken(IsBroken, GetWarningCaption());
            }
        }
    }

    /// <summary>
    /// A node without children returns the status string of its search set, or an empty string when
    /// it has none. A folder lists its broken descendant leaves instead. One broken leaf gives a
    /// single formatted caption. Several give the count followed by up to ten captions, one per
    /// line, with "..." once ten were written. None gives an empty string. Trim drops the trailing
    /// line break.
    /// </summary>
    private string GetWarningCaption() {
        if (children.Count == 0) {
            if (MarkerSearchSet != null) {
                return HelperV5.searchSetStatusUtil.GetNodeStatusString(MarkerSearchSet);
            }
        } else {
            // this is a folder, that has at least one broken path 
            // and we should list broken pathes
            stringBuilder.Clear();
            var enumOfBrokenSets = GetEnumOfBrokenSets();
            // The enumeration is lazy, so Count, FirstOrDefault and the loop below each walk the
            // subtree again.
            int brokenCount = enumOfBrokenSets.Count(s => true);
            if (brokenCount == 1) {
                string brokenCaption = enumOfBrokenSets.FirstOrDefault().GetWarningCaption();
                stringBuilder.AppendFormat(aux.UserText.SS_FolderWithOneProblematicSet, brokenCaption);
            } else if (brokenCount > 1) {
                stringBuilder.AppendFormat(aux.UserText.SS_FolderWithFewProblematicSets, brokenCount);
                int index = 0;
                foreach (var broken in enumOfBrokenSets) {
                    stringBuilder.AppendLine(broken.GetWarningCaption());
                    index++;
                    if (index >= 10) {
                        break;
                    }
                }
                if (index >= 10) {
                    stringBuilder.Append("...");
                }
            }
            return stringBuilder.ToString().Trim();
        }
        return string.Empty;
    }

    /// <summary>
    /// Walks depth-first and yields only nodes without children whose search set status is not Ok,
    /// so a folder yields itself only when it is empty.
    /// </summary>
    private IEnumerable<SearchSetPickerData> GetEnumOfBrokenSets() {
        if (children.Count > 0) {
            foreach (var child in children) {
                foreach (var br in child.GetEnumOfBrokenSets()) {
                    yield return br;
                }
            }
        } else if (MarkerSearchSet != null &&
            MarkerSearchSet.Status != MarkerSearchSet.SearchSetStatus.Ok) {
            yield return this;
        }
    }

    /// <summary>
    /// The shared icon is shown only on top-level rows, even when a nested node is itself shared.
    /// </summary>
    public void SetIsShared(bool value) {
        IsShared = value;
        if (IsViewerExist) {
            iconView.SetIsShared(value && HierarchyLevel == 0);
        }
    }

    /// <summary>
    /// Does nothing when views already exist. Otherwise it spawns both views under the parents
    /// given in the context, pushes all stored state and subscribes to row events.
    /// SetArrowIsVisible must follow SetIsFolder, because SetIsFolder hides the arrow.
    /// </summary>
    public void Create() {
        if (!IsViewerExist) {
            mainView = context.MainViewPrefab.Spawn(context.MainViewParent);
            iconView = context.IconViewPrefab.Spawn(context.IconViewParent);
            mainView.SetIsSelected(IsSelected);
            mainView.SetIsFolder(type == SearchSetPicker.DataTypeEnum.Folder);
            mainView.SetName(Name);
            mainView.SetIsOpen(IsExpanded);
            mainView.SetArrowIsVisible(type == SearchSetPicker.DataTypeEnum.Folder && children.Count > 0);
            mainView.SetLevel(HierarchyLevel);
            mainView.SetIsSelectable(isSelectable);

            RefreshIsBrokenIconView();
            iconView.SetIsShared(IsShared && HierarchyLevel == 0);
            iconView.SetIsSelected(IsSelected);

            mainView.SetIsSelectable(isSelectable);
            mainView.SetIsToggleEnabled(isSelectable && enableToggle);
            SubscribeToEvents();
        }
    }

    /// <summary>
    /// Recycles this node's views if they exist and always recurses into the children, so releasing
    /// a node frees its whole subtree even when the node itself had no views.
    /// </summary>
    public void Release() {
        if (IsViewerExist) {
            UnsubscribeFromEvents();
            mainView.Recycle(true);
            iconView.Recycle(true);
            mainView = null;
            iconView = null;
        }
        foreach (var child in children) {
            child.Release();
        }
    }

    /// <summary>
    /// Only folders listen to the expand button.
    /// </summary>
    private void SubscribeToEvents() {
        if (type == SearchSetPicker.DataTypeEnum.Folder) {
            mainView.OnExpandBtnClick += ExpandArea_ClickHandler;
        }
        mainView.OnClick += ClickHandler;
        mainView.OnDoubleClick += DoubleClickHandler;
        mainView.OnToggleBtnClicked += ToggleClickHandler;
    }

    private void UnsubscribeFromEvents() {
        mainView.OnExpandBtnClick -= ExpandArea_ClickHandler;
        mainView.OnClick -= ClickHandler;
        mainView.OnDoubleClick -= DoubleClickHandler;
        mainView.OnToggleBtnClicked -= ToggleClickHandler;
    }

    private void ToggleClickHandler() {
        OnToggleButtonClicked?.Invoke();
    }

    private void ClickHandler() {
        OnClick?.Invoke();
    }

    private void DoubleClickHandler() {
        OnDoubleClick?.Invoke();
    }

    private void ExpandArea_ClickHandler() {
        OnExpandClicked?.Invoke();
    }

    /// <summary>
    /// Restores the user's last choice, for example after the tree was expanded automatically.
    /// </summary>
    public void ReturnToUserOpenState() {
        SetIsExpanded(isOpenByUser, true);
    }

    /// <summary>
    /// Commits the currently shown state as the user's choice.
    /// </summary>
    public void SetCurrentIsOpenAsUser() {
        SetIsExpanded(IsExpanded, true);
    }

    /// <summary>
    /// With byUser true both states change; with false only the shown state changes. The warning
    /// icon is refreshed because it depends on whether a folder is expanded.
    /// </summary>
    public void SetIsExpanded(bool value, bool byUser) {
        if (byUser) {
            isOpenByUser = value;
        }
        isOpenAuto = value;
        if (IsViewerExist) {
            mainView.SetIsOpen(value);
        }
        RefreshIsBrokenIconView();
    }

    /// <summary>
    /// The row view gets y as given, while the icon view's anchored position gets the negated
    /// value: y = 40 places the icon at (0, -40).
    /// </summary>
    public void SetPosition(float y) {
        if (IsViewerExist) {
            var iconPos = new Vector2(0.0f, -y);
            mainView.SetPosition(0f, y);
            iconView.SetPosition(iconPos);
        }
    }

    /// <summary>
    /// Each node gets the action once, as the root of its own recursive call.
    /// </summary>
    public void RunActionRecursive(Action<SearchSetPickerData> action) {
        // Pre-order: the action runs on this node before it runs on the children.
        action?.Invoke(this);
        foreach (var child in children) {
            child.RunActionRecursive(action);
        }
    }

    public void Sort() {
        children.Sort(SearchSetController.SearchSetComparer);
        foreach (var child in children) {
            child.Sort();
        }
    }

    /// <summary>
    /// Width is computed at construction and recalculated when the level changes, and the new level
    /// spreads down the subtree.
    /// </summary>
    public void SetLevel(int lvl) {
        // Stops when the level is unchanged, so a subtree already at the right depth is not
        // walked. Example: moving a node under a root gives it level 1 and its children level 2.
        if (lvl != this.HierarchyLevel) {
            this.HierarchyLevel = lvl;
            if (IsViewerExist) {
                mainView.SetLevel(lvl);
            }
            this.RecalcWidth(txtGenSettings);
            foreach (var child in children) {
                child.SetLevel(lvl + 1);
            }
        }
    }

    public void SetName(string name) {
        this.name = name;
        if (IsViewerExist) {
            mainView.SetName(name);
        }
    }

    /// <summary>
    /// Detaches the node from any previous parent first, so each node sits in only one children
    /// list; re-adding it to the same parent moves it to the end. The level and width of the moved
    /// subtree then follow the new parent.
    /// </summary>
    public void AddChild(SearchSetPickerData data) {
        if (data.Parent != null) {
            data.Parent.children.Remove(data);
        }
        children.Add(data);
        data.Parent = this;
        data.SetLevel(this.HierarchyLevel + 1);
    }
}
