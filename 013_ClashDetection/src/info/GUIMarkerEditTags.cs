/*
 * Drives a tag-picking panel. Refresh builds a toggleable presenter for each known tag and marks
 * the ones already selected. It hands them, plus one reusable new-tag presenter, to a grouped
 * list. Typing trims leading spaces, rebuilds a wildcard regex and hides presenters whose name
 * fails it. The new-tag entry shows only when adding is allowed, the text is non-empty and no
 * existing tag matches it case-insensitively; toggling that entry turns the typed text into a
 * real, already toggled tag. The resortOnNextRefresh flag collects reasons to re-sort, and Done
 * reports the names of the toggled tags through the callback stored by Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using iGUI;
using static ObjectPoolExtensions;
using UnityEngine;
using Daltalia.Localization;
using aux;
using input2;
using input2.tools;
using ui;
using ui.common;
using ui.groups_list;
using ui.text;
using Group = ui.groups_list.Group;

namespace info
{
    [RequireComponent(typeof(iGUIElement))]
    public class GUIMarkerEditTags : MonoBehaviour, iEditInfo, IToggleVisibilty, IToggleConsumer, IRefreshableBy<GUIMarkerEditTags.RefreshData>, IClearable
    {
        [SerializeField]
        private iGUIElement container;
        [SerializeField]
        private iGUILabel selectedCount;
        [SerializeField]
        private iGUILabel noMatchesFoundLabel;

        [SerializeField]
        private Element clearButton;
        [SerializeField]
        private Element doneButton;

        [SerializeField]
        private TextControl inputField;

        [SerializeField]
        private ui6.CustomHeightListBuilderIGUI listBuilder;

        [SerializeField]
        private TagToggleSelectable tagPrefab;
        [SerializeField]
        private DelimeterView delimeterPrefab;

        /// <summary>
        /// Group ids with their order strings: "0" for the common group and "1" for the new-tag
        /// group, so the common group compares ahead of the new-tag group.
        /// </summary>
        private const string NEW_TAG_GROUP_ID = "NEW_TAG", NEW_TAG_GROUP_ORDER = "1";
        private const string COMMON_GROUP_ID = "COMMON", COMMON_GROUP_ORDER = "0";

        /// <summary>
        /// Prefixes for orderInGroup that put toggled tags ahead of untoggled ones, with names
        /// sorting alphabetically inside each part. For example, a toggled "zeta" becomes "1zeta"
        /// and an untoggled "alpha" becomes "2alpha", so "zeta" is listed first.
        /// </summary>
        private const string ORDER_TOGGLED_IN_GROUP = "1", ORDER_NOT_TOGGLED_IN_GROUP = "2";

        /// <summary>
        /// The single entry that offers to create a tag from the typed text. It is never added to
        /// presenters; GetAllPresenters appends it last.
        /// </summary>
        private TagInGroupPresenter newTag;

        private List<TagInGroupPresenter> presenters = new List<TagInGroupPresenter>();
        /// <summary>
        /// Raised whenever order keys or membership change. RefreshOtherList passes it to the list
        /// and then resets it, and SyncPresentersListsAndRefresh resets it after a full refresh.
        /// </summary>
        private bool resortOnNextRefresh;

        private EventedProperty<bool> ModeAllowsAdding;
        private EventedProperty<bool> HasRightsToAdd;

        /// <summary>
        /// Built in Awake from the two properties above. Its value gates the new-tag entry in
        /// ShouldHaveNewItemVisibleInList, and each OnChanged reruns RefreshOtherList through
        /// RefreshAddAbility.
        /// </summary>
        private AllTrueProps CanAddFlag;

        private event Action<List<string>> OnDone;

        private GroupsListGeneric<TagInGroupPresenter> _itemsList;
        /// <summary>
        /// Built lazily on first access. It creates the prefab pools, hooks the Enter-selection
        /// handler and registers both groups before any item arrives. Awake reaches it first
        /// through InitHotkeys, so every later caller gets that same instance.
        /// </summary>
        private GroupsListGeneric<TagInGroupPresenter> itemsList
        {
            get
            {
                if (_itemsList == null)
                {
                    tagPrefab.CreatePool();
                    delimeterPrefab.CreatePool();

                    _itemsList = new GroupsListGeneric<TagInGroupPresenter>(listBuilder, DelimeterBuilder);
                    _itemsList.OnItemsSelectedByEnter += HandleItemsSelectedByEnter;
                    _itemsList.SetGroup(COMMON_GROUP_ID, new Group(COMMON_GROUP_ORDER, null), false, false);
                    _itemsList.SetGroup(NEW_TAG_GROUP_ID, new Group(NEW_TAG_GROUP_ORDER, null), false, false);

                    _itemsList.ReOrder();
                }

                return _itemsList;
            }
        }

        /// <summary>
        /// Empty order key given to the new-tag presenter in Awake.
        /// </summary>
        private const string orderInNewTagGroup = "";

        private IDelimeterInGroup DelimeterBuilder() { return new DelimeterPresenter(delimeterPrefab); }

        #region Logical hotkeys

        private ConsumersQueueAll queue;

        #endregion

        #region LogicFlow

        /// <summary>
        /// Assigning a different value rebuilds wildcardRegex, which keeps the pattern and the text
        /// in step; assigning the same value skips the rebuild.
        /// </summary>
        private string lastSearchValue
        {
            get{ return _lastSearchValue; }
            set
            { 
                if(_lastSearchValue == value)
                    return;
                _lastSearchValue = value;
                wildcardRegex = aux.TypeHelper.WildcardToRegex(value);
            }
        }

        private string _lastSearchValue = string.Empty;
        /// <summary>
        /// Starts as the regex for an empty pattern, so FilterItem can run before anything is
        /// typed.
        /// </summary>
        private Regex wildcardRegex = TypeHelper.WildcardToRegex(string.Empty);

        /// <summary>
        /// Order matters here: the properties and CanAddFlag must exist before InitNewItem filters
        /// newTag, because ShouldHaveNewItemVisibleInList reads CanAddFlag.Value. The search is
        /// empty at this point, so newTag starts hidden.
        /// </summary>
        private void Awake()
        {
            ModeAllowsAdding = new EventedProperty<bool>();
            HasRightsToAdd = new EventedProperty<bool>();

            CanAddFlag = new AllTrueProps(ModeAllowsAdding, HasRightsToAdd);
            CanAddFlag.OnChanged += RefreshAddAbility;

            const string newGroupOrder = orderInNewTagGroup;
            TagInGroupPresenter.InitData newTagData = new TagInGroupPresenter.InitData(newGroupOrder, NEW_TAG_GROUP_ID, string.Empty, tagPrefab, false, true);
            newTag = new TagInGroupPresenter(newTagData);
            InitNewItem(newTag);

            inputField.valueChangeCallback += HandleInputChanged;
            inputField.clickCallback += HandleInputFieldClick;
            inputField.focusCallback += HandleInputFieldFocused;

            doneButton.clickCallback += HandleDoneClicked;
            clearButton.clickCallback += HandleClearClicked;

            // InitHotkeys is the first access to itemsList, so the list and its pools are created
            // here.
            InitHotkeys();
            IGUIMsgWithScroll_VisibilityObserver.OnChangedS += HandleMessageBoxWithScroll;
        }

        private void HandleMessageBoxWithScroll(bool visible)
        {
            listBuilder.SetScrollContainerPassive(visible);
        }

        bool IToggleConsumer.IsActive
        {
            get { return IsOpen(); }
        }

        private void InitHotkeys()
        {
            queue = new ConsumersQueueAll("Edit Tags");
            queue.Register(itemsList);
        }

        /// <summary>
        /// Skips input while the queue is still unset; Fill below has no such check and relies on
        /// Awake having run.
        /// </summary>
        void IConsumer.Consume(IReusableData inputData)
        {
            if (queue != null)
                queue.Consume(inputData);
        }

        void IConsumer.Fill(Input2Log log)
        {
            queue.Fill(log);
        }

        public void ToggleVisible(bool enable)
        {
            itemsList.IsActive = enable;
            container.enabled = enable;
        }

        public bool IsOpen() { return container.enabled; }

        /// <summary>
        /// The callback and both add flags are stored before the rebuild, so the filtering inside
        /// Refresh already sees the current CanAddFlag value. allTags is copied into a new list
        /// before use.
        /// </summary>
        void IRefreshableBy<RefreshData>.Refresh(RefreshData data)
        {
            OnDone = data.OnReturn;
            ModeAllowsAdding.Value = data.addButtonVisible;
            HasRightsToAdd.Value = data.addAccessGranted;
            Refresh(new List<string>(data.allTags), data.selected);
        }

        void IClearable.Clear()
        {
            OnDone = null;
            Clear();
        }

        /// <summary>
        /// Rebuilds every tag as a common-group presenter, toggled when selectedTags holds the same
        /// string (exact, case-sensitive). Duplicate names in allTags yield duplicate presenters.
        /// Afterwards focus moves to the input and the first item gets passive selection.
        /// </summary>
        private void Refresh(List<string> allTags, List<string> selectedTags)
        {
            Clear();

            foreach (var tag in allTags)
            {
                var selected = selectedTags.Exists(s => s == tag);
                var presenter = new TagInGroupPresenter(GetCommonInitData(tag, selected));
                InitNewItem(presenter);
                presenters.Add(presenter);
            }

            SyncPresentersListsAndRefresh();
            RefreshLabelSelectedCount();
            inputField.focus();
            itemsList.SelectFirstPresenterPassive();
        }

        /// <summary>
        /// Resets the input without firing its change callback, empties the search and drops all
        /// tag presenters. The full refresh then leaves only newTag in the list; newTag itself is
        /// kept.
        /// </summary>
        private void Clear()
        {
            inputField.unFocus();
            SetInputSilent(string.Empty);
            lastSearchValue = string.Empty;

            resortOnNextRefresh = true;
            presenters.Clear();
            SyncPresentersListsAndRefresh();

            RefreshLabelSelectedCount();
        }

        private void RefreshAddAbility(bool can)
        {
            RefreshOtherList();
        }

        /// <summary>
        /// The trimmed text becomes the search pattern. RefreshOtherList then writes the trimmed
        /// text back to the field, so a typed leading space vanishes.
        /// </summary>
        private void HandleInputChanged(TextControl obj)
        {
            lastSearchValue = CheckInput(obj.Value);
            RefreshOtherList();
        }

        /// <summary>
        /// The new-tag text is refreshed before FilterItems so its visibility check uses the
        /// current text. Passive selection is then cleared, and the list is told both whether to
        /// re-sort and whether any hidden state changed.
        /// </summary>
        private void RefreshOtherList()
        {
            var validatedInput = CheckInput(inputField.Value);
            SetInputSilent(validatedInput);

            RefreshNewTagText(validatedInput);
            var itemsChangedState = FilterItems();

            itemsList.ClearAllPassiveSelected();
            itemsList.RefreshOrderOrGroups(resortOnNextRefresh, itemsChangedState);
            resortOnNextRefresh = false;
        }

        /// <summary>
        /// Full refresh of the tag presenters plus newTag. It covers any pending re-sort, so the
        /// flag is cleared.
        /// </summary>
        private void SyncPresentersListsAndRefresh()
        {
            itemsList.FullRefresh(GetAllPresenters(), true);
            resortOnNextRefresh = false;
        }

        /// <summary>
        /// Untoggles every tag and empties the search. A re-sort is forced when the field really
        /// held text; SetItemToggled also raises the flag for each tag it changes.
        /// </summary>
        private void HandleClearClicked()
        {
            presenters.ForEach(p => SetItemToggled(p, false));
            resortOnNextRefresh |= SetInputSilent(string.Empty);
            lastSearchValue = string.Empty;
            RefreshOtherList();
            RefreshLabelSelectedCount();
        }

        private void RefreshNewTagText(string text)
        {
            newTag.Refresh(text, true);
        }

        /// <summary>
        /// Every presenter, newTag included, routes its clicks here. It is filtered against the
        /// current search immediately, so it enters the list already shown or hidden.
        /// </summary>
        private void InitNewItem(TagInGroupPresenter presenter)
        {
            presenter.OnClick += () => Presenter_OnClick(presenter);
            FilterItem(presenter);
            resortOnNextRefresh = true;
        }

        private void HandleItemsSelectedByEnter(List<ToggleDataStruct<TagInGroupPresenter>> toggleItems)
        {
            ProccessToggle(toggleItems);
        }

        private void Presenter_OnClick(TagInGroupPresenter presenter)
        {
            List<ToggleDataStruct<TagInGroupPresenter>> toggleItems = itemsList.Presenter_OnClick(presenter);
            ProccessToggle(toggleItems);
        }

        /// <summary>
        /// The newTag entry is taken out of the toggled list before the loop, so it is never marked
        /// toggled itself. If it was toggled on, its text becomes a new common-group presenter that
        /// starts toggled, and the input and search are cleared. The following RefreshOtherList
        /// then hides newTag again. For example, typing "urgent" and toggling the new entry adds
        /// "urgent" as a selected tag and empties the field.
        /// </summary>
        private void ProccessToggle(List<ToggleDataStruct<TagInGroupPresenter>> toggledItems)
        {            
            var refreshFlag = false;
            var indexOfNewItem = toggledItems.FindIndex(t => t.data == newTag);

            if (indexOfNewItem >= 0)
            {
                var newItemState = toggledItems[indexOfNewItem];
                toggledItems.RemoveAt(indexOfNewItem);

                if (newItemState.IsToggled)
                {
                    refreshFlag = true;
                    resortOnNextRefresh = true;
                    SetInputSilent();
                    lastSearchValue = string.Empty;

                    // newTag.data is read after the field was cleared. Clearing the field does not
                    // touch newTag; only RefreshOtherList refreshes it.
                    var newData = newTag.data;
                    var toggle = true;
                    var newPresenter = new TagInGroupPresenter(GetCommonInitData(newData, toggle));
                    InitNewItem(newPresenter);
                    presenters.Add(newPresenter);
                    itemsList.AddRange(new List<TagInGroupPresenter> {newPresenter});
                }
            }

            foreach (var item in toggledItems)
            {
                SetItemToggled(item.data, item.IsToggled);
            }
            if (refreshFlag)
                RefreshOtherList();

            RefreshLabelSelectedCount();
        }

        /// <summary>
        /// Builds common-group data whose order key follows the toggle state; for example,
        /// ("alpha", true) gives "1alpha".
        /// </summary>
        private TagInGroupPresenter.InitData GetCommonInitData(string newName, bool toggle)
        {
            return new TagInGroupPresenter.InitData(newName, COMMON_GROUP_ID, tagPrefab)
            {
                orderInGroup = GetItemOrder(newName, toggle),
                toggled = toggle
            };
        }

        /// <summary>
        /// Returns true if any presenter, newTag included, flipped its hidden state;
        /// RefreshOtherList passes this to RefreshOrderOrGroups.
        /// </summary>
        private bool FilterItems()
        {
            var anyChanged = false;
            foreach (var generalState in GetAllPresenters())
            {
                anyChanged |= FilterItem(generalState);
            }
            return anyChanged;
        }

        /// <summary>
        /// newTag is shown or hidden by the add rules, not the regex; every other presenter is
        /// hidden when the regex does not match its name. Returns true when isFiltered flipped.
        /// </summary>
        private bool FilterItem(TagInGroupPresenter presenter)
        {
            var prevHidden = presenter.isFiltered;

            if (presenter == newTag)
                presenter.isFiltered = ! ShouldHaveNewItemVisibleInList(lastSearchValue);
            else
                presenter.isFiltered = !wildcardRegex.IsMatch(presenter.data);

            return presenter.isFiltered != prevHidden;
        }

        /// <summary>
        /// Empty text hides the entry. The duplicate check is case-insensitive and includes tags
        /// currently hidden by the filter, so typing "Urgent" while "urgent" exists offers no new
        /// tag.
        /// </summary>
        private bool ShouldHaveNewItemVisibleInList(string text)
        {
            return CanAddFlag.Value && !string.IsNullOrEmpty(text) && !presenters.Any(p => p.data.EqualsCaseInsensitive(text));
        }

        /// <summary>
        /// Only a real change rewrites the order key and requests a re-sort; setting the same state
        /// again returns false and does nothing.
        /// </summary>
        private bool SetItemToggled(TagInGroupPresenter model, bool state)
        {
            var changed = false;

            if (model.IsToggled != state)
            {
                changed = true;
                model.Toggle(state);
                model.orderInGroup = GetItemOrder(model.data, model.IsToggled);
                
                resortOnNextRefresh = true;
            }

            return changed;
        }

        private string GetItemOrder(string itemName, bool isToggled)
        {
            return (isToggled ? ORDER_TOGGLED_IN_GROUP : ORDER_NOT_TOGGLED_IN_GROUP) + itemName;
        }

        /// <summary>
        /// Writes through ValueSilent so HandleInputChanged does not fire. Returns whether the text
        /// differed from the field; null is treated as empty.
        /// </summary>
        private bool SetInputSilent(string searchString = null)
        {
            if (searchString == null)
                searchString = string.Empty;

            if (searchString != inputField.Value)
            {
                inputField.ValueSilent = searchString;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes only leading spaces; tabs and trailing spaces remain and reach both the search
        /// and the new-tag text.
        /// </summary>
        private string CheckInput(string text)
        {
            if (text == null)
                return string.Empty;
            return text.TrimStart(' ');
        }

        private void HandleInputFieldFocused(TextControl obj)
        {
            itemsList.ClearAllPassiveSelected();
        }

        private void HandleInputFieldClick()
        {
            itemsList.ClearAllPassiveSelected();
        }

        /// <summary>
        /// Yields the real tags, then newTag, so refreshes and filtering always include the new-tag
        /// entry.
        /// </summary>
        private IEnumerable<TagInGroupPresenter> GetAllPresenters()
        {
            foreach (var presenter in presenters)
                yield return presenter;
            yield return newTag;
        }

        /// <summary>
        /// Collects the names of toggled presenters in creation order, including ones hidden by the
        /// filter; newTag is not in presenters, so it never appears.
        /// </summary>
        private void HandleDoneClicked()
        {
            var tags = presenters.FindAll(p => p.IsToggled).ConvertAll(p2 => p2.data);

            if(OnDone != null)
                OnDone(tags);
        }

        /// <summary>
        /// The count includes toggled tags hidden by the filter; the number is wrapped in a
        /// rich-text color tag after the localized prefix.
        /// </summary>
        private void RefreshLabelSelectedCount()
        {
            var selectedLoc = LocalizationImpl.Instance.Localize("Selected:");
            var numbers = (ListUtil.Count(presenters, (p) => p.IsToggled)).ToString();
            selectedCount.label.text = selectedLoc + " <color=black>" + numbers + "</color>";
        }

        #endregion

        /// <summary>
        /// OnReturn becomes the Done callback, and the two flags feed CanAddFlag through the
        /// evented properties.
        /// </summary>
        public struct RefreshData
        {
            public List<string> allTags;
            public List<string> selected;
            public bool addButtonVisible, addAccessGranted;
            public Action<List<string>> OnReturn;
        }
    }
}
