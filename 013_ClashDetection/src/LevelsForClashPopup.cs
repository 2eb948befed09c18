/*
 * Shows a popup in which the user chooses between project levels and custom levels for one clash,
 * and reports the choice through a callback. Show stores the callback, builds a PopupModel and
 * makes the popup visible. Each model change only raises a repaint flag, and Update redraws at
 * most once per frame while the popup is visible. Hiding goes through UpdateVisibility, which
 * disables the canvas and then calls Release to drop the model and the callback, so any handler
 * that still needs them must read them before hiding. Return is bound to the OK area and Escape to
 * the Cancel area.
 */
using System;
using System.Collections.Generic;
using aux;
using clashes;
using ClashDetection;
using input2;
using ui5;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static ralveto.Project.Props5;

[RequireComponent(typeof(Canvas))]
public sealed class LevelsForClashPopup : UIBehaviour, IToggleConsumer, IPopupVisible
{
	/// <summary>
	/// Canvas whose enabled flag actually shows or hides the popup; it is fetched in Start, so
	/// UpdateVisibility cannot run before Start.
	/// </summary>
	private Canvas holder;

	/* common */
	[Header("Common")]
	[SerializeField]
	private Text clashTitleElement;
	[SerializeField]
	private Area5 okElement;
	[SerializeField]
	private Area5 cancelElement;

	/* content */
    [Header("Content")]
    [SerializeField]
    private RadioGroup5 wayOfSpecializationElement;

    /* executable */
    [Header("Configuration")]
    [SerializeField]
    private Text informationElement;
    [SerializeField]
    private Text additionalDataElement;
    [Space]
    [SerializeField]
    private Area5 configureElement;
    [SerializeField]
    private Text configureTitleElement;

    /* warning */
    [Space]
    [SerializeField]
    private Text warningElement;

    /// <summary>
    /// Raised by model changes and by appearing, and cleared by Update after one Repaint, so
    /// several changes within one frame cost a single redraw.
    /// </summary>
    private bool _doesNeedRepaint;
	/// <summary>
	/// Visibility state; Start subscribes UpdateVisibility to its changes, and the OK, Cancel and
	/// Configure handlers all close the popup by setting it to false.
	/// </summary>
	public readonly IEventedProperty<bool> IsVisible = new EventedProperty<bool>();
    IGetEventedProperty<bool> IPopupVisible.VisibleProp => IsVisible;

    /// <summary>
    /// Runs the will-appear or will-disappear step before the canvas is toggled and the did-appear
    /// or did-disappear step after it, so the pixel-perfect refresh happens while the canvas is
    /// still off and Release happens only once the canvas is disabled.
    /// </summary>
    private void UpdateVisibility(bool value)
	{
		if (!value) {
			OnViewWillDisappear();
		} else {
			OnViewWillAppear();
		}

		holder.enabled = value;

		if (value) {
			OnViewDidAppear();
		} else {
			OnViewDidDisappear();
		}
	}

	private void OnViewWillAppear() {
		HelperV5.HackRefreshCanvasPixelPerfect(holder);
	}

	private void OnViewDidAppear()
	{
		FireRepaintRequest();
	}
	
	private void OnViewWillDisappear()
	{
	}

	private void OnViewDidDisappear()
	{
		// Clears Model and applyHandler once the popup is hidden; only a new Show sets them again.
		Release();
	}

    private void FireRepaintRequest()
    {
		_doesNeedRepaint = true;
    }

    /// <summary>
    /// Rebuilds all texts and control states from Model; with a null Model the radio group gets the
    /// enum's no-value and the title is formatted with a null argument.
    /// </summary>
    private void Repaint()
    {
        // clash title
        var clashTitleLocalized = UserText.GetLocalizedString("Levels for {0}");
        clashTitleElement.text = string.Format(clashTitleLocalized, Model?.ClashTitle.Value);

        // way of specialization
        wayOfSpecializationElement.SelectedItem = Model == null ? (ulong)EnumUtil.NoValue<PopupModel.WayOfLevelSpesializtionEnum>() : ((ulong)Model.WayOfLevelSpesialization.Value); 

        // message 
        var wayOfSpecialization = Model?.WayOfLevelSpesialization.Value;
        var appliedLinkedModelId = Model?.AppliedLinkedModelDescriptor;
        var levelAbove = (Model?.WayOfTagging ?? WayOfLevelTaggingEnum.Default) == WayOfLevelTaggingEnum.UseTheLevelAboveTheArtifact;
        var additionalDataFormat = string.Empty;
        var nodataColor = "2B2B2BFF";
        var isCustomLevelEnabled = Model?.WayOfLevelSpesialization.Value == PopupModel.WayOfLevelSpesializtionEnum.ProjectLevels;

        // The descriptor and tagging passed here are the ones PopupModel derives for the current
        // choice, so switching the radio item changes the message even without custom data.
        var (state, information, additionalData) = CDStateHelper.GetLevelsMessage(appliedLinkedModelId, isCustomLevelEnabled, levelAbove, nodataColor, additionalDataFormat);

        // ERROR and MISSING messages are recolored; only ERROR also disables OK below.
        if (state == CDStateHelper.LevelsState.ERROR || state == CDStateHelper.LevelsState.MISSING)
        {
            information = CDStateHelper.FormatByColor(information, "FF8C19FF");
        }

        informationElement.text = information;
        additionalDataElement.text = additionalData;
        
        // custom configuration 
        var isConfigureAvailable = Model?.WayOfLevelSpesialization.Value == PopupModel.WayOfLevelSpesializtionEnum.CustomLevel || LoadedProject.Instance?.IsEnable(vim.Marker.OP.LEVELS_CUSTOM, true) == true;

        configureElement.gameObject.SetActive(isConfigureAvailable);
        warningElement.gameObject.SetActive(!isConfigureAvailable);

        // custom configuration button 
        configureTitleElement.text = FormConfigureElementTitle(wayOfSpecialization, appliedLinkedModelId);

        // ok button
        var okButtonIsEnabled = state != CDStateHelper.LevelsState.ERROR && Model?.IsWayOfSpesializationChanged == true;
        okElement.interactable = okButtonIsEnabled;
    }

    /// <summary>
    /// Picks the configure button caption: empty without a model, a "Configure" text when the
    /// descriptor is null and an "Edit" text otherwise, each in a project or custom variant.
    /// </summary>
    private static string FormConfigureElementTitle(PopupModel.WayOfLevelSpesializtionEnum? wayOfSpecialization, EntityIdNamed? appliedLinkedModelId)
    {
        if (wayOfSpecialization is null)
        {
            return string.Empty;
        }

        if(appliedLinkedModelId is null)
        {
            return wayOfSpecialization != PopupModel.WayOfLevelSpesializtionEnum.ProjectLevels ? UserText.GetLocalizedString("Configure custom levels") : UserText.GetLocalizedString("Configure project levels");
        }

        return wayOfSpecialization != PopupModel.WayOfLevelSpesializtionEnum.ProjectLevels ? UserText.GetLocalizedString("Edit custom levels") :  UserText.GetLocalizedString("Edit project levels");
    }

    #region Data

    /// <summary>
    /// Swapping the model moves the OnChanged subscription from the old instance to the new one and
    /// requests a repaint; assigning the same instance does nothing.
    /// </summary>
    private PopupModel Model
    {
        get => _model;
        set
        {
            if (_model == value)
            {
                return;
            }

            if (_model != null)
            {
                _model.OnChanged -= FireRepaintRequest;
            }

            _model = value;

            if (_model != null)
            {
                _model.OnChanged += FireRepaintRequest;
            }

            FireRepaintRequest();
        }
    }

    private PopupModel _model;

    /// <summary>
    /// Caller's callback, receiving whether custom levels apply, the tagging mode and the linked
    /// model descriptor; Show replaces it and Release clears it.
    /// </summary>
    private event Action<bool, WayOfLevelTaggingEnum, EntityIdNamed> applyHandler;

    #endregion

    #region Lifecycle

    /// <summary>
    /// Handlers are attached here, then UpdateVisibility is applied once to the current visibility
    /// so the canvas starts in the matching state.
    /// </summary>
    protected override void Start()
    {
        base.Start();

        holder = GetComponent<Canvas>();
        hotkeys = InitializeHotkeys();

        wayOfSpecializationElement.OnItemWasClicked += id =>
        {
            if (Model == null)
            {
                return;
            }

            Model.WayOfLevelSpesialization.Value = EnumUtil.FromInt(id, PopupModel.WayOfLevelSpesializtionEnum.ProjectLevels);
        };
        configureElement.onPointerClickWasOccurred += data =>
        {
            // All values are read before IsVisible is set to false, because hiding leads to
            // Release, which clears Model and applyHandler; the local applyHandlerCache keeps the
            // callback for the customization popup.
            var isCustomCpecialization = Model?.WayOfLevelSpesialization.Value == PopupModel.WayOfLevelSpesializtionEnum.CustomLevel;
            var linkedModelsDescriptors = ProjectManager.Instance.OrderedLinkedModels;
            var linkedModelOfClashDescriptor = Model?.AppliedLinkedModelDescriptor ?? EntityIdNamed.Empty;
            var wayOfTagging = Model?.WayOfTagging ?? WayOfLevelTaggingEnum.Default;
            // The clash title is passed only for custom levels; for project levels the
            // customization popup gets an empty title.
            var selectedClashTitle = Model?.WayOfLevelSpesialization.Value == PopupModel.WayOfLevelSpesializtionEnum.CustomLevel ? Model.ClashTitle.Value : string.Empty;
            var applyHandlerCache = applyHandler;

            // Called back by the customization popup; it reports the custom flag captured at click
            // time together with the tagging and descriptor chosen in that popup.
            void Handler(EntityIdNamed descriptor, WayOfLevelTaggingEnum tagging)
            {
                applyHandlerCache?.Invoke(isCustomCpecialization, tagging, descriptor);
            }

            IsVisible.Value = false;
            LevelsCustomizationPopup.Instance.Show(selectedClashTitle, wayOfTagging, linkedModelsDescriptors, linkedModelOfClashDescriptor, Handler);
        };
		okElement.onPointerClickWasOccurred += data => {
            var isCustomConfiguration = Model?.WayOfLevelSpesialization.Value == PopupModel.WayOfLevelSpesializtionEnum.CustomLevel;
            var wayOfTagging = Model?.WayOfTagging ?? WayOfLevelTaggingEnum.Default;
            var linkedModelOfClashDescriptor = Model?.AppliedLinkedModelDescriptor ?? EntityIdNamed.Empty;
            
            // The callback runs before hiding because hiding releases it.
            applyHandler?.Invoke(isCustomConfiguration, wayOfTagging, linkedModelOfClashDescriptor);

            IsVisible.Value = false;
		};
        // Cancel closes without invoking the callback, and Release then discards the model.
        cancelElement.onPointerClickWasOccurred += data => {
			IsVisible.Value = false;
		};

        IsVisible.OnChanged += UpdateVisibility;
        iGUIHelper.RegisterUI5Msg(IsVisible);

		UIHelper.InitializeGestureSystemOnPanel3d(holder);
		UpdateVisibility(IsVisible.Value);
    }

    /// <summary>
    /// Repaints only while visible; a flag raised while the popup is hidden is kept and drawn on
    /// the next visible frame.
    /// </summary>
    void Update()
    {
        if (!IsVisible.Value)
        {
            return;
        }

        if (_doesNeedRepaint)
        {
            Repaint();

            _doesNeedRepaint = false;
        }
    }

	#endregion

	#region Logic
	/// <summary>
	/// The handler is stored before the model is built and visibility is set last, so the first
	/// repaint after appearing sees both.
	/// </summary>
	public void Show(string clashTitle, bool isCustomConfiguration, WayOfLevelTaggingEnum customWayOfTagging, EntityIdNamed customApplyedDescriptor, Action<bool, WayOfLevelTaggingEnum, EntityIdNamed> applyHandler)
	{
        this.applyHandler = applyHandler;

        // Each Show builds a fresh model, so choices made in an earlier session do not carry over.
        Model = new PopupModel(clashTitle, isCustomConfiguration, customWayOfTagging, customApplyedDescriptor);
        IsVisible.Value = true;
	}

    private void Release()
    {
        Model = null;
        applyHandler = null;
    }

    /// <summary>
    /// Holds the popup's editable state and raises one OnChanged event for a change in any of its
    /// four properties.
    /// </summary>
    sealed class PopupModel
    {
        public enum WayOfLevelSpesializtionEnum
        {

            ProjectLevels = 0,
            CustomLevel = 1
        }

        private readonly WayOfLevelSpesializtionEnum _originalWayOfSpesialization;

        public PopupModel(string clashTitle, bool isCustomConfiguration, WayOfLevelTaggingEnum wayOfTagging, EntityIdNamed appliedDescriptor)
        {
			// Handlers are attached before the initial values are assigned; the popup itself
			// subscribes to OnChanged only after construction, through the Model setter.
			ClashTitle.OnChanged += value => OnChanged?.Invoke();
			WayOfLevelSpesialization.OnChanged += value => OnChanged?.Invoke();
			CustomAppliedLinkedModelDescriptor.OnChanged += value => OnChanged?.Invoke();
			CustomWayOfTagging.OnChanged += value => OnChanged?.Invoke();
	
			ClashTitle.Value = clashTitle;
			// Kept so IsWayOfSpesializationChanged can compare the current choice with the one the
			// popup opened with.
			_originalWayOfSpesialization = isCustomConfiguration ? WayOfLevelSpesializtionEnum.CustomLevel : WayOfLevelSpesializtionEnum.ProjectLevels;
			WayOfLevelSpesialization.Value = _originalWayOfSpesialization;
            CustomWayOfTagging.Value = wayOfTagging;
            CustomAppliedLinkedModelDescriptor.Value = appliedDescriptor;
        }

        public event Action OnChanged;
        
        public readonly IEventedProperty<string> ClashTitle = new EventedProperty<string>();
        public readonly IEventedProperty<WayOfLevelSpesializtionEnum> WayOfLevelSpesialization = new EventedProperty<WayOfLevelSpesializtionEnum>();
        public readonly IEventedProperty<WayOfLevelTaggingEnum> CustomWayOfTagging = new EventedProperty<WayOfLevelTaggingEnum>();
        public readonly IEventedProperty<EntityIdNamed> CustomAppliedLinkedModelDescriptor = new EventedProperty<EntityIdNamed>();
        public bool IsWayOfSpesializationChanged => _originalWayOfSpesialization != WayOfLevelSpesialization.Value;

        /// <summary>
        /// For project levels the tagging comes from the project's level settings: the level above
        /// the artifact when IsUseLevelAbovePoint is set, and Default otherwise. For custom levels
        /// the stored custom value is used.
        /// </summary>
        public WayOfLevelTaggingEnum WayOfTagging
        {
            get
            {
                return WayOfLevelSpesialization.Value != WayOfLevelSpesializtionEnum.CustomLevel ? (project.settings.VisualTabModelImpl.Instance.Level.IsUseLevelAbovePoint ? WayOfLevelTaggingEnum.UseTheLevelAboveTheArtifact : WayOfLevelTaggingEnum.Default):CustomWayOfTagging.Value;
            }
        }
        
        /// <summary>
        /// Same split as WayOfTagging: project levels read the linked descriptor from the project's
        /// level settings, and custom levels use the stored custom descriptor.
        /// </summary>
        public EntityIdNamed AppliedLinkedModelDescriptor
        {
            get
            {
                return WayOfLevelSpesialization.Value != WayOfLevelSpesializtionEnum.CustomLevel ? project.settings.VisualTabModelImpl.Instance.Level.LinkIdNamed : CustomAppliedLinkedModelDescriptor.Value;
            }
        }
    }
    #endregion

    #region Statics

    public static LevelsForClashPopup Instance => Singleton<LevelsForClashPopup>.Instance;

    public static bool IsViewInstantiated => Singleton<LevelsForClashPopup>.IsInstantiated();

    #endregion

    #region Hotkeys

    private IEnumerable<TriggerData> InitializeHotkeys()
    {
        // Registers the popup as an input blocker; IToggleConsumer.IsActive ties that blocking to
        // visibility.
        LSingleton<Input2>.Instance.RegisterBlocker(this);

        // pressing enter while popup has active state is a hotkey to close it
        var hotkeys = new List<TriggerData>();

        // Return presses the OK area and Escape presses the Cancel area, both with the same
        // full-match blocker options.
        hotkeys.Add(TriggerData.Generate(okElement, new[]
        {
            new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)
        }));

        hotkeys.Add(TriggerData.Generate(cancelElement, new[]
        {
            new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)
        }));

        return hotkeys;
    }

    #endregion

    #region Implementations

    private IEnumerable<TriggerData> hotkeys;

    void IConsumer.Consume(IReusableData inputData)
    {
        // the popup listen the data every enabled frame
        // but there also could be additional blockers from the top layer, 
        // and so the dialog will obtain invalid enter key event
        Strategy.Consume(inputData, hotkeys);

        // the popup creating for saving changes
        // the user should not have any benefit from it
        inputData.ConsumeAllData();
    }

    /// <summary>
    /// Writes the popup's name and its hotkey bindings to the input log.
    /// </summary>
    void IConsumer.Fill(Input2Log log)
    {
        log.Add(this.FullName());
        TriggerData.Fill(log, hotkeys, true);
    }

    /// <summary>
    /// Input is consumed only while the popup is visible.
    /// </summary>
    bool IToggleConsumer.IsActive => IsVisible.Value;
    
    #endregion
}
