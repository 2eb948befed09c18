/*
 * A popup for creating one viewpoint for each pair of adjacent levels. The user picks a loaded
 * linked model that supplies the levels, a model whose bounding box limits the view sideways, and
 * top and bottom offsets. Show builds a fresh PopupModel, and the Model setter wires its change
 * events to UpdateData and to a repaint flag that Update serves at most once per frame while the
 * popup is visible. OK reads the model's values, starts the asynchronous viewpoint creation
 * without waiting for it and hides the popup. Hiding resets both combo boxes and drops the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using documents;
using input2;
using project.settings;
using static SceneBuilder;
using ui5;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static ralveto.Project.Props5;
using ralveto.db;
using ClashDetection;
using Assets.Scripts.Menu.Properties.PropertiesManager.PropertiesPanels.MultiObjectPropertiesPanels;

[RequireComponent(typeof(Canvas))]
public sealed class ViewpointsPerLevelPopup : UIBehaviour, IToggleConsumer, ClashDetection.IPopupVisible
{
    /// <summary>
    /// Shows and hides the popup through its enabled flag. It is assigned in Start, before
    /// IsVisible changes are routed to UpdateVisibility.
    /// </summary>
    private Canvas holder;

    [Header("Common"), SerializeField]
    private Area5 okElement;
    [SerializeField]
    private Text okTitleElement;
    [SerializeField]
    private Area5 cancelElement;

    [Header("Models"), SerializeField]
    private LinkedModelsCombobox modelToUseFromController;
    [SerializeField]
    private LinkedModelsCombobox extentsDefinedByController;

    [Header("Preview"), SerializeField]
    private RectTransform previewContainer;
    [SerializeField]
    private LevelsPreviewController levelsCollection;

    [Space, SerializeField]
    private RectTransform warningContainer;
    [SerializeField]
    private Text warningTitleElement;

    [Header("Offset"), SerializeField]
    private InputField topOffsetInputField;
    [SerializeField]
    private Text topOffsetUnitsElement;

    [Space, SerializeField]
    private InputField bottomOffsetInputField;
    [SerializeField]
    private Text bottomOffsetUnitsElement;

    [Header("Comment"), SerializeField]
    private Text informationElement;

    /// <summary>
    /// Single switch for visibility: the OK and Cancel handlers, Show and external code set it, and
    /// Start subscribes UpdateVisibility to it.
    /// </summary>
    public readonly IEventedProperty<bool> IsVisible = new EventedProperty<bool>();

    /// <summary>
    /// Collects any number of change notifications into one Repaint on the next Update, so a burst
    /// of property changes redraws only once.
    /// </summary>
    private bool _doesNeedRepaint;
    private PopupModel _model;
    private IEnumerable<TriggerData> hotkeys;

    IGetEventedProperty<bool> IPopupVisible.VisibleProp { get { return IsVisible; } }

    /// <summary>
    /// The order matters: the combo boxes are reset before the canvas is disabled, and the repaint
    /// request is raised only after the canvas is enabled.
    /// </summary>
    private void UpdateVisibility(bool value)
    {
        if (!value) OnViewWillDisappear(); else OnViewWillAppear();
        holder.enabled = value;
        if (value) OnViewDidAppear(); else OnViewDidDisappear();
    }

    private void OnViewWillAppear()
    {
        HelperV5.HackRefreshCanvasPixelPerfect(holder);
    }

    private void OnViewDidAppear()
    {
        FireRepaintRequest();
    }

    private void OnViewWillDisappear()
    {
        modelToUseFromController.ResetView();
        extentsDefinedByController.ResetView();
    }

    private void OnViewDidDisappear()
    {
        // Clearing the model unsubscribes the repaint handler and runs UpdateData with null, which
        // empties the controllers.
        Release();
    }

    private void FireRepaintRequest()
    {
        _doesNeedRepaint = true;
    }

    private void Repaint()
    {
        // The child controls only get requests here and redraw on their own schedule; the levels
        // preview still holds the list set by UpdateData, so levelCount below reads it.
        modelToUseFromController.FireRepaintRequest();
        extentsDefinedByController.FireRepaintRequest();
        levelsCollection.FireRefreshRequest();
        
        EntityIdNamed toUseFromDescriptor = Model?.ModelToUseFromId.Value ?? EntityIdNamed.Empty;
        int levelCount = levelsCollection.OrderedLevels?.Count ?? 0;
        var (warningMsg, commentMsg) = FormMessages(toUseFromDescriptor, levelCount);

        bool isWarningVisible = !string.IsNullOrEmpty(warningMsg);
        warningContainer.gameObject.SetActive(isWarningVisible);
        warningTitleElement.text = warningMsg;

        var (topOffset, topOffsetUnits) = Model != null ? UnitsConverter.FormatLengthForInputField(Model.TopOffset.Value) : (string.Empty, string.Empty);
        topOffsetInputField.text = topOffset;
        topOffsetUnitsElement.text = topOffsetUnits;

        var (bottomOffset, bottomOffsetUnits) = Model != null ? UnitsConverter.FormatLengthForInputField(Model.BottomOffset.Value) : (string.Empty, string.Empty);
        bottomOffsetInputField.text = bottomOffset;
        bottomOffsetUnitsElement.text = bottomOffsetUnits;

        // Each viewpoint spans two neighbouring levels, so 4 levels give 3 viewpoints. With 0
        // levels this becomes -1, which keeps OK disabled.
        int viewPointsCount = levelCount - 1;
        // OK needs a model for the levels, a model for the extents and at least two levels. With
        // no model both checks fail through the null test.
        bool okButtonEnabled = Model != null && !Model.ModelToUseFromId.Value.IsEmpty && Model != null && !Model.ExtentsDefinedByModelId.Value.IsEmpty && viewPointsCount > 0;
        okElement.interactable = okButtonEnabled;
        informationElement.text = okButtonEnabled ? commentMsg : string.Empty;
        okTitleElement.text = okButtonEnabled ? string.Format(UserText.GetLocalizedString("Create {0} viewpoints"), viewPointsCount) : UserText.GetLocalizedString("Create viewpoints");
    }

    /// <summary>
    /// The warning is chosen by priority: first no 3D scene, then a level model that is not loaded,
    /// then a model with no levels. The comment text appears only when there are more than one
    /// level, e.g. 5 levels give "4 viewpoints".
    /// </summary>
    private static (string, string) FormMessages(EntityIdNamed toUseFromDescriptor, int levelsCount)
    {
        if (SceneBuilder.Instance == null)
            return (UserText.LevelsPreviewUnabaliableNo3D, string.Empty);
        string warningMsg = CDStateHelper.GetLevelsModelState(toUseFromDescriptor) != CDStateHelper.LevelsState.EXISTS_LOADED
            ? UserText.SelectTheModelToUseTheLevelsFrom 
            : levelsCount == 0 
                ? UserText.NoLevelsInTheModel
                : string.Empty;
        string commentMsg = levelsCount > 1 
                ? string.Format(UserText.ViewpointsWillBeCreated, levelsCount - 1, toUseFromDescriptor.Name)
                : string.Empty;
        return (warningMsg, commentMsg);
    }

    /// <summary>
    /// The setter moves the repaint subscription from the old model to the new one, then refreshes
    /// the controllers right away, so assigning null also clears them.
    /// </summary>
    private PopupModel Model
    {
        get
        {
            return _model;
        }

        set
        {
            // Assigning the same instance again returns early, so it is not subscribed twice.
            if (_model == value)
                return;
            if (_model != null)
                _model.OnChanged -= FireRepaintRequest;
            _model = value;
            if (_model != null)
            {
                _model.OnChanged += FireRepaintRequest;
                _model.ModelToUseFromId.OnChanged += _ => UpdateData();
                _model.ExtentsDefinedByModelId.OnChanged += _ => UpdateData();
                _model.LevelsPreview.OnChanged += _ => UpdateData();
            }

            UpdateData();
            FireRepaintRequest();
        }
    }

    /// <summary>
    /// Copies the model's lists and selections into the combo boxes and the preview. A null Model
    /// passes null lists and Empty selections.
    /// </summary>
    private void UpdateData()
    {
        var orderedLinkedModels = Model?.OrderedLinkedModels.Value;
        var toUseFromDescriptor = Model?.ModelToUseFromId.Value ?? EntityIdNamed.Empty;

        modelToUseFromController.UpdateData(orderedLinkedModels, toUseFromDescriptor);

        levelsCollection.OrderedLevels = Model?.LevelsPreview.Value;

        // The extents list copies the linked models and puts AllModels first, e.g. [A, B] becomes
        // [AllModels, A, B]. A null or empty list stays null, so AllModels is not offered alone.
        List<EntityIdNamed> orderedModelsForExtents = orderedLinkedModels is { Count: > 0 } 
            ? new List<EntityIdNamed>(orderedLinkedModels) 
            : null;
        orderedModelsForExtents?.Insert(0, EntityIdNamed.AllModels);

        var extendsModel = Model?.ExtentsDefinedByModelId.Value ?? EntityIdNamed.Empty;
        extentsDefinedByController.UpdateData(orderedModelsForExtents, extendsModel);
    }

    /// <summary>
    /// Parses the text as a length. On success it stores the number; TopOffset and BottomOffset do
    /// not raise PopupModel.OnChanged. On failure it logs and repaints, which writes the last
    /// stored value back into the field.
    /// </summary>
    private void ValidateValue(string inputStr, IEventedProperty<double> property)
    {
        var parserParameters = AttribBase.ValueType.DoubleLength;
        if (ValueDataParser.TryParseInputFieldValue(inputStr, parserParameters, out ValueData value))
        {
            property.Value = value.Value.Double;
        }
        else
        {
            string errorStr = ValueDataParser.GetParserErrorCaption(parserParameters);
            Debug.Log("can't validate value: '" + inputStr + "'\n" + errorStr);
            FireRepaintRequest();
        }
    }

    /// <summary>
    /// Wires controls to the current Model. The handlers read Model when they fire, so each Show's
    /// new model is used.
    /// </summary>
    protected override void Start()
    {
        base.Start();

        holder = GetComponent<Canvas>();
        hotkeys = InitializeHotkeys();

        modelToUseFromController.OnItemClicked += model =>
        {
            Model.ModelToUseFromId.Value = model;
        };

        extentsDefinedByController.OnItemClicked += model =>
        {
            Model.ExtentsDefinedByModelId.Value = model;
        };

        topOffsetInputField.onEndEdit.AddListener(input => ValidateValue(input, Model.TopOffset));
        bottomOffsetInputField.onEndEdit.AddListener(input => ValidateValue(input, Model.BottomOffset));

        // Offsets default to 0 and the level model's name serves as the folder. CreateViewpoints
        // is async void, so the popup hides at once while the work runs on.
        okElement.onPointerClickWasOccurred += data =>
        {
            var toUseFromDescriptor = Model?.ModelToUseFromId.Value.Name;
            IReadOnlyList<LevelMem> levels = Model?.LevelsPreview.Value;
            double topOffset = Model?.TopOffset.Value ?? 0d;
            double bottomOffset = Model?.BottomOffset.Value ?? 0d;

            var extendsModelId = Model?.ExtentsDefinedByModelId.Value.EntityId ?? EntityID.Empty;
            CreateViewpoints(toUseFromDescriptor, levels, topOffset, bottomOffset, extendsModelId);

            IsVisible.Value = false;
        };

        cancelElement.onPointerClickWasOccurred += data =>
        {
            IsVisible.Value = false;
        };

        IsVisible.OnChanged += UpdateVisibility;
        iGUIHelper.RegisterUI5Msg(IsVisible);
        UIHelper.InitializeGestureSystemOnPanel3d(holder);
        
        // Applies the starting value, because OnChanged fires only on later changes.
        UpdateVisibility(IsVisible.Value);
    }

    /// <summary>
    /// A hidden popup never repaints; the flag stays set and is served on the next visible frame.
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

    /// <summary>
    /// Offers only linked models in the EXISTS_LOADED state (null if none). It preselects the link
    /// of the current visual tab level only when that model is loaded, otherwise Empty.
    /// </summary>
    public void Show()
    {
        IReadOnlyList<EntityIdNamed> ExcludeUnloaded(IReadOnlyList<EntityIdNamed> collection)
        {
            if (collection == null || collection.Count == 0)
                return null;
            var loadedModels = new List<EntityIdNamed>(collection.Count);
            foreach (var model in collection)
            {
                if (CDStateHelper.GetModelState(model) == CDStateHelper.ModelIdState.EXISTS_LOADED)
                    loadedModels.Add(model);
            }
            return loadedModels.Count <= 0 ? null : loadedModels;
        }

        var orderedLinkedModels = ExcludeUnloaded(ProjectManager.Instance.OrderedLinkedModels);
        
        var toUseFrom = VisualTabModelImpl.Instance.Level.LinkIdNamed;
        if (CDStateHelper.GetModelState(toUseFrom) != CDStateHelper.ModelIdState.EXISTS_LOADED)
            toUseFrom = EntityIdNamed.Empty;

        Show(orderedLinkedModels, toUseFrom);
    }

    /// <summary>
    /// Each call builds a new model, so offsets and the extents choice start from defaults.
    /// </summary>
    public void Show(IReadOnlyList<EntityIdNamed> orderedLinkedModels, EntityIdNamed modelToUseFrom)
    {
        Model = new PopupModel(orderedLinkedModels, modelToUseFrom);
        IsVisible.Value = true;
    }

    private void Release()
    {
        Model = null;
    }

    public static ViewpointsPerLevelPopup Instance => Singleton<ViewpointsPerLevelPopup>.Instance;

    public static bool IsViewInstantiated => Singleton<ViewpointsPerLevelPopup>.IsInstantiated();

    /// <summary>
    /// Stops early on an empty folder name, on a level list holding fewer than two entries, on a
    /// missing scene root or when no bounding box is found for the extents model.
    /// </summary>
    private static async void CreateViewpoints(string folderName, IReadOnlyList<LevelMem> orderedLevels, double topOffset, double bottomOffset, EntityID extendsModel)
    {
        if (string.IsNullOrEmpty(folderName) || orderedLevels?.Count < 2 || Scene.vimRoot == null)
            return;

        if (!SceneBuilder.Instance.TreeModel.GetAABB(extendsModel, out Vector3 min, out Vector3 max))
            return;

        // The work is queued as a cancellable operation, and its token goes to every viewpoint
        // call.
        await WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Create viewpoints per level", async(cancelToken) =>
        {
            // Widens the box by 2 m on X only, converted with 3.28084 to about 6.56 units; Z keeps
            // the model's bounds.
            const float offsetInMeters = 2f;
            const double metersToFeet = 3.28084;
            const double offset = offsetInMeters * metersToFeet;
            min.x -= (float)offset;
            max.x += (float)offset;

            ViewpointsManager manager = Scene.vimRoot.ViewpointsManager;
            
            ViewpointCatalogNode parent = manager.Root as ViewpointCatalogNode;
            // The view looks straight down, turned 5 degrees about X.
            Vector3 forward = Quaternion.Euler(5f, 0f, 0) * Vector3.down;

            int vpCount = orderedLevels.Count - 1;
            var createViewpointTasks = new List<Task<ViewpointsManager.ViewpointOperationResult>>(vpCount);
            
            ViewpointNode viewpointToApply = null;
            // New viewpoints are ordered after the children the root already has, e.g. 3 existing
            // children and index 0 give order 3.
            int numberOfElementsInFolder = parent != null ? parent.ChildrenCount : 0;
            for (int index = 0; index < vpCount; index++)
            {
                // Viewpoint i uses levels i and i+1: the box's bottom is level i+1's elevation
                // plus bottomOffset, its top is level i's elevation plus topOffset, and the
                // viewpoint is named after level i+1 inside the folder.
                var baseLevel = orderedLevels[index];
                var currentLevel = orderedLevels[index + 1];
            
                min.y = currentLevel.elevation + (float)bottomOffset;
                max.y = baseLevel.elevation + (float)topOffset;

                Vector3 up = AdvancedCamera.CalculateUp(forward);
                // The camera position is fitted to the box for this pair of levels, looking along
                // forward.
                Vector3 position = Singleton<AdvancedCamera>.Instance.GetCameraByAABB(forward, min, max, 0.5f);

                var parameters = new ViewpointsManager.ParametersOfViewpointCreation
                {
                    viewpointPath = folderName + '/' + currentLevel.name,
                    order = numberOfElementsInFolder + index,
                    parent = parent,
                    cameraPosision = position,
                    cameraForward = forward,
                    cameraUp = up,
                    cameraFOV = UnityHelpers.Camera3d.fieldOfView,
                    sectionCutPlanes = FormSectionCutPlanes(),
                };
                // All create calls start before any is awaited, so they run together and are
                // collected with WhenAll.
                var createViewpointTask = manager.CreateOrUpdateViewpointAsync(cancelToken, parameters);
                createViewpointTasks.Add(createViewpointTask);
            }

            var results = await Task.WhenAll(createViewpointTasks);
            // Results that are neither OK nor a user cancel are logged and skipped. Any other
            // result overwrites viewpointToApply, so the last such result is the one applied.
            foreach (var result in results)
            {
                if (!result.resInfo.IsUserCancel && !result.resInfo.IsOk)
                {
                    Debug.LogError($"CreateOrUpdateViewpointAsync result {result.resInfo.res}");
                    continue;
                }

                viewpointToApply = result.document as ViewpointNode;
            }
            
            ResultInfo applyResult = await manager.ApplyViewPointAsync(cancelToken, viewpointToApply, true, true);

            if (!applyResult.IsOk)
                Debug.LogError($"Apply viewpoint error : {applyResult.res}");
            
            // Returns Ok even when creating or applying failed; those errors are only logged.
            return ResultInfo.Ok;
            
            // Builds six planes facing outward around the box: plus and minus X and Z at max and
            // min, then the cross product of X and Z, which is straight down, at max and its
            // opposite at min.
            IReadOnlyList<Plane> FormSectionCutPlanes()
            {
                var planes = new List<Plane>(6);
                Vector3 axisX = new Vector3(1, 0, 0);
                Vector3 axisZ = new Vector3(0, 0, 1);

                var planePositive = new Plane(axisX, max);
                planes.Add(planePositive);

                var planeNegative = new Plane(-axisX, min);
                planes.Add(planeNegative);

                planePositive = new Plane(axisZ, max);
                planes.Add(planePositive);

                planeNegative = new Plane(-axisZ, min);
                planes.Add(planeNegative);

                var perpForward = Vector3.Cross(axisX, axisZ).normalized;
                planePositive = new Plane(perpForward, max);
                planes.Add(planePositive);

                planeNegative = new Plane(-perpForward, min);
                planes.Add(planeNegative);

                return planes;
            }
        });
    }

    /// <summary>
    /// Registers the popup as an input blocker. Return triggers OK; Escape triggers Cancel and uses
    /// the blocker option.
    /// </summary>
    private IEnumerable<TriggerData> InitializeHotkeys()
    {
        LSingleton<Input2>.Instance.RegisterBlocker(this);
        var data = new List<TriggerData>();
        data.Add(TriggerData.Generate(okElement, new HotKeyConfig(KeyCode.Return, HotkeyOptions.Default)));
        data.Add(TriggerData.Generate(cancelElement, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)));
        return data;
    }

    /// <summary>
    /// Runs the hotkeys, then consumes all remaining input so nothing behind the popup receives it.
    /// </summary>
    void IConsumer.Consume(IReusableData inputData)
    {
        Strategy.Consume(inputData, hotkeys);
        inputData.ConsumeAllData();
    }

    void IConsumer.Fill(Input2Log log)
    {
        log.Add(UnityHelpers.FullName(this));
        TriggerData.Fill(log, hotkeys, true);
    }

    /// <summary>
    /// The input system treats the popup as active only while it is visible.
    /// </summary>
    bool IToggleConsumer.IsActive => IsVisible.Value;

    /// <summary>
    /// Holds the popup's selections. Changing the level model recomputes LevelsPreview, and four of
    /// the properties forward their changes to OnChanged, which the popup turns into repaints; the
    /// offsets do not.
    /// </summary>
    private sealed class PopupModel
    {
        public event Action OnChanged;

        public readonly IEventedProperty<IReadOnlyList<EntityIdNamed>> OrderedLinkedModels = new
            EventedProperty<IReadOnlyList<EntityIdNamed>>();

        public readonly IEventedProperty<EntityIdNamed> ModelToUseFromId = new EventedProperty<EntityIdNamed>();

        public readonly IEventedProperty<EntityIdNamed> ExtentsDefinedByModelId = new EventedProperty<EntityIdNamed>();

        public readonly IEventedProperty<IReadOnlyList<LevelMem>> LevelsPreview = new EventedProperty<IReadOnlyList<LevelMem>>();

        public readonly IEventedProperty<double> TopOffset = new EventedProperty<double>(0);

        public readonly IEventedProperty<double> BottomOffset = new EventedProperty<double>(0);

        public PopupModel(IReadOnlyList<EntityIdNamed> orderedLinkedModels, EntityIdNamed modelToUseFrom)
        {
            OrderedLinkedModels.Value = orderedLinkedModels;
            ModelToUseFromId.Value = modelToUseFrom;
            LevelsPreview.Value = GetLevelsPreview(modelToUseFrom);

            ModelToUseFromId.OnChanged += value => LevelsPreview.Value = GetLevelsPreview(value);
            
            OrderedLinkedModels.OnChanged += _ => OnChanged?.Invoke();
            ModelToUseFromId.OnChanged += _ => OnChanged?.Invoke();
            ExtentsDefinedByModelId.OnChanged += _ => OnChanged?.Invoke();
            LevelsPreview.OnChanged += _ => OnChanged?.Invoke();
            
            // Returns null for Empty. With no scene builder or an unknown id, levels stays null
            // and is still passed to FormOrderedLevelsList.
            static IReadOnlyList<LevelMem> GetLevelsPreview(EntityIdNamed descriptor)
            {
                if (descriptor.Equals(EntityIdNamed.Empty))
                    return null;
                
                IReadOnlyList<LevelMem> levels = null;
                SceneBuilder.Instance?.LinkToLevelsMap.TryGetValue(descriptor.EntityId, out levels);
                return DBScenesManager.FormOrderedLevelsList(levels);
            }
        }
    }
}
