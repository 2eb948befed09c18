/*
 * Drives a popup where the user picks which linked model supplies levels and how levels are
 * tagged, either for project levels or for one clash. Show builds a PopupModel holding both the
 * starting and the edited values, then sets the popup visible. Visibility changes run the appear
 * and disappear hooks, and hiding releases the model and the callback. Model changes only raise a
 * repaint flag, which Update turns into one Repaint per frame while visible. OK passes the chosen
 * linked model and tagging way to the callback from Show and then hides; Cancel only hides; Return
 * and Escape reach these buttons through the input consumer.
 */
using System;
using System.Collections.Generic;
using aux;
using Assets.Scripts.Menu.Properties.PropertiesManager.PropertiesPanels.MultiObjectPropertiesPanels;
using clashes;
using ClashDetection;
using input2;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static ralveto.Project.Props5;
using static aux.ProjectHelper;
using static input2.Input2;

namespace ui5
{
    [RequireComponent(typeof(Canvas))]
    public sealed class LevelsCustomizationPopup : UIBehaviour, IToggleConsumer, IConsumer, IPopupVisible
    {
        /// <summary>
        /// Every change runs UpdateVisibility, subscribed in Start; Show, OK and Cancel are what
        /// set it.
        /// </summary>
        public readonly IEventedProperty<bool> IsVisible = new EventedProperty<bool>();
        private Canvas holder;

        [Header("Common")]
        [SerializeField] private Text titleElement;
        [SerializeField] private Area5 okElement;
        [SerializeField] private Area5 cancelElement;
        [SerializeField] private Text informationElement;

        [Header("Way of tagging")]
        [SerializeField] private Text wayOfSpecializationTitleElement;
        [SerializeField] private RadioGroup5 wayOfSpecializationElement;

        [Header("Linked model")]
        [SerializeField] private LinkedModelsCombobox linkedModelsController;

        [Header("Preview")]
        [SerializeField] private RectTransform previewContainer;
        [SerializeField] private LevelsPreviewController levelsCollection;

        [Space]
        [SerializeField] private RectTransform warningContainer;
        [SerializeField] private Text warningTitleElement;

        [Space]
        [SerializeField] private RectTransform messageContainer;
        [SerializeField] private Text messageTitleElement;

        /// <summary>
        /// Set on any model change and cleared after Repaint in Update, so several changes within
        /// one frame cost a single repaint.
        /// </summary>
        private bool _doesNeedRepaint;
        private PopupModel _model;
        private IEnumerable<TriggerData> hotkeys;
        /// <summary>
        /// Callback given to Show; Release clears it when the popup hides, so it belongs to one
        /// Show call.
        /// </summary>
        private event Action<EntityIdNamed, WayOfLevelTaggingEnum> applyHandler;

        /// <summary>
        /// The will-hooks run before the canvas is toggled and the did-hooks after it, so hiding
        /// disables the canvas first and only then releases the model and callback.
        /// </summary>
        private void UpdateVisibility(bool value)
        {
            if (!value)
                OnViewWillDisappear();
            else
                OnViewWillAppear();

            holder.enabled = value;

            if (value)
                OnViewDidAppear();
            else
                OnViewDidDisappear();
        }

        private void OnViewWillAppear()
        {
            HelperV5.HackRefreshCanvasPixelPerfect(holder);
            // Reloads the linked models list from the project manager each time the popup appears;
            // Show assigns the model before making the popup visible, so this reaches the new
            // model.
            Model?.UpdateData();
        }

        private void OnViewDidAppear()
        {
            FireRepaintRequest();
        }

        private void OnViewWillDisappear()
        {
            // Collapses the linked models dropdown so it is not left open for the next showing.
            linkedModelsController.IsExpanded = false;
        }

        private void OnViewDidDisappear()
        {
            // Setting Model to null inside Release also removes the repaint subscription on the
            // old model.
            Release();
        }

        private void FireRepaintRequest()
        {
            _doesNeedRepaint = true;
        }

        private void Repaint()
        {
            // A null or empty clash title, or no model at all, selects project-level mode; the
            // Show overload without a clash name passes an empty string for this.
            var isProjectLevels = string.IsNullOrEmpty(ExplicitModel?.ClashTitle.Value);
            var titleFormat = isProjectLevels ? UserText.GetLocalizedString("Project levels") : UserText.GetLocalizedString("Custom levels for {0}");
            titleElement.text = isProjectLevels ? titleFormat : string.Format(titleFormat, ExplicitModel?.ClashTitle.Value);
            informationElement.text = isProjectLevels ? UserText.GetLocalizedString("Project levels are used for issue tagging, clash detection and the map.") : UserText.GetLocalizedString("These levels are used for clash metadata and clash grouping");

            wayOfSpecializationTitleElement.text = isProjectLevels ? UserText.WhenTaggingAnIssue : UserText.WhenTaggingAClash;
            wayOfSpecializationElement.SelectedItem = (ulong)(ExplicitModel == null ? -1 : (int)ExplicitModel.WayOfTagging.Value);

            // Button titles depend on the mode; items whose view is not a text radio item keep
            // their current title.
            foreach (var i in EnumUtil.GetValues<WayOfLevelTaggingEnum>())
            {
                if (wayOfSpecializationElement.GetView((ulong)(int)i) is not RadioGroupTextItem5 viewItem)
                    continue;
                viewItem.Title = FormWayOfTaggingButtonTitle(i, isProjectLevels);
            }

            linkedModelsController.FireRepaintRequest();

            levelsCollection.FireRefreshRequest();

            // The preview panel is shown only when the applied linked model is configured; with no
            // model, the Empty id is checked.
            var isPreviewAvailable = IsLinkedModelConfigured(ExplicitModel?.AppliedLinkedModelId.Value ?? EntityIdNamed.Empty);
            previewContainer.gameObject.SetActive(isPreviewAvailable);

            // The tuple holds (warning, error); each text gets its own container, which stays
            // hidden while that text is empty.
            var message = FormWarningMessage(ExplicitModel?.AppliedLinkedModelId.Value ?? EntityIdNamed.Empty, levelsCollection.OrderedLevels);
            var warningMessage = message.Item1;
            var errorMessage = message.Item2;

            var doesNeedShowWarningMessage = !string.IsNullOrEmpty(warningMessage);
            warningContainer.gameObject.SetActive(doesNeedShowWarningMessage);
            if (doesNeedShowWarningMessage)
            {
                warningTitleElement.text = warningMessage;
            }

            var doesNeedShowErrorMessage = !string.IsNullOrEmpty(errorMessage);
            messageContainer.gameObject.SetActive(doesNeedShowErrorMessage);
            if (doesNeedShowErrorMessage)
            {
                messageTitleElement.text = errorMessage;
            }

            // OK is enabled only when the linked model differs from the one passed to Show, or the
            // tagging way differs while a linked model is applied. Example: shown with model A and
            // Default, switching to the level-above option enables OK, but the same switch with
            // Empty applied does not.
            okElement.interactable = (Model?.IsAppliedDescriptorChanged() ?? false) || (Model?.IsWayOfTaggingChanged() ?? false);
        }

        /// <summary>
        /// Enum values with no case get an empty title.
        /// </summary>
        private static string FormWayOfTaggingButtonTitle(WayOfLevelTaggingEnum id, bool isProjectLevels)
        {
            return id switch
            {
                WayOfLevelTaggingEnum.Default => isProjectLevels ? UserText.GetLocalizedString("Use the level of the issue/clash") : UserText.GetLocalizedString("Use the level of the clash"),
                WayOfLevelTaggingEnum.UseTheLevelAboveTheArtifact => isProjectLevels ? UserText.GetLocalizedString("Use the level above the issue/clash") : UserText.GetLocalizedString("Use the level above the clash"),
                _ => string.Empty,
            };
        }

        /// <summary>
        /// With no SceneBuilder instance, there is no warning and the error says the preview needs
        /// 3D. A missing model, or one that exists but is not loaded, gives a warning naming the
        /// model plus a preview-unavailable error. Otherwise null or zero levels give the no-levels
        /// error, and any other case returns two empty strings.
        /// </summary>
        private static (string, string) FormWarningMessage(EntityIdNamed descriptor, IReadOnlyCollection<SceneBuilder.LevelMem> levels)
        {
            if (SceneBuilder.Instance == null)
                return (string.Empty, UserText.LevelsPreviewUnabaliableNo3D);

            var missingDisciplineState = CDStateHelper.GetLevelsModelState(descriptor);
            var isMissing = missingDisciplineState == CDStateHelper.LevelsState.MISSING;
            var isExistsButNotLoaded = missingDisciplineState == CDStateHelper.LevelsState.EXISTS_NOT_LOADED;
            // Colour string handed to the helpers that colour the model name inside the warning
            // text.
            var textColor = "2B2B2BFF";
            var warningMessage = isMissing
                    ? CDStateHelper.GetMsgMissingLevel(descriptor, textColor)
                    : isExistsButNotLoaded
                        ? string.Format(UserText.ModelUnloadedNoLevelPreview, CDStateHelper.FormatByColor(descriptor.Name, textColor))
                        : string.Empty;

            var errorMessage = isMissing || isExistsButNotLoaded
                ? UserText.LevelsPreviewUnabaliable
                : (levels == null || levels.Count == 0)
                    ? UserText.NoLevelsInTheModel
                    : string.Empty;

            return (warningMessage, errorMessage);
        }

        /// <summary>
        /// Same object as Model, seen through ILevelCustomization; PopupModel implements that
        /// interface explicitly, so its evented properties can only be reached through this view.
        /// </summary>
        private ILevelCustomization ExplicitModel
        {
            get { return _model; }
        }

        private PopupModel Model
        {
            get
            {
                return _model;
            }

            // Assigning the current value does nothing. Otherwise the setter moves the OnChanged
            // subscription from the old model to the new one and subscribes to the new model's
            // linked id and preview changes so the child controllers stay in sync. It then pushes
            // data and requests a repaint; assigning null clears the controllers' data.
            set
            {
                if (_model == value)
                    return;

                if (_model != null)
                {
                    _model.OnChanged -= FireRepaintRequest;
                }

                _model = value;

                if (_model != null)
                {
                    _model.OnChanged += FireRepaintRequest;
                    ExplicitModel.AppliedLinkedModelId.OnChanged += (id) => UpdateData();
                    ExplicitModel.LevelsPreview.OnChanged += (levels) => UpdateData();
                }

                UpdateData();

                FireRepaintRequest();
            }
        }

        /// <summary>
        /// With no model, the controllers receive a null list, the Empty link and null levels.
        /// </summary>
        private void UpdateData()
        {
            var orderedLinkedModels = ExplicitModel?.OrderedLinkedModels.Value;
            var linkDescription = ExplicitModel != null ? ExplicitModel.AppliedLinkedModelId.Value : EntityIdNamed.Empty;
            linkedModelsController.UpdateData(orderedLinkedModels, linkDescription);
            levelsCollection.OrderedLevels = ExplicitModel?.LevelsPreview.Value;
        }

        protected override void Start()
        {
            base.Start();

            // The canvas must be fetched before UpdateVisibility runs at the end of Start, since
            // that toggles it.
            holder = GetComponent<Canvas>();

            hotkeys = InitializeHotkeys();

            wayOfSpecializationElement.OnItemWasClicked += (ulong id) =>
            {
                // Clicks with no model are ignored; the item id becomes the enum, with Default as
                // the fallback.
                if (ExplicitModel == null)
                    return;

                ExplicitModel.WayOfTagging.Value = EnumUtil.FromInt(id, WayOfLevelTaggingEnum.Default);
            };

            linkedModelsController.OnItemClicked += (model) =>
            {
                ExplicitModel.AppliedLinkedModelId.Value = model;
            };

            okElement.onPointerClickWasOccurred += (PointerEventData data) =>
            {
                // With no model, the tagging way falls back to the enum's default value and the
                // linked model to Empty.
                var wayOfTagging = (WayOfLevelTaggingEnum?)(int?)ExplicitModel?.WayOfTagging.Value ?? default(WayOfLevelTaggingEnum);
                var model = ExplicitModel?.AppliedLinkedModelId.Value ?? EntityIdNamed.Empty;
                // The callback runs before hiding, because hiding ends in Release, which clears
                // applyHandler and the model.
                applyHandler?.Invoke(model, wayOfTagging);
                IsVisible.Value = false;
            };

            cancelElement.onPointerClickWasOccurred += (PointerEventData data) =>
            {
                IsVisible.Value = false;
            };

            IsVisible.OnChanged += UpdateVisibility;

            iGUIHelper.RegisterUI5Msg(IsVisible);

            UIHelper.InitializeGestureSystemOnPanel3d(holder);

            // Applies the starting visibility so the canvas and hooks match IsVisible from the
            // first frame.
            UpdateVisibility(IsVisible.Value);
        }

        /// <summary>
        /// Repaint runs only while visible; a flag raised while hidden waits, and OnViewDidAppear
        /// raises it again anyway.
        /// </summary>
        private void Update()
        {
            if (!IsVisible.Value)
                return;

            if (_doesNeedRepaint)
            {
                Repaint();
                _doesNeedRepaint = false;
            }
        }

        public void Show(string clashName, WayOfLevelTaggingEnum wayOfLevelTagging, IReadOnlyList<EntityIdNamed> orderedLinkedModels, EntityIdNamed appliedLinkDescription, Action<EntityIdNamed, WayOfLevelTaggingEnum> applyHandler)
        {
            // The callback and model are assigned before visibility so the appear hooks already
            // see them.
            this.applyHandler = applyHandler;
            Model = new PopupModel(clashName, wayOfLevelTagging, orderedLinkedModels, appliedLinkDescription);
            IsVisible.Value = true;
        }

        public void Show(WayOfLevelTaggingEnum wayOfTagging, IReadOnlyList<EntityIdNamed> orderedLinkedModels, EntityIdNamed appliedLinkDescription, Action<EntityIdNamed, WayOfLevelTaggingEnum> applyHandler)
        {
            // The empty name puts Repaint into project-levels mode.
            var projectLevelsClashName = string.Empty;
            Show(projectLevelsClashName, wayOfTagging, orderedLinkedModels, appliedLinkDescription, applyHandler);
        }

        private void Release()
        {
            Model = null;
            applyHandler = null;
        }

        public static LevelsCustomizationPopup Instance
        {
            get
            {
                return Singleton<LevelsCustomizationPopup>.Instance;
            }
        }

        public static bool IsViewInstantiated
        {
            get
            {
                return Singleton<LevelsCustomizationPopup>.IsInstantiated();
            }
        }

        private IEnumerable<TriggerData> InitializeHotkeys()
        {
            // Registers this popup as an input blocker; Return is bound to OK and Escape to
            // Cancel, both with full-match blocker options.
            LSingleton<Input2>.Instance.RegisterBlocker(this);
            List<TriggerData> list = new List<TriggerData>
                {
                    TriggerData.Generate(okElement, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)),
                    TriggerData.Generate(cancelElement, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter))
                };

            return list;
        }

        void IConsumer.Consume(IReusableData inputData)
        {
            // After the hotkeys are checked, all remaining input data is consumed, so none reaches
            // other consumers while IsActive, which follows IsVisible, is true.
            Strategy.Consume(inputData, hotkeys);
            inputData.ConsumeAllData();
        }

        void IConsumer.Fill(Input2Log log)
        {
            log.Add(UnityHelpers.FullName(this));

            TriggerData.Fill(log, hotkeys, true);
        }

        bool IToggleConsumer.IsActive => IsVisible.Value;

        IGetEventedProperty<bool> IPopupVisible.VisibleProp => IsVisible;

        /// <summary>
        /// Keeps the starting linked model and tagging way for change checks, exposes the edited
        /// values as evented properties, and raises OnChanged whenever any of them changes.
        /// </summary>
        private sealed class PopupModel : ILevelCustomization
        {
            private readonly IEventedProperty<string> _clashTitle = new EventedProperty<string>();
            private readonly IEventedProperty<WayOfLevelTaggingEnum> _wayOfTagging = new EventedProperty<WayOfLevelTaggingEnum>(WayOfLevelTaggingEnum.Default);
            private readonly IEventedProperty<IReadOnlyList<EntityIdNamed>> _orderedLinkedModels = new EventedProperty<IReadOnlyList<EntityIdNamed>>();
            private readonly WayOfLevelTaggingEnum _originalWayOfTagging;
            private readonly EntityIdNamed _originalAppliedLinkedModelId;
            private readonly IEventedProperty<EntityIdNamed> _appliedLinkedModelId = new EventedProperty<EntityIdNamed>();
            private readonly IEventedProperty<IReadOnlyList<SceneBuilder.LevelMem>> _levelsPreview = new EventedProperty<IReadOnlyList<SceneBuilder.LevelMem>>();

            public PopupModel(string clashTitle, WayOfLevelTaggingEnum wayOfLevelTagging, IReadOnlyList<EntityIdNamed> orderedLinkedModels, EntityIdNamed appliedLinkedModel)
            {
                _clashTitle.Value = clashTitle;

                _originalWayOfTagging = wayOfLevelTagging;
                _wayOfTagging.Value = wayOfLevelTagging;

                _orderedLinkedModels.Value = orderedLinkedModels;

                _originalAppliedLinkedModelId = appliedLinkedModel;
                _appliedLinkedModelId.Value = appliedLinkedModel;
                // The preview is computed from the starting linked model and recomputed on each
                // applied id change; this subscription is added before the OnChanged relays below.
                _levelsPreview.Value = GetLevelsPreview(appliedLinkedModel);
                _appliedLinkedModelId.OnChanged += (value) => _levelsPreview.Value = GetLevelsPreview(value);

                // Each property relays its change to the single OnChanged event that the popup
                // listens to for repaints.
                _clashTitle.OnChanged += (value) => OnChanged?.Invoke();
                _wayOfTagging.OnChanged += (value) => OnChanged?.Invoke();
                _orderedLinkedModels.OnChanged += (value) => OnChanged?.Invoke();
                _appliedLinkedModelId.OnChanged += (value) => OnChanged?.Invoke();
                _levelsPreview.OnChanged += (value) => OnChanged?.Invoke();
            }

            /// <summary>
            /// An Empty descriptor gives null, which Repaint reports as no levels. Otherwise the
            /// levels are looked up by entity id; with no SceneBuilder or no entry for that id,
            /// linkedLevels stays null and is passed to FormOrderedLevelsList as is.
            /// </summary>
            private static IReadOnlyList<SceneBuilder.LevelMem> GetLevelsPreview(EntityIdNamed descriptor)
            {
                if (descriptor.Equals(EntityIdNamed.Empty))
                {
                    return null;
                }

                IReadOnlyList<SceneBuilder.LevelMem> linkedLevels = null;
                SceneBuilder.Instance?.LinkToLevelsMap.TryGetValue(descriptor.EntityId, out linkedLevels);

                return DBScenesManager.FormOrderedLevelsList(linkedLevels);
            }

            public void UpdateData()
            {
                // Replaces the list with the project manager's current one, which triggers
                // OnChanged.
                _orderedLinkedModels.Value = ProjectManager.Instance.OrderedLinkedModels;
            }

            public bool IsAppliedDescriptorChanged()
            {
                // Compares against the linked model given at construction, so picking another
                // model and then switching back to the first one counts as unchanged.
                return !_originalAppliedLinkedModelId.Equals(_appliedLinkedModelId.Value);
            }

            public bool IsWayOfTaggingChanged()
            {
                // A changed tagging way counts only while a linked model is applied; with Empty
                // applied, changing the radio alone never enables OK.
                return !_appliedLinkedModelId.Value.Equals(EntityIdNamed.Empty) && _originalWayOfTagging != _wayOfTagging.Value;
            }

            IEventedProperty<string> ILevelCustomization.ClashTitle => _clashTitle;

            IEventedProperty<WayOfLevelTaggingEnum> ILevelCustomization.WayOfTagging => _wayOfTagging;

            IEventedProperty<IReadOnlyList<EntityIdNamed>> ILevelCustomization.OrderedLinkedModels => _orderedLinkedModels;

            IEventedProperty<EntityIdNamed> ILevelCustomization.AppliedLinkedModelId => _appliedLinkedModelId;

            IEventedProperty<IReadOnlyList<SceneBuilder.LevelMem>> ILevelCustomization.LevelsPreview => _levelsPreview;

            public event Action OnChanged;
        }
    }
}
