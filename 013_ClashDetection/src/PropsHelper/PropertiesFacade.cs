/*
 * Drives the properties panel for the selected 3D items. Callers pass property rows to
 * ShowProperties. The panel groups them into category presenters behind a favorites category built
 * from the current preset, then flattens categories and rows into the list that the viewer's list
 * builder draws. Rebuilds are deferred: ShowProperties, preset changes and favorite edits only set
 * a dirty flag, and Update does a single rebuild while the panel is active. Clicks on rows,
 * categories and buttons go through one shared PropertiesSelection and come back out as events,
 * preset-controller calls or custom-property dialogs, and most of them also raise OnInteracted. In
 * VR the list can also be scrolled from the right controller pad or a gamepad D-pad.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using input2;
using UnityEngine;
using UnityEngine.UI;
using ralveto.db;
using static ralveto.Project.Props5;
using vim;
using Object = UnityEngine.Object;
using static ralveto.Project.Props5.Search;
using Vector2 = UnityEngine.Vector2;

namespace PropsHelper
{
    /// <summary>
    /// As an IConsumer it receives input through Consume, which is where the Ctrl+A trigger fires.
    /// Awake also registers this component with PropertiesController through ApplyFacade.
    /// </summary>
    public class PropertiesFacade : MonoBehaviour, IConsumer
    {
        /// <summary>
        /// Padding added to the measured width of the favorites category label. A label whose text
        /// measures 70 gets a minimum width of 82.
        /// </summary>
        const float favoriteCategoryNameLeftOffset = 12;
        /// <summary>
        /// Both heights read the tablet flag on every access, so they follow
        /// GlobalObservers.Is_Tablet without caching: 49 and 32 on a tablet, 32 and 24 otherwise.
        /// </summary>
        public static float FAVORITE_CAT_HEIGHT { get { return GlobalObservers.Is_Tablet.Value ? 49f : 32f; } }
        public static float PROP_HEIGHT { get { return GlobalObservers.Is_Tablet.Value ? 32f : 24f; } }
        #region Properties
        /// <summary>
        /// Raised after nearly every user action in the panel (clicks, context-menu builds,
        /// favorite changes, dialogs). It is not raised for data that arrives through
        /// ShowProperties.
        /// </summary>
        public event Action OnInteracted;
        /// <summary>
        /// These three events each carry the list from the selection's GetSelectedAttribs, taken at
        /// the moment the option is picked.
        /// </summary>
        public event Action<List<AttribValue>> CreateNewSearchSetRequested;
        public event Action<List<AttribValue>> AddToCurrentSearchSetRequested;
        public event Action<List<AttribValue>> FindSamePropRequested;
        public event Action OnShowLastInteractedBtnClicked;
        public event Action OnExitLastInteractedModeBtnClicked;
        public event Action OnShowCommonPropertiesBtnClicked;
        public event Action OnExitCommonPropsBtnClicked;
        /// <summary>
        /// Carries only the Attrib part of each selected AttribValue; the subscriber decides how
        /// the file is written.
        /// </summary>
        public event Action<List<AttribBase>> OnExportToXlsBtnClicked;
        /// <summary>
        /// Raised at the very start of every Update, including frames where the panel is inactive.
        /// </summary>
        public event Action OnTick;
        public event Action OnClose;
        /// <summary>
        /// Asks the owner to call ShowProperties again. It fires after a custom-property dialog
        /// closes with changes, after a confirmed delete, or when the category dropdown requests
        /// it.
        /// </summary>
        public event Action OnRefreshCurrentPropertiesRequested;

        public PropertiesFacadeLocationEnum CurrentFacadeLocation;
        /// <summary>
        /// Set only by SetIsVisible. While it is false, Update stops right after OnTick, so pending
        /// rebuilds wait until the panel is shown.
        /// </summary>
        public bool IsActive { get; private set; }
        /// <summary>
        /// ShowProperties raises this only when the new mode differs from the previous one.
        /// </summary>
        public event Action<DrawPropertiesMode> OnPropertiesModeChanged;



        #endregion

        #region PrivateFields
        /// <summary>
        /// Flat draw list: each category is followed by its rows. Awake hands the list builder a
        /// holder over this same instance, so the code clears and refills it in place and never
        /// reassigns it.
        /// </summary>
        List<ui6.IDrawableCustomHeight> drawedElements = new List<ui6.IDrawableCustomHeight>();
        /// <summary>
        /// Mode from the last ShowProperties call. It decides whether custom-property actions
        /// target only the last interacted entity or every selected entity.
        /// </summary>
        DrawPropertiesMode currentMode;
        [SerializeField] private PropertiesViewer Viewer;
        PropertiesSelection selection;
        /// <summary>
        /// The caller's list of open category names, kept by reference. Clicking a category header
        /// edits it, so open states survive rebuilds. It must be set through
        /// ApplyOpenedCategoriesList before any category is created or clicked.
        /// </summary>
        List<string> openedCategories;
        /// <summary>
        /// Shared scratch list of target entities for the custom-property dialogs. Each dialog's
        /// close callback empties it.
        /// </summary>
        List<EntityID> entityListBuffer;
        PresetDropdown presetDropdown;
        /// <summary>
        /// Index 0 is always the favorites category after a rebuild. The same list instance is
        /// given to the selection, the finder and the interval highlight, so it is only cleared and
        /// refilled in place.
        /// </summary>
        List<PropertiesCategoryPresenter> categories;
        List<PropertyData> properties;
        /// <summary>
        /// User-created categories from the last ShowProperties call. GetCategory marks a new
        /// category as user-created when an entry with the same Internal and Value exists here, and
        /// that mark also flags the category's rows as custom.
        /// </summary>
        List<PropertyCondition.NameType> userCategories;
        InputWindow.Connector inputWindowConnector = new InputWindow.Connector("Properties preset dropdown");

        /// <summary>
        /// Rows from the current data whose attribute belongs to the current preset.
        /// AddPropertiesToCategories collects them and BuildFavoriteCategory reads them.
        /// </summary>
        List<PropertyData> favoritePropsBuffer;
        IEditPropertyWindow editPropertiesWindow => SetUserPropertyDialogLogic.Instance;

        PropertiesFactory factory;
        PropertiesFinder searchComponent;
        PropertiesAdapterIntervalsHighlight intervalHightlight;
        /// <summary>
        /// Holds the state set from ShowProperties together with a forced state the owner sets. Its
        /// value toggles the viewer's nothing-selected layer.
        /// </summary>
        readonly NothigSelectedState nothingSelectedState = new NothigSelectedState();
        /// <summary>
        /// Kept as the inverse of isManageCustomPropsDisabled by ApplyConnection. It gates the
        /// search-set button and the find options in the context menu.
        /// </summary>
        private EventedProperty<bool> isFindObjectsButtonEnabled = new EventedProperty<bool>(true);

        PropertiesPresetController presetController => PropertiesPresetController.Instance;
        PropertiesPresetData currentPreset => presetController.CurrentPreset;
        /// <summary>
        /// Depends on RebuildDrawedElements always adding the favorites category first. It returns
        /// null only before the first rebuild.
        /// </summary>
        PropertiesCategoryPresenter FavoriteCategory
        {
            get
            {
                if (this.categories.Count > 0)
                {
                    return this.categories[0];
                }
                return null;
            }
        }

        CategoryDropdown categoryDropdown;
        DropdownGestureBlocker dropdownBlocker;

        /// <summary>
        /// SetDirty sets this and Update consumes it, so several ShowProperties calls or preset
        /// changes in one frame cost a single rebuild.
        /// </summary>
        bool drawedElementsIsDirty = false;
        /// <summary>
        /// When set, the next active Update clears it and restarts the finder once.
        /// </summary>
        bool isNeedRefind = false;
        CanEditCurrentPreset canEditCurrentPreset;
        PresetEditorController.Connector presetEditorConnector = new PresetEditorController.Connector("Properties");
        List<TriggerData> triggers;
        WidthChangeObserver windowWidthChangeObserver;
        /// <summary>
        /// True only when a connection is applied and it disables managing custom properties. The
        /// manage options are then listed but disabled.
        /// </summary>
        bool isManageCustomPropsDisabled = false;
        /// <summary>
        /// True only when a project is loaded and that project grants ManageFavoriteAttribs.
        /// </summary>
        bool HasRightsToChangeSharedPreset => LoadedProject.Instance != null && LoadedProject.Instance.IsEnable(vim.Marker.OP.ManageFavoriteAttribs);
        /// <summary>
        /// Selected item count from the last ShowProperties call.
        /// </summary>
        int selectedCount;
        //Vive Controllers keyboard scrollbar stuff
        BaseVRControllersInput vrInput;
        /// <summary>
        /// True until the pad is pressed. The first press frame consumes it for the one-off step
        /// scroll, and releasing the pad re-arms it.
        /// </summary>
        bool instantScroll = true;
        /// <summary>
        /// Flags computed by UpdateXbox from the D-pad Y axis. XboxUp and XBoxDown each last one
        /// frame; XBoxPressed holds between frames so the edges can be detected.
        /// </summary>
        bool XboxUp = false;
        bool XBoxDown = false;
        bool XBoxPressed = false;

        /// <summary>
        /// Continuous scrolling starts delayStartScrolling seconds after the step scroll. Its speed
        /// starts at minScrollPerSecond, grows by scrollSpeedIncrease per second at full strength,
        /// and is capped at maxScrollPerSecond.
        /// </summary>
        [SerializeField] float delayStartScrolling = 0.5f;
        [SerializeField] float minScrollPerSecond = 300f;
        [SerializeField] float scrollSpeedIncrease = 200f;
        [SerializeField] float maxScrollPerSecond = 1800f;
        /// <summary>
        /// The step scroll on first press moves linesToScroll rows of 48 units over scrollTime
        /// seconds, so the defaults move 144 units in 0.2 s.
        /// </summary>
        [SerializeField] int linesToScroll = 3;
        [SerializeField] float scrollTime = 0.2f;

        /// <summary>
        /// Time of the last step scroll. Continuous scrolling begins once the pad stays down longer
        /// than delayStartScrolling after it.
        /// </summary>
        float lastDownTime = 0;
        bool padIsDown = false;
        /// <summary>
        /// Current continuous scroll speed. It grows while the pad is held and resets to
        /// minScrollPerSecond on every frame the pad is up.
        /// </summary>
        [SerializeField] float scrollPerSecond;
        /// <summary>
        /// smooth scroll coroutine
        /// </summary>
        Coroutine scrollToCrt;

        /// <summary>
        /// Built in Awake over the selection's IsAnySelected. AddToFavorite switches on its value,
        /// and the add button is bound to it.
        /// </summary>
        EventedProperty<eAddToFavorite> currentAddToFavStrategy;
        List<AppProfiler.DropdownOptions> searchSetOptions;
        /// <summary>
        /// OK adds the selected attributes to the current preset. The two CREATE_NEW values make a
        /// new preset from the selection instead. DISABLED keeps the add button non-interactive.
        /// </summary>
        public enum eAddToFavorite
        {
            OK, DONT_HAS_RIGHTS_TO_CHANGE_SHARED__CREATE_NEW, CURRENT_IS_DEFAULT__CREATE_NEW, DISABLED
        }

        #endregion

        /// <summary>
        /// Order matters here. The categories list exists before the selection, finder and interval
        /// highlight that share it, and the factory events are subscribed before any presenter is
        /// built. Each SetHandlerAndRefresh call binds a button or presenter state to an observer.
        /// </summary>
        protected virtual void Awake()
        {
            entityListBuffer = new List<EntityID>();
            vrInput = aux.Singleton<VRManager>.Instance.Controllers;
            favoritePropsBuffer = new List<PropertyData>();

            // Covers the five dropdowns and menus the panel owns; GetGestureBlocker hands it out.
            this.dropdownBlocker = new DropdownGestureBlocker(
                Viewer.CategoryDropDown,
                Viewer.SearchSetDropdown,
                Viewer.PresetsDropdown,
                Viewer.PresetContextmenu,
                Viewer.PropRightClickMenu
            );

            categoryDropdown = new CategoryDropdown(Viewer.CategoryDropDown, this.editPropertiesWindow);
            // The category dropdown's refresh request is passed straight on as
            // OnRefreshCurrentPropertiesRequested.
            categoryDropdown.OnRefreshCurrentPropertiesRequested += CategoryDropdown_OnRefreshCurrentPropertiesRequested;

            categories = new List<PropertiesCategoryPresenter>();
            this.factory = new PropertiesFactory(Viewer);
            // These handlers attach click wiring to every presenter the factory creates, including
            // presenters made in later rebuilds.
            factory.OnCreateNewCategory += this.OnCreateNewCategory;
            factory.OnCreateNewProperty += this.OnCreateNewProperties;

            // The selection reads the shared categories list, so it always sees the presenters of
            // the latest rebuild.
            selection = new PropertiesSelection(categories);
            selection.OnSelectionChanged += this.Selection_OnSelectionChangeHandler;

            this.presetDropdown = new PresetDropdown
            (
                this.presetEditorConnector,
                this.inputWindowConnector,
                Viewer, selection
            );

            this.intervalHightlight = new PropertiesAdapterIntervalsHighlight(categories, Viewer.intervalHighlight, Viewer.listBuilder.scrollView.content);
            // The finder gets two callbacks: one marks the list builder dirty, the other focuses
            // the list on a found property over 0.1 seconds.
            var findContext = PropertiesFinder.Context.Create
            (
                Viewer.listBuilder.SetDirty,
                (property) =>
            {
                Viewer.listBuilder.FocusOnElem(property, .1f);
            }
            );

            findContext.FilterView = Viewer.SimpleFilterView;
            findContext.FindedObjectsCountLabel = Viewer.FindedObjectCountLabel;
            findContext.FindLayer = Viewer.FindLayer;
            findContext.ListBuilderScrollViewContent = Viewer.listBuilder.scrollView.content;
            findContext.SelectPrevFinded = Viewer.FindedSelectPrevBtn;
            findContext.SelectNextFinded = Viewer.FindedSelectNextBtn;

            this.searchComponent = new PropertiesFinder(categories, findContext);
            // When the finder reports found elements, the interval highlight redraws its markers
            // along the scroll content.
            this.searchComponent.RebuildIntervalRequested += this.Finder_RebuildIntervalRequested;

            // Links the draw list once; later rebuilds only change its contents.
            Viewer.listBuilder.LinkList(new ui6.ElementsHolderCustom<ui6.IDrawableCustomHeight>(drawedElements));

            this.InitSearchSetDropdown();
            Viewer.AddToFavoriteBtn.onClick.AddListener(this.AddToFavorite);
            Viewer.ShowCommonPropertiesBtn.onClick.AddListener(this.ShowCommonPropertiesBtn_ClickHandler);
            Viewer.SelectAllBtn.OnClick.AddListener(this.SelectAllBtn_ClickHandler);
            Viewer.OnClickNowhere += this.Viewer_ClickNowhereHandler;
            Viewer.OnClickExitLastInteracted += this.Viewer_ClickOnExitLastInteracted;
            Viewer.OnClickShowLastInteracted += this.Viewer_ClickOnShowLastInteractred;
            Viewer.ContextMenuBtn.BeforeOpening += this.Viewer_ContextMenuClicked;
            Viewer.OnClose += () => OnClose?.Invoke();
            Viewer.CommonPropsExitBtn.onClick.AddListener(() => OnExitCommonPropsBtnClicked?.Invoke());
            this.Viewer.AddCustomPropertyBtn.onClick.AddListener(this.View_OnAddCustomPropsBtnClicked);
            Viewer.DefaultModeRightClickArea.onRightClick += RightClickHandler;
            Viewer.NothingSelectedModeRightClickArea.onRightClick += RightClickHandler;
            // Runs once while categories is still empty, which puts the select-all button into the
            // NONE state.
            this.Selection_OnSelectionChangeHandler();
            // Both a change and a selection of the preset go through the same handler, which
            // updates the label and schedules a rebuild.
            presetController.OnCurrentPresetChanged += this.ChangePreset_Handler;
            presetController.OnPresetSelected += this.ChangePreset_Handler;
            aux.LSingleton<PropertiesController>.Instance.ApplyFacade(this);
            this.RefreshFavoriteCategoryNameWidth();
            // Must be created after the selection exists, since it observes
            // selection.IsAnySelected.
            this.currentAddToFavStrategy = new AddToFavStrategy(this.selection.IsAnySelected);
            // The add-to-favorites button is bound through a negated observer on the DISABLED
            // strategy value.
            aux.TypeHelper.SetHandlerAndRefresh<bool>
                (new PropertyNot
                    (
                        new EventedPropObserver<eAddToFavorite>(eAddToFavorite.DISABLED, this.currentAddToFavStrategy)
                    ),
                    (value) => Viewer.AddToFavoriteBtn.interactable = value);
            // The preset context-menu button follows the global change-operations flag.
            aux.TypeHelper.SetHandlerAndRefresh<bool>
                (GlobalObservers.isChangeOperationsEnabled, value => this.Viewer.PresetContextMenuBtn.interactable = value);
            this.InitHotkeys();
            // Pushes the assign-or-manage right to every existing category. GetCategory applies
            // the current value to categories created later.
            aux.TypeHelper.SetHandlerAndRefresh<bool>(GlobalObservers.isAssignOrManageObjectPropertiesEnabled, CanAssignOrManageCustomPropRightsChangeHandler);
            // The context-menu button is interactable when any 3D object is selected or managing
            // object properties is allowed. OpenContextMenu checks the same button.
            aux.TypeHelper.SetHandlerAndRefresh<bool>(new AnyTrueProps(GlobalObservers.hasAny3dObjectSelected, GlobalObservers.isManageObjectPropertiesEnabled),
                value => this.Viewer.ContextMenuBtn.interactable = value);
            // Watches the viewport width. Update ticks it, and a change marks every row height
            // dirty.
            windowWidthChangeObserver = new WidthChangeObserver(Viewer.scrollRect.viewport);
            windowWidthChangeObserver.OnChanged += OnWindowWidthChangeHandler;
            // Reads currentPreset.IsShared, so a current preset must exist by the time Awake runs.
            RefreshCurrentPresetView();
            aux.TypeHelper.SetHandlerAndRefresh<bool>(nothingSelectedState, value => Viewer.SetIsNoItemsSelectedEnabled(value));
            // The search-set button needs both a property selection and the find feature to be
            // enabled by the connection.
            aux.TypeHelper.SetHandlerAndRefresh<bool>(new AllTrueProps(selection.IsAnySelected, isFindObjectsButtonEnabled),
                value => Viewer.SearchSetBtn.interactable = value);
        }
        /// <summary>
        /// scale should not affect width of facade, but it will affect way more
        /// </summary>
        public void OnUIScaleChangeHandler()
        {
            SetAllPropertiesHeightIsDirty();
        }
        void OnWindowWidthChangeHandler()
        {
            this.SetAllPropertiesHeightIsDirty();
        }
        void SetAllPropertiesHeightIsDirty()
        {
            // Only flags the heights; nothing is laid out here. It covers every row from the last
            // rebuild, favorites included.
            categories.ForEach
            (
                (category) =>
            {
                category.ForEachProp((prop) => prop.SetHeightIsDirty());
            }
            );
        }
        void RefreshFavoriteCategoryNameWidth()
        {
            // Measures the label text against an extent of zero width and the label's current
            // height, then sets that width plus the fixed offset as the layout minimum.
            var textGenerator = Viewer.favoriteCategoryName.cachedTextGenerator;
            var settings = Viewer.favoriteCategoryName.GetGenerationSettings(new Vector2(0, Viewer.favoriteCategoryName.rectTransform.rect.height));
            var width = textGenerator.GetPreferredWidth(Viewer.favoriteCategoryName.text, settings);
            Viewer.favoriteCategoryNameElement.minWidth = width + favoriteCategoryNameLeftOffset;
        }
        /// <summary>
        /// Per-frame order: VR scrolling, finder update, a deferred rebuild, an optional refind,
        /// per-category updates, and finally the width check.
        /// </summary>
        void Update()
        {
            OnTick?.Invoke();
            if (IsActive == false)
                return;

            UpdateControllers();
            searchComponent.Update();
            // The flag is cleared before rebuilding, so a SetDirty raised during the rebuild still
            // leads to another rebuild next frame.
            if (this.drawedElementsIsDirty)
            {
                this.drawedElementsIsDirty = false;
                this.RebuildDrawedElements();
            }
            if (isNeedRefind)
            {
                isNeedRefind = false;
                searchComponent.StartRefind();
            }
            // Iterates the presenters from the latest rebuild, which may be the one just made
            // above.
            foreach (var item in categories)
            {
                item.Update();
            }
            windowWidthChangeObserver.Tick();
        }
        /// <summary>
        /// A null connection enables both the find features and custom-property management.
        /// </summary>
        public void ApplyConnection(PropertiesViewer.IConnection connection)
        {
            this.Viewer.ApplyConnection(connection);
            this.isManageCustomPropsDisabled = connection != null && connection.isManagerCustomPropertiesDisabled;
            this.isFindObjectsButtonEnabled.Value = connection == null || connection.isManagerCustomPropertiesDisabled == false;
        }
        public void SetIsVisible(bool value)
        {
            // Only the change from active to hidden closes the preset editor without saving and
            // closes the input window; hiding an already hidden panel does nothing extra.
            if (this.IsActive && !value)
            {
                PresetEditorPresenter.Instance.CloseWithoutSaving(this.presetEditorConnector);
                inputWindowConnector.CallCloseWindow();
            }
            Viewer.SetVisible(value);
            IsActive = value;
        }
        public void ApplyOpenedCategoriesList(List<string> openedCategories)
        {
            // Stored without copying, so CategoryPresenter_OnClick edits the caller's list
            // directly.
            this.openedCategories = openedCategories;
        }
        public void SetIsNothingSelectedForcedState(bool value)
        {
            nothingSelectedState.SetForcedState(value);
        }
        void SetIsNoItemSelected(bool value)
        {
            nothingSelectedState.SetState(value);
        }
        /// <summary>
        /// Calls Release on each drawn element but keeps them in the list, then marks the list
        /// builder dirty so the same elements are redrawn.
        /// </summary>
        public void RefreshDisplayUnits()
        {
            foreach (var prop in drawedElements)
            {
                prop.Release();
            }
            Viewer.listBuilder.SetDirty();
        }
        /// <summary>
        /// Stores the data and schedules a rebuild for the next active Update. It sets the overlay
        /// layers for the mode and clears the property selection right away. A null list is
        /// allowed: the rebuild then shows only the favorites category and the nothing-selected
        /// state.
        /// </summary>
        public void ShowProperties(List<PropertyData> properties, List<PropertyCondition.NameType> userCategories, DrawPropertiesMode mode, EntityID? lastInteractedEntity, int selectedCount)
        {
            this.properties = properties;
            this.userCategories = userCategories;
            this.SetDirty();
            SetIsNoItemSelected(mode == DrawPropertiesMode.None);
            ToggleMultiselectionLayer(mode == DrawPropertiesMode.MultiSelection, lastInteractedEntity, selectedCount);
            // Even in LastInteracted mode the viewer gets false when selectedCount is 1 or less.
            Viewer.SetLastInteractedMode(mode == DrawPropertiesMode.LastInteracted && selectedCount > 1);
            SetCommonPropsBoxState(mode == DrawPropertiesMode.Common, selectedCount);
            Viewer.SelectAllBtn.SetState(0);
            // Selection is cleared now because the rows it refers to are replaced on the next
            // rebuild.
            this.selection.ClearSelected(true);
            this.selectedCount = selectedCount;

            var isChanged = this.currentMode != mode;
            this.currentMode = mode;
            if (isChanged)
            {
                this.OnPropertiesModeChanged?.Invoke(mode);
            }
        }
        /// <summary>
        /// Rebuilds everything from scratch: release old elements, recreate the favorites category
        /// first, sort rows into categories, fill favorites, flatten, refresh, and restart the
        /// finder.
        /// </summary>
        void RebuildDrawedElements()
        {
            this.ClearDrawedElements();
            this.categories.Clear();

            favoritePropsBuffer.Clear();
            this.categories.Add(this.factory.CreateFavoriteCategory());

            // Leaves categories holding only the favorites category and the draw list empty, since
            // ClearDrawedElements already emptied it.
            if (this.properties == null)
            {
                SetIsNoItemSelected(true);
                return;
            }

            // Must run before BuildFavoriteCategory, because it fills favoritePropsBuffer, which
            // that method reads.
            AddPropertiesToCategories(this.properties);
            BuildFavoriteCategory();

            // Flattens in category order. A favorites category with 2 rows followed by one
            // category with 3 rows yields 7 entries: header, 2 rows, header, 3 rows.
            drawedElements.Clear();
            foreach (var category in this.categories)
            {
                drawedElements.Add(category);

                foreach (var prop in category.props)
                {
                    drawedElements.Add(prop);
                }
            }
            Viewer.listBuilder.ForceRefresh();
            // The finder runs again over the new presenters so matches and highlight intervals
            // point at live rows.
            searchComponent.StartRefind();
        }
        void CanAssignOrManageCustomPropRightsChangeHandler(bool value)
        {
            categories.ForEach((c) => c.SetCanAssignOrManagerCustomProp(value));
        }
        /// <summary>
        /// Each row goes into the category keyed by its attribute's category name. A row whose
        /// attribute is in the current preset is also marked favorite and remembered for the
        /// favorites category.
        /// </summary>
        void AddPropertiesToCategories(List<PropertyData> properties)
        {
            foreach (var property in properties)
            {
                var category = GetCategory(property.attribValue.Attrib.CategoryAsNameType);
                var prop = factory.CreateProperty(property, false);
                // A row counts as custom exactly when its category was reported as user-created.
                prop.IsCustomProperty = category.CreatedByUser;
                category.AddProp(prop);

                if (currentPreset.HasProp(property.attribValue.Attrib))
                {
                    favoritePropsBuffer.Add(property);
                    prop.SetIsFavorite(true);
                }
            }
        }
        void BuildFavoriteCategory()
        {
            // Walks the preset's attributes, so favorites appear in preset order, not data order,
            // and every preset entry gets a row.
            foreach (var att in currentPreset.attribs)
            {
                // Matches by the preset controller's comparison of a favorite attribute to an
                // attribute base, not by reference.
                var propData = favoritePropsBuffer.Find(p => PropertiesPresetController.IsFavAttribEqualsToAttribBase(att, p.attribValue.Attrib));
                if (propData == null)
                {
                    //create fake prop on order to show property, even if preset/scene doesn't has it
                    propData = new PropertyData(new AttribValue(att.Get(), new Value(AttribBase.ValueType.DisplayString, "")));
                }
                // Favorite rows use the preset's stored category and display names, which
                // GetPropsClipboardData later joins with an arrow.
                var prop = factory.CreateFavoriteProperty(propData, att.category_display_name, att.display_name, true);
                prop.SetIsFavorite(true);
                FavoriteCategory.AddProp(prop);
            }
        }
        /// <summary>
        /// Calls Release on every drawn element before emptying the list, so presenters from the
        /// previous rebuild are let go before new ones are made.
        /// </summary>
        void ClearDrawedElements()
        {
            foreach (var element in this.drawedElements)
            {
                element.Release();
            }
            this.drawedElements.Clear();
        }
        /// <summary>
        /// Linear search on both Internal and Value. A category is created on first use and
        /// appended, so categories keep the order in which they first appear in the data, after
        /// favorites.
        /// </summary>
        PropertiesCategoryPresenter GetCategory(PropertyCondition.NameType categoryNameType)
        {
            var category = categories.Find(c => { return c.CategoryNameType.Internal == categoryNameType.Internal && c.CategoryNameType.Value == categoryNameType.Value; });
            if (category == null)
            {
                category = factory.CreateCategoryPresenter(categoryNameType);
                var createdByUser = userCategories.Find(c => c.Internal == categoryNameType.Internal && c.Value == categoryNameType.Value) != null;
                category.CreatedByUser = createdByUser;
                // A new category takes the current assign-or-manage right, since the handler bound
                // in Awake only reached categories that existed at that time.
                category.SetCanAssignOrManagerCustomProp(GlobalObservers.isAssignOrManageObjectPropertiesEnabled.Value);
                categories.Add(category);
            }
            return category;
        }

        public void SetLastInteractedName(string name, int count)
        {
            Viewer.SetLastInteractedText(name, count);
        }

        public IGestureHandler GetGestureBlocker()
        {
            return this.dropdownBlocker;
        }

        /// <summary>
        /// Drops the finder's results and hides its layer so nothing from the previous scene stays
        /// highlighted.
        /// </summary>
        public void RefreshOnSceneLoaded()
        {
            this.searchComponent.Clear();
            this.Viewer.FindLayer.SetActive(false);
        }

        private void SetDirty()
        {
            this.drawedElementsIsDirty = true;
        }

        /// <summary>
        /// The text is formatted with the selected count only when the box is shown; a hidden box
        /// keeps its old text.
        /// </summary>
        void SetCommonPropsBoxState(bool value, int count)
        {
            Viewer.CommonPropsMsgBox.SetActive(value);
            if (value)
            {
                var str = string.Format(aux.UserText.Properites_CommonProperties, count);
                Viewer.CommonPropsText.text = str;
            }
        }
        /// <summary>
        /// Runs only when VR is forced. It uses the Vive right pad when both controllers are active
        /// and pad scrolling is enabled, and otherwise the gamepad D-pad.
        /// </summary>
        void UpdateControllers()
        {
            if (VRManager.VRForced == false)
                return;

            var useVive = vrInput != null && vrInput.BothControllersIsActive() && vrInput.UseRightPadForGuiScroll;
            if (useVive == false)
            {
                UpdateXbox();
            }

            // On the frame the pad goes down, one smooth step scroll starts. Bottom adds to the
            // top offset and top subtracts, so from offset 300 with 3 lines, bottom targets 444
            // and top targets 156.
            if (PadDown_Top(useVive) || PadDown_Bottom(useVive))
            {
                padIsDown=true;

                if(instantScroll)
                {
                    instantScroll = false;
                    lastDownTime = Time.time;

                    float topPos =  UIHelper.TopOffset(Viewer.scrollRect);
                    topPos = PadDown_Bottom(useVive)? topPos + 48f * (float) linesToScroll : topPos -  48f * (float) linesToScroll;
                    ScrollTo(Viewer.scrollRect,topPos , scrollTime);
                }
            }

            // Releasing re-arms the step scroll and stops continuous scrolling.
            if (PadUp(useVive))
            {
                instantScroll = true;
                padIsDown = false;
            }

            // While the pad stays down past the delay, the offset moves every frame at
            // scrollPerSecond. A positive strength lowers the top offset, matching the top press.
            if (padIsDown && Time.time - lastDownTime > delayStartScrolling)
            {               
                float dir = PadPressed(useVive);
                float topPos = UIHelper.TopOffset(Viewer.scrollRect);

                if(dir!=0f)
                {
                    topPos -= Mathf.Sign(dir) * scrollPerSecond * Time.deltaTime;
                    UIHelper.SetTopOffset(Viewer.scrollRect, topPos);

                    // Speed grows with strength. On a gamepad (strength 1.2) it rises 240 per
                    // second, so going from 300 to the 1800 cap takes 6.25 seconds of holding.
                    scrollPerSecond += Time.deltaTime * scrollSpeedIncrease * Mathf.Abs(dir);
                    scrollPerSecond = Mathf.Min(scrollPerSecond, maxScrollPerSecond);
                }               
            }

            // Any frame with the pad up resets the speed, so every new hold starts slow.
            if(padIsDown == false)
            {
                scrollPerSecond = minScrollPerSecond;
            }
        }

        /// <summary>
        /// Stops a running smooth scroll first so two coroutines never write the offset at the same
        /// time.
        /// </summary>
        void ScrollTo(ScrollRect scroll, float pos, float scrollTime)
        {
            if (scrollToCrt != null)
            {
                StopCoroutine(scrollToCrt);
                scrollToCrt = null;
            }
            scrollToCrt = StartCoroutine(ScrollToCrt(scroll, pos, scrollTime));
        }
        /// <summary>
        /// Speed is fixed at the start: from offset 100 to 244 over 0.2 s it moves 720 units per
        /// second. Each step runs after a yield, so the first movement happens on the next frame.
        /// </summary>
        IEnumerator ScrollToCrt(ScrollRect scroll, float pos, float scrollTime)
        {
            var scrollPerSec = (pos - UIHelper.TopOffset(scroll)) / scrollTime;
            var curPos = UIHelper.TopOffset(scroll);
            var endAt = Time.time + scrollTime;
            while (endAt >= Time.time)
            {
                yield return null;
                curPos += Time.deltaTime * scrollPerSec;
                UIHelper.SetTopOffset(scroll, curPos);
            }
            scrollToCrt = null;
        }
        /// <summary>
        /// Turns the raw D-pad axis into edges. Over frames with axis 0, 1, 1, 0, XBoxDown is true
        /// only on the second frame and XboxUp only on the fourth.
        /// </summary>
        void UpdateXbox()
        {
            XboxUp = false;
            XBoxDown = false;

            if (Input.GetAxisRaw("360DpadY") != 0f)
            {
                if(XBoxPressed==false)
                {
                    XBoxDown = true;
                }

                XBoxPressed = true;
            }
            if (Input.GetAxisRaw("360DpadY") == 0f)
            {
                if (XBoxPressed)
                {
                    XboxUp = true;
                }

                XBoxPressed = false;
            }
        }
        bool PadUp(bool useVive)
        {
            if (useVive)
                return vrInput.RightPadUp();
            else
                return XboxUp;
        }
        /// <summary>
        /// On a gamepad this is true only on the press frame with a positive axis. PadDown_Bottom
        /// is the same with a negative axis.
        /// </summary>
        bool PadDown_Top(bool useVive)
        {
            if (useVive)
                return vrInput.RightPadTop_IsDown();
            else
                return XBoxDown && Input.GetAxis("360DpadY") > 0f;
        }
        bool PadDown_Bottom(bool useVive)
        {
            if (useVive)
                return vrInput.RightPadBottom_IsDown();
            else
                return XBoxDown && Input.GetAxis("360DpadY") < 0f;
        }
        /// <summary>
        /// Returns a signed strength. For Vive it is 1.5 times the right controller's vertical
        /// value; for the gamepad it is a fixed 1.2 in the sign of the axis.
        /// </summary>
        float PadPressed(bool useVive)
        {
            if(useVive)
            {
                return 1.5f *  vrInput.GetRightControllerVertical();
            }
            else
            {
                return 1.2f * Mathf.Sign(Input.GetAxis("360DpadY"));
            }
        }

        /// <summary>
        /// Clears the selection first, so with 3D objects selected the menu is built from an empty
        /// selection and shows the none-selected options.
        /// </summary>
        void RightClickHandler()
        {
            selection.ClearSelected(true);
            OpenContextMenu();
            OnInteracted?.Invoke();
        }
        /// <summary>
        /// Selects everything only when nothing is selected. Both the ALL and PARTIALLY states
        /// deselect everything.
        /// </summary>
        void SelectAllBtn_ClickHandler()
        {
            var value = selection.allSelectionState == SelectionState.NONE;
            selection.SetIsSelectToAll(value);
        }
        /// <summary>
        /// Targets depend on the mode: only the last interacted entity in LastInteracted mode,
        /// otherwise every selected entity. Closing with changes asks the owner for fresh
        /// properties.
        /// </summary>
        private void View_OnAddCustomPropsBtnClicked()
        {
            Action<bool> onWindowClose = (bool value) =>
            {
                if (value)
                {
                    this.OnRefreshCurrentPropertiesRequested?.Invoke();
                }
                this.entityListBuffer.Clear();
            };

            this.GetListOfSelectedEntities(this.entityListBuffer);
            this.editPropertiesWindow.CreateNewPropertyForEntities(this.entityListBuffer, onWindowClose);
            OnInteracted?.Invoke();
        }
        void Viewer_ContextMenuClicked()
        {
            this.RefreshContextMenu();
            OnInteracted?.Invoke();
        }
        void Viewer_ClickOnShowLastInteractred()
        {
            this.OnShowLastInteractedBtnClicked?.Invoke();
            OnInteracted?.Invoke();
        }
        void Viewer_ClickOnExitLastInteracted()
        {
            this.OnExitLastInteractedModeBtnClicked?.Invoke();
            OnInteracted?.Invoke();
        }
        void Viewer_ClickNowhereHandler()
        {
            selection.ClearSelected(true);
            OnInteracted?.Invoke();
        }
        void CategoryDropdown_OnRefreshCurrentPropertiesRequested()
        {
            this.OnRefreshCurrentPropertiesRequested?.Invoke();
        }
        void Finder_RebuildIntervalRequested(List<PropertiesFinder.FindedElement> list)
        {
            intervalHightlight.RebuildIntervals(list);
        }
        /// <summary>
        /// Updates the preset label, drops the selection and schedules a rebuild, so the favorites
        /// category is recomputed from the new preset.
        /// </summary>
        void ChangePreset_Handler()
        {
            this.RefreshCurrentPresetView();
            this.selection.ClearSelected(true);
            this.SetDirty();
        }
        void RefreshCurrentPresetView()
        {
            // The name is read null-conditionally, but IsShared needs a current preset.
            this.Viewer.CurrentPresetLabel.text = this.currentPreset?.Name;
            this.Viewer.IconIsCurrentPresetShared.gameObject.SetActive(this.currentPreset.IsShared);
        }
        void ShowCommonPropertiesBtn_ClickHandler()
        {
            this.OnShowCommonPropertiesBtnClicked?.Invoke();
        }
        /// <summary>
        /// A category opens at creation if its name is in openedCategories, and always when VR is
        /// forced. Handlers capture the presenter so each click knows its category.
        /// </summary>
        private void OnCreateNewCategory(PropertiesCategoryPresenter presenter)
        {
            if (openedCategories.Contains(presenter.Name) || VRManager.VRForced)
            {
                presenter.SetIsOpen(true);
            }
            presenter.OnClick += () => this.CategoryPresenter_OnClick(presenter);
            presenter.OnToggleClick += () => CategoryPresenter_OnToggleClick(presenter);
            presenter.BeforeOpenUserCatContextMenu += () => CategoryPresenter_BeforeOpenUserCatContextMenu(presenter);
        }
        private void CategoryPresenter_BeforeOpenUserCatContextMenu(PropertiesCategoryPresenter presenter)
        {
            this.categoryDropdown.StartEditCategory(presenter);
            OnInteracted?.Invoke();
        }
        private void CategoryPresenter_OnToggleClick(PropertiesCategoryPresenter presenter)
        {
            selection.SelectCategory(presenter);
            OnInteracted?.Invoke();
        }
        /// <summary>
        /// Keeps openedCategories in step with the toggle before flipping it, so the next rebuild
        /// reopens the same categories.
        /// </summary>
        private void CategoryPresenter_OnClick(PropertiesCategoryPresenter presenter)
        {
            if (presenter.IsOpen)
            {
                openedCategories.Remove(presenter.Name);

            }
            else
            {
                openedCategories.Add(presenter.Name);
            }
            presenter.SetIsOpen(!presenter.IsOpen);
            Viewer.listBuilder.SetDirty();
            OnInteracted?.Invoke();
        }
        /// <summary>
        /// Each presenter is wired to selection, the context menu, list redraw requests and URL
        /// opening.
        /// </summary>
        private void OnCreateNewProperties(PropertiesPropertyPresenter presenter)
        {
            presenter.OnClick += () => PropertyPresenter_OnClick(presenter);
            presenter.OnToggleClick += () => PropertyPresenter_OnToggleClick(presenter);
            presenter.OnRightClick += () => PropertyPresenter_OnRightClick(presenter);
            presenter.RequestSetListBuilderDirty += PropertyPresenter_SetListBuilderIsDirtyRequested;
            presenter.OnValueClicked += () => PropertyPresenter_OnValueClicked(presenter);
        }

        /// <summary>
        /// Opens every URL the row exposes, in order; a row without URLs does nothing.
        /// </summary>
        private void PropertyPresenter_OnValueClicked(PropertiesPropertyPresenter presenter)
        {
            foreach (var url in presenter.URLs)
            {
                aux.UnityHelpers.OpenURL(url);
            }
        }

        private void PropertyPresenter_SetListBuilderIsDirtyRequested()
        {
            Viewer.listBuilder.SetDirty();
        }
        /// <summary>
        /// An unselected row becomes selected as a plain click would select it. A row that is
        /// already selected keeps the current multi-selection, so the menu acts on all selected
        /// rows.
        /// </summary>
        private void PropertyPresenter_OnRightClick(PropertiesPropertyPresenter presenter)
        {
            if (presenter.IsSelected == false)
            {
                selection.SelectProperty(presenter, false);
            }
            OpenContextMenu();
            OnInteracted?.Invoke();
        }
        /// <summary>
        /// A plain click passes false to SelectProperty; the toggle click below passes true.
        /// </summary>
        private void PropertyPresenter_OnClick(PropertiesPropertyPresenter presenter)
        {
            selection.SelectProperty(presenter, false);
            OnInteracted?.Invoke();
        }
        private void PropertyPresenter_OnToggleClick(PropertiesPropertyPresenter presenter)
        {
            selection.SelectProperty(presenter, true);
            OnInteracted?.Invoke();
        }
        /// <summary>
        /// Collects the Attrib of every selected AttribValue; with nothing selected the event gets
        /// an empty list.
        /// </summary>
        void ExportToCSV()
        {
            var attribs = selection.GetSelectedAttribs();
            var list = new List<AttribBase>();
            attribs.ForEach(att => list.Add(att.Attrib));
            OnExportToXlsBtnClicked?.Invoke(list);
            OnInteracted?.Invoke();
        }
        /// <summary>
        /// Removes each selected row's attribute without updating presets one by one, then sends
        /// the current preset to TryUpdatePresets once. Without manage rights only OnInteracted
        /// fires.
        /// </summary>
        void RemoveFromFavorite()
        {
            if (presetController.CanManageCurrentPreset)
            {
                var props = this.selection.GetSelectedProperties();
                foreach (var prop in props)
                {
                    presetController.RemoveAttribFromCurrentPreset(prop.attribValue.Attrib, false);
                }
                presetController.TryUpdatePresets(new List<PropertiesPresetData>() { presetController.CurrentPreset });
            }
            OnInteracted?.Invoke();
        }
        /// <summary>
        /// Picks an action from the strategy's current value. DISABLED only logs, since the button
        /// is bound to be non-interactive in that state.
        /// </summary>
        void AddToFavorite()
        {
            switch (this.currentAddToFavStrategy.Value)
            {
                case eAddToFavorite.OK: AddSelectedFavoritesToCurrentSet(); break;
                case eAddToFavorite.DONT_HAS_RIGHTS_TO_CHANGE_SHARED__CREATE_NEW: this.CreateNewFavSet(PropertiesPresetController.eNewSetBasedOnCaption.SHARED); break;
                case eAddToFavorite.CURRENT_IS_DEFAULT__CREATE_NEW: CreateNewFavSet(PropertiesPresetController.eNewSetBasedOnCaption.DEFAULT); break;
                case eAddToFavorite.DISABLED: Debug.LogError("Unexpected behaviour"); break;
            }
            OnInteracted?.Invoke();
        }
        /// <summary>
        /// Passes the caption choice, the current preset and the selected attributes to the preset
        /// controller, then clears the selection.
        /// </summary>
        private void CreateNewFavSet(PropertiesPresetController.eNewSetBasedOnCaption basedOn)
        {
            var attribs = selection.GetSelectedAttribs();
            this.presetController.CreateNewPreset
            (
                basedOn,
                this.presetController.CurrentPreset,
                null,
                attribs
            );

            this.selection.ClearSelected(true);
        }

        /// <summary>
        /// Does nothing without a selection. Otherwise it adds the attributes, updates the preset
        /// once and schedules a rebuild so the favorites category shows them.
        /// </summary>
        private void AddSelectedFavoritesToCurrentSet()
        {
            var attribs = selection.GetSelectedAttribs();
            if (attribs.Any())
            {
                this.presetController.AddPropertyToCurrentPreset(attribs);
                this.presetController.TryUpdatePresets(new List<PropertiesPresetData>() { presetController.CurrentPreset });
                this.SetDirty();
                selection.ClearSelected(true);
            }
        }

        void Selection_OnSelectionChangeHandler()
        {
            RefreshCategoryIsSelectedState();
        }
        /// <summary>
        /// The first flag becomes true when some category has a selection (ALL or PARTIALLY), the
        /// second when some category has a gap (NONE or PARTIALLY). Categories ALL and NONE give
        /// PARTIALLY; all ALL gives ALL; no categories gives NONE.
        /// </summary>
        void RefreshCategoryIsSelectedState()
        {
            bool hasNotAllSelected = false;
            bool hasSelectedAtLeastOne = false;
            foreach (var category in this.categories)
            {
                category.RefreshSelectedState();
                switch (category.selectionState)
                {
                    case SelectionState.ALL:
                        hasNotAllSelected = true;
                        break;
                    case SelectionState.NONE:
                        hasSelectedAtLeastOne = true;
                        break;
                    case SelectionState.PARTIALLY:
                        hasNotAllSelected = true;
                        hasSelectedAtLeastOne = true;
                        break;
                }
            }
            if (hasNotAllSelected == false)
            {
                selection.allSelectionState = SelectionState.NONE;
            }
            else if (hasSelectedAtLeastOne == false)
            {
                selection.allSelectionState = SelectionState.ALL;
            }
            else
            {
                selection.allSelectionState = SelectionState.PARTIALLY;
            }
            // The button state is the integer value of the computed overall state.
            Viewer.SelectAllBtn.SetState((int)selection.allSelectionState);
        }

        List<AppProfiler.DropdownOptions> dropdownOptionsList = new List<AppProfiler.DropdownOptions>();
        /// <summary>
        /// Rebuilds the options on every open. With 3D objects selected, the options depend on
        /// whether any property is selected; with none, only the manage option can appear.
        /// </summary>
        void RefreshContextMenu()
        {
            var menu = Viewer.PropRightClickMenu;
            this.dropdownOptionsList.Clear();

            if (GlobalObservers.hasAny3dObjectSelected.Value)
            {
                if (selection.Count > 0)
                {
                    BuildDefaultContextMenu();
                }
                else
                {
                    BuildNoneSelectedContextMenu();
                }
            }
            else
            {
                BuildNoneSelectedItemsIn3DContextMenu();
            }

            menu.SetOptions(dropdownOptionsList);

            OnInteracted?.Invoke();
        }
        /// <summary>
        /// Options come in group ids 0 to 4: favorites, search sets, copy, CSV export, then
        /// custom-property actions, each added only when its conditions hold.
        /// </summary>
        void BuildDefaultContextMenu()
        {
            //ADD TO FAVORITE/REMOVE FROM FAVORITE
            var hasChangeRights = !LoadedProject.AllChangeOperationsDisabled();
            var allSelectedIsFavorite = selection.AreAllSelectedPropsFavorite();
            var canManageCurrentPreset = this.presetController.CanManageCurrentPreset;
            // Reduces to: no change rights, or not all selected rows favorite, or no manage rights
            // on the preset. Remove appears only when all three hold. Either option is disabled
            // without change rights.
            var isAddToFavOption = !hasChangeRights || (hasChangeRights && !allSelectedIsFavorite) || (hasChangeRights && allSelectedIsFavorite && !canManageCurrentPreset);
            if (isAddToFavOption)
            {
                dropdownOptionsList.Add(new AppProfiler.DropdownOptions(aux.UserText.Properties_AddToFavorites, null, null, AddToFavorite, 0, hasChangeRights));
            }
            else
            {
                dropdownOptionsList.Add(new AppProfiler.DropdownOptions(aux.UserText.Properties_RemoveFromFavorites, null, null, RemoveFromFavorite, 0, hasChangeRights));
            }
            // The find options are enabled only while the connection allows finding objects.
            var groupID = 1;
            dropdownOptionsList.AddRange(
                new List<AppProfiler.DropdownOptions>()
            {
                            new AppProfiler.DropdownOptions(aux.UserText.Properties_CreateNewSearch, null, null, this.SearchSetDropdown_CreateNewSearchSet, groupID, this.isFindObjectsButtonEnabled.Value),
                            new AppProfiler.DropdownOptions(aux.UserText.Properties_AddToCurrentSearch, null, null, this.SearchSetDropdown_AddToCurrentSearchSet, groupID, this.isFindObjectsButtonEnabled.Value),
                            new AppProfiler.DropdownOptions(aux.UserText.Properties_FindTheSameProperties, null, null, this.SearchSetDropdown_FindSameProperties, groupID, this.isFindObjectsButtonEnabled.Value),
            } );
            groupID = 2;
            dropdownOptionsList.Add(new AppProfiler.DropdownOptions(aux.UserText.Properties_CopyAll, null, null, CMCopyAll, groupID, true));
            dropdownOptionsList.Add(new AppProfiler.DropdownOptions(aux.UserText.Properties_CopyRows, null, null, CMCopyRows, groupID, true));
            // Copy value needs exactly one selected item, matching CMCopyValue's own check.
            if (selection.Count == 1)
            {
                dropdownOptionsList.Add(new AppProfiler.DropdownOptions(aux.UserText.Properties_CopyValue, null, null, CMCopyValue, groupID, true));
            }
            groupID = 3;
            // CSV export is left out on tablets.
            if (!GlobalObservers.Is_Tablet.Value)
            {
                dropdownOptionsList.Add(new AppProfiler.DropdownOptions(aux.UserText.Properties_ExportToCSV, null, null, CMExportToCSV, groupID, true));
            }
            groupID = 4;
            // Edit appears only for a single selected custom row when assigning or managing
            // properties is allowed.
            if (selection.Count == 1)
            {
                var props = selection.GetSelectedProperties();
                if (props.Count == 1 && props[0].IsCustomProperty && GlobalObservers.isAssignOrManageObjectPropertiesEnabled.Value)
                {
                    dropdownOptionsList.Add(new AppProfiler.DropdownOptions(aux.UserText.Properties_EditCustomProperty, null, null, this.CMEditCustomProperty, groupID, true));
                }
            }
            if (GlobalObservers.isAssignOrManageObjectPropertiesEnabled.Value)
            {
                AddCustomPropertyOptionToContextMenu(groupID);
            }
            if (GlobalObservers.isManageObjectPropertiesEnabled.Value)
            {
                dropdownOptionsList.Add(new AppProfiler.DropdownOptions(aux.UserText.Properties_ManageCustomProperties, null, null, this.CMManageCustomProperties, groupID, this.isManageCustomPropsDisabled == false));
            }
        }
        /// <summary>
        /// Menu for when 3D objects are selected but no property is; everything shares group 0.
        /// </summary>
        void BuildNoneSelectedContextMenu()
        {
            this.dropdownOptionsList.Add(new AppProfiler.DropdownOptions(aux.UserText.Properties_CopyAll, null, null, this.CMCopyAll, 0, GlobalObservers.hasAny3dObjectSelected.Value));
            if (GlobalObservers.isAssignOrManageObjectPropertiesEnabled.Value)
            {
                AddCustomPropertyOptionToContextMenu(0);
            }
            if (GlobalObservers.isManageObjectPropertiesEnabled.Value)
            {
                this.dropdownOptionsList.Add(new AppProfiler.DropdownOptions(aux.UserText.Properties_ManageCustomProperties, null, null, this.CMManageCustomProperties, 0, this.isManageCustomPropsDisabled == false));
            }
        }
        /// <summary>
        /// Offers add, and delete where allowed. In LastInteracted mode with more than one selected
        /// entity, each action appears twice: once for all selected entities and once for the last
        /// interacted entity.
        /// </summary>
        void AddCustomPropertyOptionToContextMenu(int groupID)
        {
            var userProps = this.selection.GetSelectedUserProperties();
            // Delete is offered only when every selected item is a user property. With 3 selected
            // rows of which 2 are user properties it is hidden; with 3 of 3 the label is formatted
            // with 3.
            var canDeleteUserProps = GlobalObservers.isAssignOrManageObjectPropertiesEnabled.Value && this.selection.Count > 0 && this.selection.Count == userProps.Count;
            if (this.currentMode == DrawPropertiesMode.LastInteracted && this.GetCountOfSelectedEntities() > 1)
            {
                var addToAllSelectedName = $"{aux.UserText.Properties_AddCustomProperty}({aux.UserText.Properties_AddCustomProperty_ToAllSelected})";
                var addToLastInteractedName = $"{aux.UserText.Properties_AddCustomProperty}({aux.UserText.Properties_AddCustomProperty_ToLastInteracted})";
                this.dropdownOptionsList.Add(new AppProfiler.DropdownOptions(addToAllSelectedName, null, null, this.CMAddCustomPropertyToSelectedEntities, groupID, true));
                this.dropdownOptionsList.Add(new AppProfiler.DropdownOptions(addToLastInteractedName, null, null, this.CMAddCustomPropertyToLastInteractedEntity, groupID, true));

                if (canDeleteUserProps)
                {
                    var deleteCP = string.Format(aux.UserText.Properties_DeleteCustomProperties, userProps.Count);
                    var deleteCPFromAllName = deleteCP + $"({aux.UserText.Properties_AddCustomProperty_ToAllSelected})";
                    var deleteCPFromLastInteractedName = deleteCP + $"({aux.UserText.Properties_AddCustomProperty_ToLastInteracted})";
                    // The user-property list is captured now, so the delete acts on the rows
                    // selected when the menu was built.
                    this.dropdownOptionsList.Add(new AppProfiler.DropdownOptions(deleteCPFromAllName, null, null, () => CMRemoveCustomPropertiesFromSelectedEntities(userProps), groupID, true));
                    this.dropdownOptionsList.Add(new AppProfiler.DropdownOptions(deleteCPFromLastInteractedName, null, null, () => CMRemoveCustomPropertiesFromLastInteractedEntity(userProps), groupID, true));
                }
            }
            else
            {
                this.dropdownOptionsList.Add(new AppProfiler.DropdownOptions(aux.UserText.Properties_AddCustomProperty, null, null, this.CMAddCustomPropertyToSelectedEntities, groupID, true));

                if (canDeleteUserProps)
                {
                    var deleteCP = string.Format(aux.UserText.Properties_DeleteCustomProperties, userProps.Count);
                    this.dropdownOptionsList.Add(new AppProfiler.DropdownOptions(deleteCP, null, null, () => CMRemoveCustomPropertiesFromSelectedEntities(userProps), groupID, true));
                }
            }
        }
        void BuildNoneSelectedItemsIn3DContextMenu()
        {
            if (GlobalObservers.isManageObjectPropertiesEnabled.Value)
            {
                this.dropdownOptionsList.Add(new AppProfiler.DropdownOptions(aux.UserText.Properties_ManageCustomProperties, null, null, this.CMManageCustomProperties, 0, this.isManageCustomPropsDisabled == false));
            }
        }

        /// <summary>
        /// Right-clicks follow the same enable rule as the context-menu button, so no menu opens
        /// while that button is disabled.
        /// </summary>
        void OpenContextMenu()
        {
            if (this.Viewer.ContextMenuBtn.interactable)
            {
                RefreshContextMenu();
                Viewer.PropRightClickMenu.OpenByMouse();
            }
        }
        /// <summary>
        /// Edits the first selected attribute for the mode-dependent target entities; with no
        /// selection it does nothing.
        /// </summary>
        void CMEditCustomProperty()
        {
            var attribs = this.selection.GetSelectedAttribs();
            if (attribs.Count > 0)
            {
                GetListOfSelectedEntities(this.entityListBuffer);

                Action<bool> onWindowClose = (bool value) =>
                {
                    if (value)
                    {
                        this.OnRefreshCurrentPropertiesRequested?.Invoke();
                    }
                    this.entityListBuffer.Clear();
                };

                this.editPropertiesWindow?.ChangePropertyValue(entityListBuffer, attribs[0], onWindowClose);
            }
        }
        void CMManageCustomProperties()
        {
            aux.LSingleton<ManageCustomProperties>.Instance.Open();
        }
        /// <summary>
        /// Always targets every selected entity, whatever the mode, unlike the panel's add button.
        /// </summary>
        void CMAddCustomPropertyToSelectedEntities()
        {
            this.entityListBuffer.Clear();
            SceneBuilder.Instance?.TreeModel?.GetAllSelected(this.entityListBuffer);

            Action<bool> onWindowClose = (bool hasChanges) =>
            {
                if (hasChanges)
                {
                    this.OnRefreshCurrentPropertiesRequested?.Invoke();
                }
                this.entityListBuffer.Clear();
            };

            // With no selected entities the generic dialog opens without a close callback, so no
            // refresh is requested afterwards.
            if (this.entityListBuffer.Count == 0)
            {
                this.editPropertiesWindow?.CreateNewProperty();
                return;
            }
            this.editPropertiesWindow?.CreateNewPropertyForEntities(this.entityListBuffer, onWindowClose);
        }
        /// <summary>
        /// Does nothing when there is no last interacted entity.
        /// </summary>
        void CMAddCustomPropertyToLastInteractedEntity()
        {
            var lastInteractedEntity = SceneBuilder.Instance?.TreeModel?.LastInteracted;

            if (lastInteractedEntity != null)
            {
                this.entityListBuffer.Clear();
                this.entityListBuffer.Add(lastInteractedEntity.Value);

                Action<bool> onWindowClose = (bool hasChanges) =>
                {
                    if (hasChanges)
                    {
                        this.OnRefreshCurrentPropertiesRequested?.Invoke();
                    }
                    this.entityListBuffer.Clear();
                };

                this.editPropertiesWindow?.CreateNewPropertyForEntities(this.entityListBuffer, onWindowClose);
            }
        }
        /// <summary>
        /// Quietly returns when no entity is selected. Otherwise it asks for confirmation and, on
        /// yes, deletes each user attribute from the entities in the shared buffer, then requests
        /// fresh properties.
        /// </summary>
        void CMRemoveCustomPropertiesFromSelectedEntities(List<PropertiesPropertyPresenter> properties)
        {
            this.entityListBuffer.Clear();
            SceneBuilder.Instance?.TreeModel?.GetAllSelected(this.entityListBuffer);
            if (this.entityListBuffer.Count == 0)
            {
                return;
            }
            // The message for several entities includes both the property count and the entity
            // count; the single-entity message has only the property count.
            var msg = this.entityListBuffer.Count > 1
                ? string.Format(aux.UserText.Properties_WishToDeleteCustomPropertiesFromSelectedItems, properties.Count, this.entityListBuffer.Count)
                : string.Format(aux.UserText.Properties_WishToDeleteCustomPropertiesFromSelectedItem, properties.Count);
            MessageBoxPopup.Instance.ShowConfirmation(msg, aux.UserText.Delete, aux.UserText.Cancel, (value) =>
            {
                if (value)
                {
                    Statistics.AddStat(StatActionType.AttributesDeleteAttribute, "objectCount", this.entityListBuffer.Count.ToString());
                    foreach (var property in properties)
                    {
                        // Rows whose attribute is not a UserAttrib are skipped.
                        if (property.attribValue.Attrib is UserAttrib userAtt)
                        {
                            SceneBuilder.Instance?.TreeModel?.Delete(this.entityListBuffer, userAtt);
                        }
                    }
                    this.entityListBuffer.Clear();
                    this.OnRefreshCurrentPropertiesRequested?.Invoke();
                }
            });
        }
        void CMRemoveCustomPropertiesFromLastInteractedEntity(List<PropertiesPropertyPresenter> properties)
        {
            MessageBoxPopup.Instance.ShowConfirmation(string.Format(aux.UserText.Properties_WishToDeleteCustomPropertiesFromLastInteracted, properties.Count), aux.UserText.Delete, aux.UserText.Cancel, (value) =>
            {
                if (value)
                {
                    // The last interacted entity is read again when the user confirms; if there is
                    // none by then, nothing is deleted and no refresh is requested.
                    var lastInteractedEntity = SceneBuilder.Instance?.TreeModel?.LastInteracted;

                    if (lastInteractedEntity != null)
                    {
                        Statistics.AddStat(StatActionType.AttributesDeleteAttribute, "objectCount", "1");
                        foreach (var property in properties)
                        {
                            if (property.attribValue.Attrib is UserAttrib userAtt)
                            {
                                SceneBuilder.Instance?.TreeModel?.Delete(lastInteractedEntity.Value, userAtt);
                            }
                        }
                        this.OnRefreshCurrentPropertiesRequested?.Invoke();
                    }
                }
            });
        }
        /// <summary>
        /// Always clears the target list first. In LastInteracted mode it holds at most the last
        /// interacted entity; otherwise it holds every selected entity. Without a scene tree it
        /// stays empty.
        /// </summary>
        void GetListOfSelectedEntities(List<EntityID> entities)
        {
            entities.Clear();
            if (this.currentMode == DrawPropertiesMode.LastInteracted)
            {
                var entity = SceneBuilder.Instance?.TreeModel?.LastInteracted;

                if (entity != null)
                {
                    entities.Add(entity.Value);
                }
            }
            else
            {
                SceneBuilder.Instance?.TreeModel?.GetAllSelected(entities);
            }
        }
        int GetCountOfSelectedEntities()
        {
            // Returns 0 when the scene or its tree is missing.
            return SceneBuilder.Instance?.TreeModel?.CountSelected ?? 0;
        }
        /// <summary>
        /// Copies every category, favorites first, whether open or not. A category named A holding
        /// row Width with value 10 becomes "A", then a new line, then " Width: 10". A missing
        /// category name is written as empty.
        /// </summary>
        void CMCopyAll()
        {
            var fullString = new StringBuilder();
            foreach (var category in this.categories)
            {
                if (fullString.Length > 0)
                {
                    fullString.Append("\r\n");
                }
                fullString.Append((category.Name ?? ""));

                foreach (var prop in category.props)
                {
                    fullString.Append("\r\n " + GetPropsClipboardData(prop));
                }
            }
            this.CopyToClipboard(fullString.ToString());
            Statistics.AddStat(StatActionType.PropertiesCopyProperties);
        }
        /// <summary>
        /// Copies selected rows in category order, one per line, with no category headers or
        /// indent.
        /// </summary>
        void CMCopyRows()
        {
            var fullString = new StringBuilder();
            foreach (var prop in GetAllSelectedProperties())
            {

                if (fullString.Length > 0)
                {
                    fullString.Append("\r\n");
                }
                fullString.Append(GetPropsClipboardData(prop));

            }
            this.CopyToClipboard(fullString.ToString());
            Statistics.AddStat(StatActionType.PropertiesCopyPropertiesSelected);
        }
        /// <summary>
        /// Favorite rows get their category prefixed with an arrow, since the favorites category
        /// mixes rows from many categories.
        /// </summary>
        string GetPropsClipboardData(PropertiesPropertyPresenter prop)
        {
            if (prop.isFavorite)
            {
                return prop.propData.Category + " → " + prop.propData.Name + ": " + prop.Value;
            }
            return prop.propData.Name + ": " + prop.Value;
        }
        /// <summary>
        /// Lazily yields selected rows in draw order, favorites first.
        /// </summary>
        private IEnumerable<PropertiesPropertyPresenter> GetAllSelectedProperties()
        {
            foreach (var category in this.categories)
            {
                foreach (var prop in category.props)
                {
                    if (prop.IsSelected)
                        yield return prop;
                }
            }
        }
        /// <summary>
        /// Copies the first selected row's value only when exactly one item is selected. The
        /// statistic is recorded even if no row was found.
        /// </summary>
        void CMCopyValue()
        {
            if (this.selection.Count == 1)
            {
                var prop = this.GetAllSelectedProperties().ElementAt(0);
                if(prop != null)
                {
                    this.CopyToClipboard(prop.Value);
                }
                Statistics.AddStat(StatActionType.PropertiesCopyPropertySelected);
            }
        }
        void CopyToClipboard(string str)
        {
            GUIUtility.systemCopyBuffer = str;
        }
        void CMExportToCSV()
        {
            ExportToCSV();
            Statistics.AddStat(StatActionType.PropertiesCsvExport);
        }
        /// <summary>
        /// The standalone search-set dropdown lists the same three actions always enabled; the
        /// button that opens it is gated instead.
        /// </summary>
        void InitSearchSetDropdown()
        {
            this.searchSetOptions = new List<AppProfiler.DropdownOptions>()
            {
                new AppProfiler.DropdownOptions(aux.UserText.Properties_CreateNewSearch, null, null, this.SearchSetDropdown_CreateNewSearchSet, 0, true),
                new AppProfiler.DropdownOptions(aux.UserText.Properties_AddToCurrentSearch, null, null, this.SearchSetDropdown_AddToCurrentSearchSet, 0, true),
                new AppProfiler.DropdownOptions(aux.UserText.Properties_FindTheSameProperties, null, null, this.SearchSetDropdown_FindSameProperties, 0, true),
            };
            Viewer.SearchSetDropdown.SetOptions(this.searchSetOptions);
        }
        void SearchSetDropdown_CreateNewSearchSet()
        {
            var selectedAttrib = this.selection.GetSelectedAttribs();
            this.CreateNewSearchSetRequested?.Invoke(selectedAttrib);
            Statistics.AddStat(StatActionType.PropertiessearchNewSearch);
        }
        void SearchSetDropdown_AddToCurrentSearchSet()
        {
            var selectedAttrib = this.selection.GetSelectedAttribs();
            this.AddToCurrentSearchSetRequested?.Invoke(selectedAttrib);
            Statistics.AddStat(StatActionType.PropertiessearchAddToCurrentSearch);

        }
        void SearchSetDropdown_FindSameProperties()
        {
            var selectedAttrib = this.selection.GetSelectedAttribs();
            this.FindSamePropRequested?.Invoke(selectedAttrib);
            Statistics.AddStat(StatActionType.PropertiessearchSameProps);
        }
        /// <summary>
        /// The count label is formatted even while the layer is hidden. The common-properties and
        /// add buttons need at least one selected item, and add also needs assign rights. The
        /// import button is always hidden.
        /// </summary>
        void ToggleMultiselectionLayer(bool value, EntityID? lastInteracted, int selectedCount)
        {
            Viewer.MultiselectionLayer.SetActive(value);
            Viewer.MultiselectionLabel.text = string.Format(aux.UserText.Properties_ItemsSelectedMessage, selectedCount);
            var selectedCountNotTooLow = selectedCount > 0;
            Viewer.ShowCommonPropertiesBtn.gameObject.SetActive(selectedCountNotTooLow);
            Viewer.AddCustomPropertyBtn.gameObject.SetActive(selectedCountNotTooLow && GlobalObservers.isAssignObjectPropertiesEnabled.Value);
            Viewer.ImportFromXLSBtn.gameObject.SetActive(false);

            if (lastInteracted != null)
            {
                Viewer.LastInteractedLayer.gameObject.SetActive(true);
            }
            else
            {
                Viewer.LastInteractedLayer.gameObject.SetActive(false);
            }
        }

        #region hotkeys
        /// <summary>
        /// The only hotkey is Ctrl+A, which selects every property.
        /// </summary>
        void InitHotkeys()
        {
            this.triggers = new List<TriggerData>();

            this.triggers.Add(
                new TriggerData("Select all properties", this.KeyCtrlAHandler,
                new HotKeyConfig(KeyCode.A, KeyCode.LeftControl
                )));
        }
        void KeyCtrlAHandler()
        {
            this.selection.SetIsSelectToAll(true);
        }

        /// <summary>
        /// Hands input to the shared strategy, which matches it against the triggers built in
        /// InitHotkeys.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, this.triggers);
        }
        public void Fill(Input2Log log)
        {
        }
        #endregion
    }


}
