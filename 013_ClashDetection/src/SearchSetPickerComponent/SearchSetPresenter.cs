/*
 * Models one node of a search-set tree, either a folder or a search set, and lazily owns three
 * spawned views: the row, the icon and the toggle. Each setter stores its value first and pushes
 * it to the views only while they exist. Create replays every stored value into newly spawned
 * views, so setters may run before or after Create. Release recycles the views of the whole
 * subtree. Width is rebuilt from caption text metrics, an indent of 8 per level and an icon area
 * sized by the shared and broken flags. AddChild keeps the parent and child links and the levels
 * consistent.
 */
using System;
using System.Linq;
using UnityEngine;
using System.Collections.Generic;
using System.Text;
using SearchSetPickerComponent;
using vim;
using Object = UnityEngine.Object;
using Vector2 = UnityEngine.Vector2;

namespace SearchSetPickerComponent
{
    public class SearchSetPresenter : ISearchSetSortingData
    {
        /// <summary>
        /// Set once in the constructor from data.Role; IsFolder and the expand-click subscription
        /// depend on it.
        /// </summary>
        public SearchSetPicker.DataTypeEnum type;
        /// <summary>
        /// 0 for a root. It adds 8 per level to Width, and only level 0 shows the shared icon.
        /// Assigning the field directly skips the width and view updates that SetLevel performs.
        /// </summary>
        public int HierarchyLevel;
        /// <summary>
        /// SelectionController treats a filtered row and its whole subtree as not visible.
        /// </summary>
        public bool isFiltered;
    
        public event Action OnExpandClicked;
        public event Action OnClick;
        public event Action OnToggleButtonClicked;
        public MarkerSearchSet MarkerSearchSet { get; private set; }

        /// <summary>
        /// Only the main and icon views are checked; the toggle view is spawned and released
        /// together with them.
        /// </summary>
        public bool IsViewerExist => mainView != null && iconView != null;
        
        private SearchSetPickerSetMainView mainView;
        private SearchSetPickerIconElement iconView;
        private SearchSetPickerToggleView toggleView;
        private bool isSelectable;
        /// <summary>
        /// The expansion last chosen by the user, kept apart from isOpenAuto (the current
        /// expansion) so ReturnToUserOpenState can restore it.
        /// </summary>
        private bool isOpenByUser;
        private bool isOpenAuto;

        /// <summary>
        /// Icon-area widths in UI units: 18 with no icon, 34 with one icon (shared or broken), 58
        /// with both.
        /// </summary>
        private const int leftOffset = 54;
        private const int noneIconSize = 18;
        private const int oneIconSize = 34;
        private const int bothIconSize = 58;

        public bool IsBroken { get; private set; }
        public bool IsShared { get; private set; }
        public bool IsExpanded => isOpenAuto;
        public string Name => name;
        public bool IsFolder => type == SearchSetPicker.DataTypeEnum.Folder;
        public float Width { get; private set; }
        public bool IsSelected { get; private set; }

        public SearchSetPresenter Parent;
        public List<SearchSetPresenter> children = new List<SearchSetPresenter>();
        /// <summary>
        /// One builder shared by all instances. While a folder caption is being built, the nested
        /// GetWarningCaption calls reach only leaf nodes, which do not touch this builder, so the
        /// folder text is not cleared partway through.
        /// </summary>
        private static StringBuilder stringBuilder = new StringBuilder();

        private string name;
        bool enableToggle;
        private TextGenerationSettings txtGenSettings;
        private Context context;
        private int iconFlexWidth;
        private MultistateCheckbox.eCheckboxState checkboxState;
        private bool isInteractable;
        
        /// <summary>
        /// txtGenSettings is assigned before RefreshIconFlexWidth because that call measures the
        /// caption to compute the first Width.
        /// </summary>
        public SearchSetPresenter(MarkerSearchSet data, TextGenerationSettings txtGenSettings, bool isSelectable, bool enabledToggle)
        {
            enableToggle = enabledToggle;
            IsShared = data.share == vim.MarkerSearchSet.ShareEnum.Everyone;
            MarkerSearchSet = data;
            name = data.Name;
            this.isSelectable = isSelectable;
            if (data.Role == MarkerSearchSet.NodeRole.Folder)
                type = SearchSetPicker.DataTypeEnum.Folder;
            else
                type = SearchSetPicker.DataTypeEnum.SearchSet;
            this.txtGenSettings = txtGenSettings;
            RefreshIconFlexWidth();
        }

        /// <summary>
        /// Pushed down the whole subtree, because Create on any node reads prefabs and parents from
        /// its own context.
        /// </summary>
        public void SetContext(Context context)
        {
            this.context = context;
            if (children != null)
            {
                foreach (SearchSetPresenter child in children)
                    child.SetContext(context);
            }
        }

        /// <summary>
        /// The stored value gates click and toggle events and is reapplied to the toggle view in
        /// Create.
        /// </summary>
        public void SetIsInteractable(bool value)
        {
            isInteractable = value;
            if (IsViewerExist)
            {
                toggleView.SetIsInteractable(value);
            }
        }
        
        /// <summary>
        /// TextGenerationSettings is a struct, so setting scaleFactor changes only this copy. The
        /// caption is measured in scaled pixels, then divided by the DPI scale and rounded back to
        /// UI units. Example: level 2, caption 100, one icon: 54 + 16 + 100 + 34 = 204.
        /// </summary>
        private void RecalcWidth(TextGenerationSettings settings)
        {
            var generator = new TextGenerator();
            settings.scaleFactor = RetinaSupport.uiDPIScale;
            generator.Populate(name, settings);
            var captionWidth = Mathf.Round(generator.GetPreferredWidth(Name, settings) / RetinaSupport.uiDPIScale);
            Width = leftOffset + 8 * HierarchyLevel + captionWidth + iconFlexWidth;
        }

        public void SetIsSelected(bool value)
        {
            IsSelected = value;
            if (IsViewerExist)
            {
                mainView.SetIsSelected(IsSelected);
                iconView.SetIsSelected(IsSelected);
            }
        }

        public void SetCheckboxState(MultistateCheckbox.eCheckboxState state)
        {
            checkboxState = state;
            if (IsViewerExist)
            {
                toggleView.Refresh(checkboxState);
            }
        }

        /// <summary>
        /// The icon-area width depends on the broken flag, so Width is recomputed before the icon
        /// view is updated.
        /// </summary>
        public void SetIsBroken(bool value)
        {
            IsBroken = value;
            RefreshIconFlexWidth();
            RefreshIsBrokenIconView();
        }

        /// <summary>
        /// An expanded folder shows no warning because its children show their own; a collapsed
        /// folder shows the aggregated caption.
        /// </summary>
        private void RefreshIsBrokenIconView()
        {
            if (IsViewerExist)
            {
                //for closed folders we show aggregated error caption
                if (IsFolder && IsExpanded)
                {
                    iconView.SetIsBroken(false, null);
                    return;
                }
                
                string caption = GetWarningCaption();
                iconView.SetIsBroken(IsBroken, caption);
            }
        }

        /// <summary>
        /// A node with no children, including an empty folder, returns its own status text.
        /// Otherwise broken leaves anywhere below are counted. One broken leaf gives a single-set
        /// message with that leaf's caption. Several give a header with the count, then up to ten
        /// leaf captions, then "..." once ten have been written. With none broken, the result is
        /// empty after Trim. The lazy enumeration is walked again for Count, FirstOrDefault and the
        /// loop.
        /// </summary>
        private string GetWarningCaption()
        {
            //for search sets
            if (children.Count == 0)
            {
                if (MarkerSearchSet != null)
                    return HelperV5.searchSetStatusUtil.GetNodeStatusString(MarkerSearchSet);
            }
            //for closed folders with set statuses
            else
            {
                stringBuilder.Clear();
                var setsStatusesList = GetEnumOfBrokenSets();
                var brokenSetsCount =
                    setsStatusesList.Count(s => true);
                if (brokenSetsCount == 1)
                {
                    stringBuilder.AppendFormat(aux.UserText.SS_FolderWithOneProblematicSet,
                        setsStatusesList.FirstOrDefault().GetWarningCaption());
                }
                else if (brokenSetsCount > 1)
                {
                    stringBuilder.AppendFormat(aux.UserText.SS_FolderWithFewProblematicSets,
                        brokenSetsCount);
                    int i = 0;
                    foreach (var status in setsStatusesList)
                    {
                        stringBuilder.AppendLine(status.GetWarningCaption());
                        i++;
                        if (i >= 10)
                            break;
                    }

                    if (i >= 10)
                    {
                        stringBuilder.Append("...");
                    }
                }

                return stringBuilder.ToString().Trim();
            }

            return String.Empty;
        }
        
        /// <summary>
        /// Depth-first in the current child order. Only nodes without children are yielded, and
        /// only when their status is not Ok. An empty folder is judged by its own status.
        /// </summary>
        private IEnumerable<SearchSetPresenter> GetEnumOfBrokenSets()
        {
            //for closed folders we show all summed brokens set
            if (children.Count == 0)
            {
                if (MarkerSearchSet != null &&
                    MarkerSearchSet.Status != MarkerSearchSet.SearchSetStatus.Ok)
                {
                    yield return this;
                }
            }
            else
            {
                foreach (var child in children)
                {
                    foreach (var v in child.GetEnumOfBrokenSets())
                    {
                        yield return v;
                    }
                }
            }
        }
        
        /// <summary>
        /// Besides updating the flag, this resizes the icon area; the shared icon itself appears
        /// only at hierarchy level 0.
        /// </summary>
        public void SetIsShared(bool value)
        {
            IsShared = value;
            RefreshIconFlexWidth();
            if (IsViewerExist)
            {
                iconView.SetIsShared(value && (HierarchyLevel == 0));
            }
        }
        
        private void RefreshIconFlexWidth()
        {
            // A folder's broken icon counts only while it is collapsed, matching
            // RefreshIsBrokenIconView.
            bool isBrokenView = IsFolder ? IsBroken && !IsExpanded : IsBroken;

            if ((IsShared) && isBrokenView)
            {
                iconFlexWidth = bothIconSize;
            }
            else if ((IsShared) || (isBrokenView))
            {
                iconFlexWidth = oneIconSize;
            }
            else
            {
                iconFlexWidth = noneIconSize;
            }

            RecalcWidth(txtGenSettings);
            if (IsViewerExist)
            {
                mainView.SetIconLayoutWidth(iconFlexWidth);
            }
        }

        /// <summary>
        /// Requires SetContext first, because the prefabs and parent transforms come from the
        /// context. Does nothing while views already exist. Every stored state is replayed before
        /// events are wired.
        /// </summary>
        public void Create()
        {
            if (!IsViewerExist)
            {
                mainView = context.MainViewPrefab.Spawn(context.MainViewParent);
                iconView = context.IconViewPrefab.Spawn(context.IconViewParent);
                toggleView = context.ToggleViewPrefab.Spawn(context.ToggleParent);
                mainView.SetIsSelected(IsSelected);
                mainView.SetIsFolder(type == SearchSetPicker.DataTypeEnum.Folder);
                mainView.SetCaption(Name);
                mainView.SetIsExpanded(IsExpanded);
                mainView.SetIsExpandable((type == SearchSetPicker.DataTypeEnum.Folder) && (children.Count > 0));
                mainView.SetHierarchyLevel(HierarchyLevel);
                mainView.SetIconLayoutWidth(iconFlexWidth);
                toggleView.Refresh(checkboxState);
                RefreshIsBrokenIconView();
                iconView.SetIsShared(IsShared && (HierarchyLevel == 0));
                iconView.SetIsSelected(IsSelected);
                toggleView.SetIsInteractable(isInteractable);
                SubscribeToEvents();
            }
        }

        /// <summary>
        /// Handlers are removed before recycling so that recycled views no longer call into this
        /// presenter. The recursion into children runs even when this node had no views.
        /// </summary>
        public void Release()
        {
            if (IsViewerExist)
            {
                UnsubscribeFromEvents();
                mainView.Recycle(clear: true);
                iconView.Recycle(clear: true);
                toggleView.Recycle(clear: true);
                mainView = null;
                iconView = null;
                toggleView = null;
            }

            foreach (var child in children)
            {
                child.Release();
            }
        }

        /// <summary>
        /// Only folders get the expand-click handler. Unsubscribing all three later is fine,
        /// because removing a delegate that was never added has no effect in C#.
        /// </summary>
        private void SubscribeToEvents()
        {
            if (type == SearchSetPicker.DataTypeEnum.Folder)
                mainView.OnExpandClick += ExpandArea_ClickHandler;
            mainView.OnClick += ClickHandler;
            toggleView.OnClick += ToggleClickHandler;
        }

        private void UnsubscribeFromEvents()
        {
            mainView.OnExpandClick -= ExpandArea_ClickHandler;
            mainView.OnClick -= ClickHandler;
            toggleView.OnClick -= ToggleClickHandler;
        }

        private void ToggleClickHandler()
        {
            // Clicks are dropped while not interactable; the expand click in
            // ExpandArea_ClickHandler is not gated.
            if (isInteractable)
                OnToggleButtonClicked?.Invoke();
        }

        private void ClickHandler()
        {
            if (isInteractable)
                OnClick?.Invoke();
        }

        private void ExpandArea_ClickHandler()
        {
            OnExpandClicked?.Invoke();
        }

        public void ReturnToUserOpenState()
        {
            SetIsExpanded(isOpenByUser, true);
        }

        public void SetCurrentIsOpenAsUser()
        {
            SetIsExpanded(IsExpanded, true);
        }

        /// <summary>
        /// byUser also records the value as the user's choice. Either way the displayed expansion
        /// changes, and the warning icon is refreshed because it depends on expansion.
        /// </summary>
        public void SetIsExpanded(bool value, bool byUser)
        {
            if (byUser)
                isOpenByUser = value;
            isOpenAuto = value;
            if (IsViewerExist)
            {
                mainView.SetIsExpanded(value);
            }
            RefreshIsBrokenIconView();
        }

        public void SetPosition(float y)
        {
            if (IsViewerExist)
            {
                // y grows downward in the list, so it is negated for UI coordinates. All three
                // views share the same row position.
                var position = new Vector2(0f, -y);
                mainView.SetPosition(position);
                iconView.SetPosition(position);
                toggleView.SetPosition(position);
            }
        }

        /// <summary>
        /// Pre-order: the node itself first, then each child subtree in list order.
        /// </summary>
        public void RunActionRecursive(Action<SearchSetPresenter> action)
        {
            action?.Invoke(this);
            foreach (var child in children)
            {
                child.RunActionRecursive(action);
            }
        }

        public void Sort()
        {
            // The comparer comes from SearchSetController, and each child's subtree is sorted
            // recursively.
            children.Sort(SearchSetController.SearchSetComparer);
            foreach (var child in children)
                child.Sort();
        }

        public void SetLevel(int lvl)
        {
            // When the level is unchanged nothing happens, including for descendants. Example:
            // moving a subtree under a level-1 folder makes its root 2, that root's children 3,
            // and so on.
            if (lvl != HierarchyLevel)
            {
                HierarchyLevel = lvl;
                if (IsViewerExist)
                    mainView.SetHierarchyLevel(lvl);
                RecalcWidth(txtGenSettings);
                foreach (var child in children)
                    child.SetLevel(lvl + 1);
            }
        }

        public void SetName(string name)
        {
            this.name = name;
            if (IsViewerExist)
                mainView.SetCaption(name);
        }

        /// <summary>
        /// The node is removed from its old parent's list first, so it is never listed under two
        /// parents. Views, sorting and context are not touched here.
        /// </summary>
        public void AddChild(SearchSetPresenter data)
        {
            if (data.Parent != null)
                data.Parent.children.Remove(data);
            children.Add(data);
            data.Parent = this;
            data.SetLevel(HierarchyLevel + 1);
        }

        /// <summary>
        /// The prefabs spawned by Create and the transforms the spawned views are parented to.
        /// </summary>
        public class Context
        {
            public SearchSetPickerSetMainView MainViewPrefab;
            public SearchSetPickerIconElement IconViewPrefab;
            public SearchSetPickerToggleView ToggleViewPrefab;
            public Transform MainViewParent;
            public Transform IconViewParent;
            public Transform ToggleParent;
        }
    }
}
