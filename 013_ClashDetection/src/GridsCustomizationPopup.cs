/*
 * Popup for editing grid settings: which linked models are applied, the way of tagging, and the
 * intersection distance. Show wraps the passed values in a PopupModel that also snapshots them,
 * stores the apply callback, and sets IsVisible. IsVisible changes drive UpdateVisibility, which
 * enables the canvas or, on hide, releases the model and callback. Any model change sets a repaint
 * flag that Update handles once per frame while visible. OK passes the current values to the
 * callback and hides, and Cancel only hides. As an input consumer it passes input to the
 * linked-model list first, then to the Return/Escape hotkeys, then swallows the rest.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using static ralveto.Project.Props5;
using input2;
using clashes;
using ui5;


[RequireComponent(typeof(Canvas))]
public sealed class GridsCustomizationPopup : UIBehaviour, IToggleConsumer, IConsumer, ClashDetection.IPopupVisible
{
    #region Vars Popup

    /// <summary>
    /// IsVisible is the single show/hide switch. Show sets it true; OK, Cancel and their hotkeys
    /// set it false.
    /// </summary>
    public readonly IEventedProperty<bool> IsVisible = new EventedProperty<bool>();

    private Canvas holder;

    #endregion

    #region Vars Common

    [Header("Common")]
    [SerializeField]
    private UnityEngine.UI.Text titleElement;
    [SerializeField]
    private Area5 okElement;
    [SerializeField]
    private Area5 cancelElement;
    [SerializeField]
    private UnityEngine.UI.Text informationElement;

    #endregion

    #region Vars Way of tagging

    [Header("Way of tagging")]
    [SerializeField]
    private UnityEngine.UI.Text wayOfSpecializationTitleElement;
    [SerializeField]
    private RadioGroup5 wayOfSpecializationElement;
    [SerializeField]
    private UnityEngine.UI.InputField intersectionWithinElement;
    [SerializeField]
    private UnityEngine.UI.Text intersectionUnitsElement;

    #endregion

    #region Vars Linked models

    [Header("Linked models")]
    [SerializeField]
    LinkedModelCollectionView linkedModelCollectionElement;

    #endregion

    #region Property

    /// <summary>
    /// Dirty flag that batches any number of change events into one Repaint per frame.
    /// </summary>
    private bool _doesNeedRepaint;
    private PopupModel _model;

    #endregion

    #region Visibility

    IGetEventedProperty<bool> ClashDetection.IPopupVisible.VisibleProp => IsVisible;

    /// <summary>
    /// The order is will-callback, canvas toggle, did-callback. When hiding, Release therefore runs
    /// after the canvas is already disabled.
    /// </summary>
    private void UpdateVisibility(bool value)
    {
        if (!value) OnViewWillDisappear();
        else OnViewWillAppear();

        holder.enabled = value;

        if (value) OnViewDidAppear();
        else OnViewDidDisappear();
    }

    private void OnViewWillAppear()
    {
        HelperV5.HackRefreshCanvasPixelPerfect(holder);
    }

    private void OnViewDidAppear()
    {
        // The repaint is deferred to the next Update, which now passes its visibility check.
        FireRepaintRequest();
    }

    private void OnViewWillDisappear()
    {
    }

    private void OnViewDidDisappear()
    {
        // Hiding drops the model and callback, so showing again needs a new Show call.
        Release();
    }

    private void FireRepaintRequest()
    {
        _doesNeedRepaint = true;
    }

    #endregion

    #region Repaint

    private void Repaint()
    {
        // The flag is true when the clash title is null or empty, including when there is no
        // model. That selects the project-level texts below.
        var hasClashTitle = string.IsNullOrEmpty(ExplicitModel?.ClashTitle.Value);

        // Example: an empty title gives "Project grids". A title "Level 2" gives the localized
        // "Custom grids for {0}" filled as "Custom grids for Level 2".
        var key = hasClashTitle == true ? "Project grids" : "Custom grids for {0}";
        var title = UserText.GetLocalizedString(key);
        titleElement.text = hasClashTitle == true ? title : string.Format(title, ExplicitModel?.ClashTitle.Value);

        informationElement.text = hasClashTitle == true
            ? UserText.GetLocalizedString("These grids are used for issue tagging, clash detection and the map.")
            : UserText.GetLocalizedString("These grids are used for clash metadata and clash grouping.");

        wayOfSpecializationTitleElement.text = hasClashTitle == true ? UserText.WhenTaggingAnIssue : UserText.WhenTaggingAClash;
        // With no model, -1L cast to ulong becomes ulong.MaxValue. Otherwise the selected item is
        // the enum's integer value.
        wayOfSpecializationElement.SelectedItem = (ulong)(ExplicitModel == null ? -1L : (int)ExplicitModel.WayOfTagging.Value);

        // The formatter returns a (value text, units text) pair, split into the input field and
        // its units label.
        var withinValueInfo = ExplicitModel == null
            ? (string.Empty, string.Empty)
            : UnitsConverter.FormatLengthForInputField(ExplicitModel.IntersectionWithin.Value);
        var withinValueStr = withinValueInfo.Item1;
        var withinValueUnitsStr = withinValueInfo.Item2;
        intersectionWithinElement.text = withinValueStr;
        intersectionUnitsElement.text = withinValueUnitsStr;

        // OK is interactable only when the applied set or the tagging differs from the snapshot
        // taken in Show. With no model it is disabled.
        var canApply = (Model?.AreAppliedDescriptorsChanged() ?? false) || (Model?.IsTaggingChanged() ?? false);
        okElement.interactable = canApply;
    }


    #endregion

    #region Model

    private IGridCustomization ExplicitModel => _model;
    private PopupModel Model
    {
        get => _model;
        // The setter does nothing for the same instance. An old model is unsubscribed, its list
        // deactivated and released before being replaced. The new one is subscribed and activated,
        // and a repaint is requested even when the value is null.
        set
        {
            if (ReferenceEquals(_model, value)) return;

            if (_model != null)
            {
                _model.OnChanged -= FireRepaintRequest;
                _model.LinkedModelCollection.IsActive = false;

                _model.Release();
            }

            _model = value;

            if (_model != null)
            {
                _model.OnChanged += FireRepaintRequest;
                _model.LinkedModelCollection.IsActive = true;
            }

            FireRepaintRequest();
        }
    }
    /// <summary>
    /// Holds the editable values as evented properties, next to copies of the starting values, so
    /// the popup can tell whether anything changed. All changes surface through one OnChanged
    /// event.
    /// </summary>
    private sealed class PopupModel : IGridCustomization
    {
        #region Impl IGridCustomization

        IEventedProperty<string> IGridCustomization.ClashTitle => _clashTitle;
        IEventedProperty<WayOfGridTaggingEnum> IGridCustomization.WayOfTagging => _wayOfTagging;
        IEventedProperty<float> IGridCustomization.IntersectionWithin => _intersectionWithin;

        public event Action OnChanged;
        private readonly IEventedProperty<string> _clashTitle = new EventedProperty<string>();
        private readonly IEventedProperty<WayOfGridTaggingEnum> _wayOfTagging = new EventedProperty<WayOfGridTaggingEnum>();
        private readonly IEventedProperty<float> _intersectionWithin = new EventedProperty<float>();
        #endregion

        #region Vars

        readonly IReadOnlyCollection<EntityIdNamed> originalAppliedDescriptors;
        readonly WayOfGridTaggingEnum originalWayOfTagging;
        readonly float originalIntersectionWithin;

        public readonly LinkedModelCollectionPresenter LinkedModelCollection;

        #endregion

        #region Methods

        public PopupModel(
            string clashTitle,
            WayOfGridTaggingEnum wayOfTagging,
            float intersectionWithin,
            IReadOnlyList<EntityIdNamed> orderedLinkedDescriptors,
            List<EntityIdNamed> appliedLinkedDescriptors,
            LinkedModelCollectionView view)
        {
            _clashTitle.Value = clashTitle;
            _wayOfTagging.Value = wayOfTagging;
            _intersectionWithin.Value = intersectionWithin;

            // Copying into a HashSet gives fast Contains checks and collapses duplicates. Later
            // edits to the caller's list don't alter the snapshot.
            originalAppliedDescriptors = appliedLinkedDescriptors == null ? null : new HashSet<EntityIdNamed>(appliedLinkedDescriptors);
            originalWayOfTagging = wayOfTagging;
            originalIntersectionWithin = intersectionWithin;

            LinkedModelCollection = new LinkedModelCollectionPresenter(view);
            LinkedModelCollection.ReloadData(orderedLinkedDescriptors, appliedLinkedDescriptors);


            // Each property and the toggled-items counter forward to OnChanged, which the popup
            // turns into a repaint request.
            _clashTitle.OnChanged += value => OnChanged?.Invoke();
            _wayOfTagging.OnChanged += value => OnChanged?.Invoke();
            _intersectionWithin.OnChanged += value => OnChanged?.Invoke();
            LinkedModelCollection.ToggledItemsCounter.OnChanged += value => OnChanged?.Invoke();
        }

        public void Release()
        {
            LinkedModelCollection.Release();
        }

        /// <summary>
        /// Compares the current applied set with the snapshot as sets. Null and empty count as
        /// equal, exactly one empty means changed, and differing counts mean changed. Otherwise
        /// every current item must be in the snapshot. Example: snapshot {A,B} and current [B,A]
        /// give false; current [A,C] gives true.
        /// </summary>
        public bool AreAppliedDescriptorsChanged()
        {
            var allLinkedDescriptors = this.LinkedModelCollection.GetAppliedLinkedModelDescriptors();
            var allLinkedDescriptorsIsEmpty = allLinkedDescriptors == null || allLinkedDescriptors.Count == 0;
            var originalLinkedDescriptorsIsEmpty = originalAppliedDescriptors == null || originalAppliedDescriptors.Count == 0;
            if (allLinkedDescriptorsIsEmpty && originalLinkedDescriptorsIsEmpty) return false;
            if (allLinkedDescriptorsIsEmpty || originalLinkedDescriptorsIsEmpty) return true;
            if (originalAppliedDescriptors.Count != allLinkedDescriptors.Count) return true;

            foreach (var d in allLinkedDescriptors) 
                if (!originalAppliedDescriptors.Contains(d)) return true;

            return false;
        }

        public bool IsTaggingChanged()
        {
            // With no applied snapshot and no toggled items, tagging counts as unchanged even if
            // the way or distance was edited.
            if (originalAppliedDescriptors == null && LinkedModelCollection.ToggledItemsCounter.Value == 0) return false;

            // Approximately tolerates float rounding, so 0.5 and 0.50000006 count as unchanged.
            return _wayOfTagging.Value != originalWayOfTagging || !UnityEngine.Mathf.Approximately(_intersectionWithin.Value, originalIntersectionWithin);
        }


        #endregion
    }

    #endregion

    #region Actions

    public static GridsCustomizationPopup Instance => Singleton<GridsCustomizationPopup>.Instance;
    public static bool IsViewInstantiated => Singleton<GridsCustomizationPopup>.IsInstantiated();

    /// <summary>
    /// Set by each Show and cleared by Release, so a callback is never kept past one showing.
    /// </summary>
    private event Action<List<EntityIdNamed>, WayOfGridTaggingEnum, float> applyHandler;

    #endregion

    #region Unity lifecycle

    protected override void Start()
    {
        base.Start();
        holder = GetComponent<Canvas>();

        // The clicked id is converted to the enum, falling back to Default when it isn't a valid
        // value.
        wayOfSpecializationElement.OnItemWasClicked += id =>
        {
            if (ExplicitModel == null) return;
            ExplicitModel.WayOfTagging.Value = EnumUtil.FromInt(id, WayOfGridTaggingEnum.Default);
        };

        // Validation runs when editing ends, not on each keystroke.
        intersectionWithinElement.onEndEdit.AddListener(ValidateWithinValue);

        // The callback runs before IsVisible becomes false, because hiding releases the model and
        // clears applyHandler. With no model it receives null, 0 and 0.
        okElement.onPointerClickWasOccurred += data =>
        {
            var appliedLinkedDescriptors = Model?.LinkedModelCollection.GetAppliedLinkedModelDescriptors();
            var way = (WayOfGridTaggingEnum)(ExplicitModel?.WayOfTagging.Value ?? 0);
            var within = ExplicitModel?.IntersectionWithin.Value ?? 0.0f;
            applyHandler?.Invoke(appliedLinkedDescriptors, way, within);

            IsVisible.Value = false;
        };
        cancelElement.onPointerClickWasOccurred += data =>
        {
            IsVisible.Value = false;
        };

        // Subscribing before the call at the end of Start lets that call sync the canvas with the
        // initial IsVisible value.
        IsVisible.OnChanged += UpdateVisibility;
        // InitializeHotkeys also registers this popup as an input blocker.
        hotkeys = InitializeHotkeys();

        iGUIHelper.RegisterUI5Msg(IsVisible);
        UIHelper.InitializeGestureSystemOnPanel3d(holder);
        UpdateVisibility(IsVisible.Value);
    }

    private void ValidateWithinValue(string inputStr)
    {
        var valueType = ralveto.db.AttribBase.ValueType.Double;
        // A parsed value is stored as its absolute value, so "-0.3" becomes 0.3. It is dropped
        // when there is no model.
        if (ValueDataParser.TryParseInputFieldValue(inputStr, valueType, out var valueData))
        {
            var v = UnityEngine.Mathf.Abs((float)valueData.Value.Double);
            if (this.ExplicitModel == null) return;
            this.ExplicitModel.IntersectionWithin.Value = v;
        }
        else
        {
            var errorCaption = ValueDataParser.GetParserErrorCaption(valueType);
            UnityEngine.Debug.Log($"can't validate within value: '{inputStr}'\n{errorCaption}");
            // On a parse failure, the repaint rewrites the field from the model, undoing the
            // invalid text.
            FireRepaintRequest();
        }
    }

    private void Update()
    {
        if (!IsVisible.Value) return;

        // A flag set while hidden stays pending until the popup is visible again.
        if (_doesNeedRepaint)
        {
            Repaint();
            _doesNeedRepaint = false;
        }
    }

    #endregion

    #region API

    public void Show(string clashName, WayOfGridTaggingEnum wayOfTagging, float intersectionWithin, 
        IReadOnlyList<EntityIdNamed> orderedLinkedModels, List<EntityIdNamed> appliedLinkedDescriptors, Action<List<EntityIdNamed>, WayOfGridTaggingEnum, float> applyHandler)
    {
        this.applyHandler = applyHandler;

        // Assigning a new model releases any previous one through the Model setter.
        Model = new PopupModel(clashName, wayOfTagging, intersectionWithin, orderedLinkedModels, appliedLinkedDescriptors, linkedModelCollectionElement);

        IsVisible.Value = true;
    }

    public void Show(WayOfGridTaggingEnum wayOfTagging, float intersectionWithin,
        IReadOnlyList<EntityIdNamed> orderedLinkedModels, List<EntityIdNamed> appliedLinkedDescriptors, Action<List<EntityIdNamed>, WayOfGridTaggingEnum, float> applyHandler)
    {
        // An empty clash name selects the project-grid texts and tagging title in Repaint.
        var clashName = string.Empty;
        Show(clashName, wayOfTagging, intersectionWithin, orderedLinkedModels, appliedLinkedDescriptors, applyHandler);
    }

    #endregion


    #region Release

    private void Release()
    {
        // Setting Model to null runs the setter, which unsubscribes, deactivates and releases the
        // model.
        Model = null;
        applyHandler = null;
    }

    #endregion

    #region Consumer

    private IEnumerable<TriggerData> hotkeys;

    private IEnumerable<TriggerData> InitializeHotkeys()
    {
        LSingleton<Input2>.Instance.RegisterBlocker(this);

        // Return triggers the OK area and Escape triggers the Cancel area.
        var ret = new List<TriggerData>
        {
            TriggerData.Generate(okElement,
                new HotKeyConfig(KeyCode.Return)
            ),
            TriggerData.Generate(cancelElement,
                new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)
            )
        };
        return ret;
    }

    void IConsumer.Consume(IReusableData inputData)
    {
        // The linked-model list gets input first. The popup's hotkeys are checked next, then all
        // remaining data is consumed so nothing behind the popup receives input.
        Model?.LinkedModelCollection.Consumer?.Consume(inputData);

        Strategy.Consume(inputData, hotkeys);

        inputData.ConsumeAllData();
    }

    void IConsumer.Fill(Input2Log log)
    {
        // Logs in the same order that Consume handles input.
        Model?.LinkedModelCollection.Consumer?.Fill(log);

        log.Add(this.FullName());
        TriggerData.Fill(log, hotkeys, true);
    }

    /// <summary>
    /// The popup acts as a consumer only while visible.
    /// </summary>
    bool IToggleConsumer.IsActive => IsVisible.Value;


    #endregion
}
