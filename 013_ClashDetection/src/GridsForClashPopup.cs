/*
 * A Unity popup that lets the user choose whether one clash uses the project's grid settings or a
 * custom grid configuration, and reports the choice through a callback. Show stores the callback,
 * builds a PopupModel from the passed values and sets IsVisible, whose change handler enables the
 * canvas. Model changes only set a repaint flag, and Update repaints at most once per frame while
 * visible. OK passes the model's effective tagging, gap and descriptors to the callback. Configure
 * hides this popup and opens GridsCustomizationPopup with a wrapper around the same callback.
 * Hiding releases the model and callback, so each use needs a fresh Show.
 */
using aux;
using System;
using System.Collections.Generic;
using ClashDetection;
using clashes;
using input2;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ralveto;
using static ralveto.Project.Props5;
using vim;

[RequireComponent(typeof(Canvas))]
public sealed class GridsForClashPopup : UIBehaviour, ClashDetection.IPopupVisible, IToggleConsumer
{
  public static GridsForClashPopup Instance { get { return Singleton<GridsForClashPopup>.Instance; } }
  public static bool IsViewInstantiated { get { return Singleton<GridsForClashPopup>.IsInstantiated(); } }

  /// <summary>
  /// The single switch for showing the popup; Start subscribes UpdateVisibility to its changes.
  /// </summary>
  public readonly IEventedProperty<bool> IsVisible = new EventedProperty<bool>();
  IGetEventedProperty<bool> IPopupVisible.VisibleProp { get { return IsVisible; } }

  private Canvas holder;

  [Header("Common"), SerializeField] private Text clashTitleElement;
  [SerializeField] private Area5 okElement;
  [SerializeField] private Area5 cancelElement;

  [Header("Content"), SerializeField] private ui5.RadioGroup5 wayOfSpecializationElement;
  
  [Header("Configuration"), SerializeField] private Text informationElement;
  [SerializeField] private Text proximityElement;
  [Space, SerializeField] private Area5 configureElement;
  [SerializeField] private Text configureTitleElement;
  [Space, SerializeField] private Text warningElement;
  
  /// <summary>
  /// Set by FireRepaintRequest and cleared in Update after Repaint, so several model changes in one
  /// frame cause one repaint.
  /// </summary>
  private bool _doesNeedRepaint;

  private PopupModel _model;

  /// <summary>
  /// Runs the will/did hooks around toggling the canvas. Hiding ends in Release, which drops the
  /// model and callback. holder is assigned in Start before the first call, so this relies on Start
  /// having run.
  /// </summary>
  private void UpdateVisibility(bool value)
  {
    if (value)
    {
      OnViewWillAppear();
    }
    else
    {
      OnViewWillDisappear();
    }

    holder.enabled = value;

    if (value)
    {
      OnViewDidAppear();
    }
    else
    {
      OnViewDidDisappear();
    }
  }

  private void OnViewWillAppear()
  {
    HelperV5.HackRefreshCanvasPixelPerfect(holder);
  }

  private void OnViewDidAppear()
  {
    // Forces a repaint on the next Update even if the model did not change since it was last
    // shown.
    FireRepaintRequest();
  }

  private void OnViewWillDisappear()
  {
  }

  private void OnViewDidDisappear()
  {
    // Setting Model to null here also unsubscribes from the old model's OnChanged.
    Release();
  }

  private void FireRepaintRequest()
  {
    _doesNeedRepaint = true;
  }

  /// <summary>
  /// Every read goes through Model with null-conditional access, so this still runs while Model is
  /// null and fills the fields with empty or neutral values.
  /// </summary>
  private void Repaint()
  {
    {
      string title = UserText.GetLocalizedString("Grids for {0}");
      clashTitleElement.text = string.Format(title, Model?.ClashTitle.Value);
    }

    {
      // The enum values Project = 0 and Custom = 1 serve as radio item ids. With no model, -1
      // converted to ulong in an unchecked context becomes ulong.MaxValue.
      wayOfSpecializationElement.SelectedItem = 
        (ulong)(Model == null ? -1 : (int)Model.WayOfSpesialization.Value);
    }

    {
      var (infoText, distanceText, state) = FormInformationText(
        Model?.WayOfSpesialization.Value, 
        Model?.AppliedLinkedModelDescriptors, 
        Model?.MultiTaggingGap);
      informationElement.text = infoText;
      configureTitleElement.text = FormConfigureElementTitle(
        Model?.WayOfSpesialization.Value, 
        Model?.AppliedLinkedModelDescriptors);
      
      // In Project mode WayOfTagging comes from the project grid settings, so the proximity line
      // can appear in either mode.
      bool isProximity = Model?.WayOfTagging == WayOfGridTaggingEnum.StoreGridIntersectionsInProximity;
      proximityElement.text = distanceText;
      proximityElement.gameObject.SetActive(isProximity);
      
      // The `is true` test treats a null LoadedProject.Instance as false. The warning is shown
      // exactly when the configure button is hidden.
      bool isVisibleConfig = Model?.WayOfSpesialization.Value == PopupModel.WayOfSpesializationEnum.Custom
                             || LoadedProject.Instance?.IsEnable(vim.Marker.OP.OpenCustomGridsDialog) is true;
      configureElement.gameObject.SetActive(isVisibleConfig);
      warningElement.gameObject.SetActive(!isVisibleConfig);
      
      // OK is enabled only when the grids state is not NO_CONFIG and the user switched away from
      // the mode the popup opened with. Reopening and keeping the same mode leaves OK disabled.
      okElement.interactable = state != CDStateHelper.GridsState.NO_CONFIG && 
                               Model?.IsWayOfSpesializationChanged == true;
    }
  }

  /// <summary>
  /// With no mode this returns empty texts and NO_CONFIG. Otherwise it passes the descriptors, the
  /// gap, whether Project mode is used and a text colour to CDStateHelper.GetGridsMessage. It then
  /// recolours the message with a second colour when the state is ANY_MISSING or NO_CONFIG.
  /// </summary>
  private static (string infoText, string distanceText, CDStateHelper.GridsState state) FormInformationText(
    PopupModel.WayOfSpesializationEnum? wayOfSpecialization,
    IReadOnlyCollection<EntityIdNamed> appliedDescriptors, 
    float? multiTaggingGap)
  {
    if (wayOfSpecialization == null)
    {
      return (string.Empty, string.Empty, CDStateHelper.GridsState.NO_CONFIG);
    }
    
    string inteserctionInfoTextColor = "2B2B2BFF";
    bool isProjectUsage = wayOfSpecialization == PopupModel.WayOfSpesializationEnum.Project;
    var (state, infoText, distanceText) = 
      CDStateHelper.GetGridsMessage(
        appliedDescriptors, multiTaggingGap, isProjectUsage, inteserctionInfoTextColor);

    if(state == CDStateHelper.GridsState.ANY_MISSING || state == CDStateHelper.GridsState.NO_CONFIG) 
      infoText = CDStateHelper.FormatByColor(infoText, "FF8C19FF");
    
    return (infoText, distanceText, state);
  }

  /// <summary>
  /// A null descriptor list gives a "Configure" title; any list, even an empty one, gives "Edit".
  /// </summary>
  private static string FormConfigureElementTitle(PopupModel.WayOfSpesializationEnum? wayOfSpecialization, IList<EntityIdNamed> appliedLinkedModelIds)
  {
    if (wayOfSpecialization == null)
    {
      return string.Empty;
    }

    if (appliedLinkedModelIds == null)
    {
      return wayOfSpecialization == PopupModel.WayOfSpesializationEnum.Project
        ? UserText.GetLocalizedString("Configure project grids")
        : UserText.GetLocalizedString("Configure custom grids");
    }

    return wayOfSpecialization == PopupModel.WayOfSpesializationEnum.Project
      ? UserText.GetLocalizedString("Edit project grids")
      : UserText.GetLocalizedString("Edit custom grids");
  }

  #region Proxy

  /// <summary>
  /// The setter ignores the same reference and moves the OnChanged subscription from the old model
  /// to the new one, so a released model can no longer request repaints. Every real change requests
  /// a repaint.
  /// </summary>
  private PopupModel Model
  {
    get => _model;
    set
    {
      if (ReferenceEquals(_model, value))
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

  #endregion

  #region Data Bindings and Event Handlers

  /// <summary>
  /// Set by Show and cleared by Release. Its arguments are: custom mode or not, tagging, gap,
  /// descriptors.
  /// </summary>
  private event Action<bool, WayOfGridTaggingEnum, float, List<EntityIdNamed>> applyHandler;

  #endregion

  #region Unity Event Functions

  /// <summary>
  /// Start wires each handler once. It subscribes UpdateVisibility and then applies the current
  /// IsVisible, so the canvas starts in a matching state.
  /// </summary>
  protected override void Start()
  {
    base.Start();
    holder = GetComponent<Canvas>();
    
    // Also registers this popup as an input blocker.
    hotkeys = InitializeHotkeys();

    {
      wayOfSpecializationElement.OnItemWasClicked += id =>
      {
        if (Model == null)
        {
          return;
        }

        // Changing the mode raises the model's OnChanged, which leads to a repaint.
        Model.WayOfSpesialization.Value = id.FromInt(PopupModel.WayOfSpesializationEnum.Project);
      };
    }

    {
      configureElement.onPointerClickWasOccurred += data =>
      {
        var isCustomCpecialization =
          Model?.WayOfSpesialization.Value == PopupModel.WayOfSpesializationEnum.Custom;
        var orderedProjectLinkedModels = 
          ProjectManager.Instance.OrderedLinkedModels;
        var linkedModelsDescriptorsForConfigure = 
          Model?.AppliedLinkedModelDescriptors;
        var customWayOfGridTagging = 
          Model?.WayOfTagging ?? WayOfGridTaggingEnum.Default;
        var multiTaggingGap = Model?.MultiTaggingGap ?? 0.0f;
        // The clash title is passed on only in Custom mode; otherwise it is empty.
        var clashTitle = Model?.WayOfSpesialization.Value == PopupModel.WayOfSpesializationEnum.Custom
          ? Model.ClashTitle.Value
          : string.Empty;
        // Every value is read before IsVisible is set to false, because hiding runs Release and
        // nulls both Model and applyHandler. The local copy keeps the callback alive for the
        // customization popup.
        var applyHandlerCache = applyHandler;
        void ApplyHandler(List<EntityIdNamed> descriptors, WayOfGridTaggingEnum tagging, float gap)
        {
          // Forwards the customization result with the mode captured at the moment of the click.
          applyHandlerCache?.Invoke(isCustomCpecialization, tagging, gap, descriptors);
        }
        
        IsVisible.Value = false;
        GridsCustomizationPopup.Instance.Show(
          clashTitle, customWayOfGridTagging,  multiTaggingGap , 
          orderedProjectLinkedModels, linkedModelsDescriptorsForConfigure,
          ApplyHandler);
      };
    }

    {
      okElement.onPointerClickWasOccurred += data =>
      {
        var isCustomCpecialization = Model?.WayOfSpesialization.Value == PopupModel.WayOfSpesializationEnum.Custom;
        var customWayOfGridTagging = Model?.WayOfTagging ?? WayOfGridTaggingEnum.Default;
        var multiTaggingGap = Model?.MultiTaggingGap ?? 0.0f;
        var linkedModelsDescriptors = Model?.AppliedLinkedModelDescriptors;
        // The callback runs before hiding, because hiding clears it and the model.
        applyHandler?.Invoke(isCustomCpecialization, customWayOfGridTagging, multiTaggingGap, linkedModelsDescriptors);
        IsVisible.Value = false;
      };
    }

    {
      cancelElement.onPointerClickWasOccurred += data =>
      {
        IsVisible.Value = false;
      };
    }

    IsVisible.OnChanged += UpdateVisibility;
    iGUIHelper.RegisterUI5Msg(IsVisible);

    UIHelper.InitializeGestureSystemOnPanel3d(holder);
    UpdateVisibility(IsVisible.Value);
  }

  /// <summary>
  /// While hidden, a pending repaint stays flagged and runs on the first visible frame.
  /// </summary>
  private void Update()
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

  /// <summary>
  /// The order matters: the handler is stored first, then the new model requests a repaint, then
  /// visibility is set, so the first visible Update paints the new data.
  /// </summary>
  public void Show(
    string clashTitle, 
    bool isCustomConfiguration,
    WayOfGridTaggingEnum customWayOfTagging,
    float customMultiTaggingGap,
    List<EntityIdNamed> customApplyedDescriptors,
    Action<bool, WayOfGridTaggingEnum, float, List<EntityIdNamed>> applyHandler)
  {
    this.applyHandler = applyHandler;
    Model = new PopupModel(clashTitle, isCustomConfiguration, customWayOfTagging, customMultiTaggingGap, customApplyedDescriptors);
    IsVisible.Value = true;
  }

  private void Release()
  {
    Model = null;
    applyHandler = null;
  }

  #region Input

  private IEnumerable<TriggerData> hotkeys;

  /// <summary>
  /// Binds Enter to the OK element and Escape to the Cancel element.
  /// </summary>
  private IEnumerable<TriggerData> InitializeHotkeys()
  {
    Input2.Instance.RegisterBlocker(this);
    List<TriggerData> hotkeys = new List<TriggerData>();

    hotkeys.Add(
      TriggerData.Generate(
        this.okElement,
        new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter))
    );
    
    hotkeys.Add(
      TriggerData.Generate(
        this.cancelElement,
        new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter))
    );

    return hotkeys;
  }

  #region IConsumer

  void IConsumer.Consume(IReusableData inputData)
  {
    Strategy.Consume(inputData, this.hotkeys);
    // After hotkeys are matched, all input data is marked consumed, so nothing passes through
    // while this consumer handles input.
    inputData.ConsumeAllData();
  }

  void IConsumer.Fill(Input2Log log)
  {
    log.Add(this.FullName());
    TriggerData.Fill(log, this.hotkeys, true);
  }

  #endregion

  #region IToggleConsumer

  /// <summary>
  /// The popup counts as active exactly while it is visible.
  /// </summary>
  bool IToggleConsumer.IsActive => this.IsVisible.Value;

  #endregion

  #endregion

  /// <summary>
  /// Holds the chosen mode and the custom values. In Custom mode the effective values come from the
  /// custom properties. In Project mode they are read from the project grid settings on each
  /// access. A change to any evented property raises OnChanged.
  /// </summary>
  private sealed class PopupModel
  {
    private readonly PopupModel.WayOfSpesializationEnum _originalWayOfSpesialization;

    public event Action OnChanged;

    /// <summary>
    /// In Project mode the project's proximity flag selects StoreGridIntersectionsInProximity;
    /// otherwise the tagging is Default.
    /// </summary>
    public WayOfGridTaggingEnum WayOfTagging => 
      WayOfSpesialization.Value == PopupModel.WayOfSpesializationEnum.Custom
        ? CustomWayOfTagging.Value
        : project.settings.VisualTabModelImpl.Instance.Grids.IsStoreGridIntersectionsInProximity
          ? WayOfGridTaggingEnum.StoreGridIntersectionsInProximity
          : WayOfGridTaggingEnum.Default;

    public float MultiTaggingGap => WayOfSpesialization.Value != PopupModel.WayOfSpesializationEnum.Custom
      ? project.settings.VisualTabModelImpl.Instance.Grids.ProximityOfGridIntersections
      : CustomMultiTaggingGap.Value;

    public List<EntityIdNamed> AppliedLinkedModelDescriptors =>
      WayOfSpesialization.Value != PopupModel.WayOfSpesializationEnum.Custom
        ? project.settings.VisualTabModelImpl.Instance.Grids.LinkIdNameds
        : CustomAppliedLinkedDescriptors.Value;

    public readonly IEventedProperty<string> ClashTitle = new EventedProperty<string>();

    public readonly IEventedProperty<PopupModel.WayOfSpesializationEnum> WayOfSpesialization = new EventedProperty<PopupModel.WayOfSpesializationEnum>();


    public readonly IEventedProperty<WayOfGridTaggingEnum> CustomWayOfTagging = new EventedProperty<WayOfGridTaggingEnum>();

    public readonly IEventedProperty<float> CustomMultiTaggingGap = new EventedProperty<float>();

    public readonly IEventedProperty<List<EntityIdNamed>> CustomAppliedLinkedDescriptors = new EventedProperty<List<EntityIdNamed>>();

    public PopupModel(
      string clashTitle, 
      bool isCustomConfiguration,
      WayOfGridTaggingEnum customWayOfTagging,
      float customMultiTaggingGap, 
      List<EntityIdNamed> customAppliedDescriptors)
    {
      // These handlers are attached before the values are set. No outside subscriber exists during
      // construction, and the Model setter requests a repaint anyway.
      this.ClashTitle.OnChanged += value =>
      {
        this.OnChanged?.Invoke();
      };

      this.WayOfSpesialization.OnChanged += value =>
      {
        this.OnChanged?.Invoke();
      };

      this.CustomAppliedLinkedDescriptors.OnChanged += value =>
      {
        this.OnChanged?.Invoke();
      };

      this.CustomMultiTaggingGap.OnChanged += value =>
      {
        this.OnChanged?.Invoke();
      };

      this.CustomWayOfTagging.OnChanged += value =>
      {
        this.OnChanged?.Invoke();
      };

      this.ClashTitle.Value = clashTitle;

      // Records the starting mode for IsWayOfSpesializationChanged. For example, opened with
      // isCustomConfiguration true it starts as Custom, and picking Project makes the property
      // true.
      this._originalWayOfSpesialization = isCustomConfiguration
        ? WayOfSpesializationEnum.Custom
        : WayOfSpesializationEnum.Project;

      this.WayOfSpesialization.Value = this._originalWayOfSpesialization;
      this.CustomAppliedLinkedDescriptors.Value = customAppliedDescriptors;

      this.CustomWayOfTagging.Value = customWayOfTagging;
      this.CustomMultiTaggingGap.Value = customMultiTaggingGap;
    }

    public bool IsWayOfSpesializationChanged =>
      this._originalWayOfSpesialization != this.WayOfSpesialization.Value;

    public enum WayOfSpesializationEnum
    {
      Project,
      Custom
    }
  }
}
