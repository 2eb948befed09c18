/*
 * Serializes long-running scene work through one static queue and shows a modal waiting popup
 * while a piece of it runs. Callers use the Enqueue methods: ExecuteInQueue waits until its token
 * reaches the head of the queue and the tree model is idle, then runs the work. If the work does
 * not finish synchronously, it is wrapped in a ThreadingOperation or TreeModelOperation and handed
 * to Show. Update calls Refresh each frame, which turns on the input blocker and then the popup
 * after short delays, and resets everything once the operation stops reporting progress.
 * AppearanceSetElement and AppearanceSetPresenter are a separate view and presenter pair for one
 * appearance-set row.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using aux;
using iGUI;
using input2;
using ui5;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using ralveto;
using vim;
using Debug = UnityEngine.Debug;
using Vector2 = UnityEngine.Vector2;

public partial class WindowWaitingForOperationsEnd : MonoBehaviour, IGestureHandler, IToggleConsumer, IConsumer {
    [SerializeField] ui.common.Area holder;

    [SerializeField] ui.common.Element titleElement;

    public static WindowWaitingForOperationsEnd Instance => Singleton<WindowWaitingForOperationsEnd>.Instance;

    /// <summary>
    /// True only when a scene builder exists and its tree model reports busy, so with no scene
    /// builder the queue never waits on it.
    /// </summary>
    static bool TreeModelIsBusy => SceneBuilder.Instance != null && SceneBuilder.Instance.TreeModel.IsBusy;


    [SerializeField] ui.common.Element CancelBtn;


    [SerializeField] iGUIElement popupBody;

    /// <summary>
    /// Single source of truth for whether input is blocked; its OnChanged event toggles the holder
    /// area, and RegisterIGUIMsg ties it to the iGUI message handling.
    /// </summary>
    EventedProperty<bool> activeProp = new EventedProperty<bool>();

    
    /// <summary>
    /// Evaluates to 0.4 seconds, the delay before clicks are blocked, shorter than the 1.5 second
    /// popup delay.
    /// </summary>
    [NonSerialized] readonly float delayClicksBlocker = Mathf.Max(0.3f, 0.4f);

    [NonSerialized] readonly float delayShowUI = 1.5f;

    /// <summary>
    /// Absolute Time.time deadlines, set on the first Refresh that sees an operation in progress
    /// and cleared when it ends; null means no deadline is pending.
    /// </summary>
    [NonSerialized] float? showUITime;
    [NonSerialized] float? showBlockerTime;

    IOperation currentOperation;


    bool IToggleConsumer.IsActive => blockerEnabled;

    bool blockerEnabled => activeProp.Value;


    /// <summary>
    /// Replaces any current operation rather than stacking; an overlap is only logged, and the
    /// earlier operation is no longer tracked or cancellable from the popup.
    /// </summary>
    void Show<T>(NN<T> operationNN) where T : IOperation {
        var operation = operationNN.nn;
        if (IsOperationInProgress()) Debug.LogError((operation.description ?? "unknown") + " starts and locks with operation in progress: " + (currentOperation.description ?? "unknown"));

        currentOperation = operation;
        var progress = "";
        titleElement.label.text = string.Format("{0} ...{1}", UserText.GetLocalizedString("Operation in progress"), progress);

        Refresh();
    }

    bool IsOperationInProgress() {
        return currentOperation != null && currentOperation.InProgress;
    }

    /// <summary>
    /// Public check covering both the tracked operation and tree-model work that was never routed
    /// through this window.
    /// </summary>
    public bool IsOperationInProgressOrTreeModelBuzy() {
        return TreeModelIsBusy || IsOperationInProgress();
    }

    void Awake() {
        holder.clickCallback += delegate {
        };


        activeProp.OnChanged += CanvasProp_OnChanged;
        CancelBtn.clickCallback += Cancel_ClickHandler;


        iGUIHelper.RegisterIGUIMsg(activeProp, false, this);

        LoadedProject.OnProjectWillUnloaded += LoadedProject_OnProjectWillUnloaded;
        SceneLoader.Instance.SceneClosed += HandleSceneClosed;
    }

    /// <summary>
    /// Clearing the shared queue makes every caller still waiting in ExecuteInQueue see an empty
    /// queue and return default without running its task.
    /// </summary>
    void HandleSceneClosed() {
        queue.Clear();
    }

    void LoadedProject_OnProjectWillUnloaded(Project proj, bool onAppQuit) {
        queue.Clear();
    }

    void Update() {
        Refresh();
    }

    /// <summary>
    /// Worked example: an operation starting at Time.time 10 blocks input from 10.4 and shows the
    /// popup from 11.5; if it finishes at 11.0, only the blocker was shown. The else branch runs
    /// once per finished operation, since it nulls currentOperation.
    /// </summary>
    void Refresh() {
        if (IsOperationInProgress()) {
            if (showUITime == null) showUITime = Time.time + delayShowUI;
            if (showBlockerTime == null) showBlockerTime = Time.time + delayClicksBlocker;
            if (!popupBody.enabled && showUITime < Time.time) popupBody.setEnabled(true);
            if (!activeProp.Value && showBlockerTime < Time.time) activeProp.Value = true;
        }
        else if (currentOperation != null) {
            activeProp.Value = false;
            popupBody.setEnabled(false);
            currentOperation = null;
            showUITime = null;
            showBlockerTime = null;
        }
    }


    void CanvasProp_OnChanged(bool value) {
        holder.setEnabled(value);
    }

    /// <summary>
    /// Forwards to the operation, which either cancels its token source or asks the tree model to
    /// cancel.
    /// </summary>
    void Cancel_ClickHandler() {
        currentOperation?.Cancel();
    }


    /// <summary>
    /// Every gesture query returns the blocker state, so while it is on the input counts as handled
    /// and does not reach other handlers.
    /// </summary>
    public bool BlockMouseDown(Vector2 mouse) {
        return blockerEnabled;
    }

    public bool Click(Vector2 mouse) {
        return blockerEnabled;
    }

    public bool DoubleClick(Vector2 mouse) {
        return blockerEnabled;
    }

    public bool Press(Vector2 mouse) {
        return blockerEnabled;
    }

    public bool Hover(Vector2 mouse) {
        return blockerEnabled;
    }

    public bool DragStart(Vector2 mouseFrom, Vector2 delta) {
        return blockerEnabled;
    }

    public void Drag(Vector2 mouseFrom, Vector2 delta) {
    }

    public void FinishDrag() {
    }

    public bool Wheel(Vector2 center, float value) {
        return blockerEnabled;
    }

    public bool ZoomGesture(Vector2 center, float value) {
        return blockerEnabled;
    }

    /// <summary>
    /// Swallows all input data handed to this consumer.
    /// </summary>
    public void Consume(IReusableData inputData) {
        inputData.ConsumeAllData();
    }

    public void Fill(Input2Log log) {
    }

    /// <summary>
    /// Reference identity marks each caller's place in the queue; the name is only used in log
    /// messages.
    /// </summary>
    class QueueToken {
        public readonly string name;

        public QueueToken(string name) {
            this.name = name;
        }
    }

    static Queue<QueueToken> queue = new Queue<QueueToken>();

    /// <summary>
    /// Waits while another token is ahead or the tree model is busy, so even the first caller does
    /// not start until the model is idle. Exceptions, including cancellations, are logged and
    /// turned into default, so callers never see them. The finally step removes the head token,
    /// which is this caller's own during normal flow.
    /// </summary>
    static async Task<T> ExecuteInQueue<T>(string name, Func<Task<T>> RunTask) {
        if (queue.Count != 0) Debug.Log("enqueue: \"" + name + "\", other opertaion (" + queue.Peek().name + ") is in progress");
        var queueToken = new QueueToken(name);
        queue.Enqueue(queueToken);
        while (queue.Count > 0 && queue.Peek() != queueToken || TreeModelIsBusy) await Task.Yield();
        // The queue was cleared while waiting, for example by a scene close or project unload, so
        // the task is skipped.
        if (queue.Count == 0) return default;
        try {
            var watch = new Stopwatch();
            watch.Start();
            var result = await RunTask();
            watch.Stop();
            Debug.Log($"Operation \"{name}\" took: {watch.Elapsed.TotalMilliseconds} ms");
            return result;
        }
        catch (Exception ex) {
            Debug.LogError("EX" + ex);
        }
        finally {
            if (queue.Count > 0) queue.Dequeue();
        }

        return default;
    }


    public static async Task<T> EnqueueThreadingOperation<T>(string name, Func<CancellationToken, Task<T>> RunTask) {
        return await ExecuteInQueue(name, () => RunThreadingOperationTask(name, RunTask));
    }

    public static async Task<T> EnqueueTreeModelOperation<T>(string name, Func<SceneBuilder.TreeModelCancelToken, Task<T>> RunTask, SceneBuilder.TreeModelCancelToken cancelToken = null) {
        return await ExecuteInQueue(name, () => RunTreeModelOperation(name, RunTask, cancelToken));
    }
    public static async Task<T> EnqueueTreeModelOperation<T>(string name, Func<Task<T>> RunTask) {
        return await ExecuteInQueue(name, () => RunTreeModelOperation(name, RunTask));
    }

    /// <summary>
    /// Adapts a task with no result to the generic path by returning a placeholder FakeResult.
    /// </summary>
    public static async Task EnqueueThreadingOperation(string name, Func<CancellationToken, Task> RunTask) {
        var cancelSource = new CancellationTokenSource();

        await ExecuteInQueue(name, () => RunThreadingOperationTask<FakeResult>(name, async token => {
            await RunTask(token);
            return default(FakeResult);
        }));
    }

    /// <summary>
    /// The task is started before any UI is created, so work that completes synchronously never
    /// shows the popup and returns its result directly. Otherwise the operation gets the token
    /// source so the Cancel button can reach the task.
    /// </summary>
    static async Task<T> RunThreadingOperationTask<T>(string name, Func<CancellationToken, Task<T>> RunTask) {
        var cancelSource = new CancellationTokenSource();

        var task = RunTask(cancelSource.Token);

        if (!task.IsCompleted) {
            var operation = GeneralHelper.CreateNN(new ThreadingOperation(name)).Value;
            operation.nn.SetInProgress(cancelSource);

            Instance.Show(operation);


            try {
                var result = await task;
                return result;
            }
            finally {
                // Runs on both success and failure so that the next Refresh sees the operation as
                // finished and hides the blocker and popup.
                operation.nn.SetFinished();
            }
        }
        return task.Result;
    }

    /// <summary>
    /// A fresh cancel token is created when none is passed, so the task and the operation shown in
    /// the popup always share the same one.
    /// </summary>
    static async Task<T> RunTreeModelOperation<T>(string name, Func<SceneBuilder.TreeModelCancelToken, Task<T>> RunTask, SceneBuilder.TreeModelCancelToken cancelToken = null) {
        if (cancelToken == null) cancelToken = new SceneBuilder.TreeModelCancelToken();

        var task = RunTask(cancelToken);

        // Progress is not set explicitly here; TreeModelOperation reports the tree model's busy
        // flag instead.
        if (!task.IsCompleted) {
            var operation = GeneralHelper.CreateNN(new TreeModelOperation(name, cancelToken)).Value;
            Instance.Show(operation);
        }

        var result = await task;
        return result;
    }

    /// <summary>
    /// Without a cancel token, the resulting operation passes a null token to RequestCancel when
    /// cancelled.
    /// </summary>
    static async Task<T> RunTreeModelOperation<T>(string name, Func<Task<T>> RunTask) {
        var task = RunTask();

        if (!task.IsCompleted) {
            var operation = GeneralHelper.CreateNN(new TreeModelOperation(name)).Value;
            Instance.Show(operation);
        }
        var result = await task;
        return result;
    }
}


/// <summary>
/// Tracks tree-model work indirectly: it is in progress whenever the shared tree model is busy, not
/// per task.
/// </summary>
public class TreeModelOperation : IOperation {
    SceneBuilder.TreeModelCancelToken token;


    SceneBuilder.ITreeModel model => SceneBuilder.Instance?.TreeModel;

    public string description { get; private set; }

    public TreeModelOperation(string description, SceneBuilder.TreeModelCancelToken token = null) {
        this.token = token;
        this.description = description;
    }

    public bool InProgress => TreeModelIsBusy;

    bool TreeModelIsBusy => SceneBuilder.Instance != null && SceneBuilder.Instance.TreeModel.IsBusy;

    /// <summary>
    /// Does nothing once the model is idle, so a late cancel click has no effect.
    /// </summary>
    public void Cancel() {
        if (TreeModelIsBusy) {
            model?.RequestCancel(token);
        }
    }
}

/// <summary>
/// Progress is driven explicitly by SetInProgress and SetFinished; Cancel has no effect until
/// SetInProgress has supplied a token source.
/// </summary>
public class ThreadingOperation : IOperation {
    CancellationTokenSource source;

    public string description { get; private set; }

    public ThreadingOperation(string description) {
        this.description = description;
    }

    public bool InProgress { get; private set; }

    public void Cancel() {
        // Guards against signalling the same source twice.
        if (source != null && !source.IsCancellationRequested) source.Cancel();
    }

    public void SetInProgress(CancellationTokenSource cancelSource) {
        source = cancelSource;
        InProgress = true;
    }

    public void SetFinished() {
        InProgress = false;
    }
}

public class AppearanceSetElement : BaseView5 {
    [SerializeField] ButtonToggle5 checkbox;
    [SerializeField] Text textName;
    [SerializeField] RightClickArea rightClickArea;
    [SerializeField] DoubleClickButton dblClickButton;

    [SerializeField] Image iconHome;
    [SerializeField] Image iconShare;
    [SerializeField] Image iconArrow;
    [SerializeField] Image iconBroken;
    [SerializeField] MultiStateButton6 multiStateButton;
    [SerializeField] Button arrowClickArea;
    [SerializeField] RightClickArea arrowRightClickArea;

    [HideInInspector] public RectTransform ClickAreaRT;

    public event Action OnClicked;
    public event Action OnRightClicked;
    public event Action OnCheckboxClicked;
    public event Action OnArrowClicked;
    public event Action OnDoubleClicked;

    /// <summary>
    /// Re-raises each widget's event as this view's own event; both right-click areas feed the same
    /// OnRightClicked. The checkbox is shown only on tablets, and the row height is forced to the
    /// shared UI element height.
    /// </summary>
    void Awake() {
        dblClickButton.onClick.AddListener(() => OnClicked?.Invoke());
        dblClickButton.onDoubleClick.AddListener(() => OnDoubleClicked?.Invoke());
        rightClickArea.onRightClick += () => OnRightClicked?.Invoke();
        checkbox.clickCallback += () => OnCheckboxClicked?.Invoke();
        arrowClickArea.onClick.AddListener(() => OnArrowClicked?.Invoke());
        arrowRightClickArea.onRightClick += () => OnRightClicked?.Invoke();

        // Hover hit-testing in the presenter uses this rect, so the arrow area does not count as
        // hovering the row.
        ClickAreaRT = dblClickButton.transform as RectTransform;
        checkbox.gameObject.SetActive(GlobalObservers.Is_Tablet.Value);
        thisContainer.sizeDelta = new Vector2(thisContainer.sizeDelta.x, HelperV5.UIElementHeight);
    }

    public void SetIsShared(bool value) => iconShare.gameObject.SetActive(value);

    public void SetIsHome(bool value) => iconHome.gameObject.SetActive(value);

    public void SetIsSelected(bool value) {
        checkbox.SetState(value);
        // Selection maps to state 1 and deselection to state 0 of the multi-state button.
        multiStateButton.SetState(value ? 1 : 0);
    }

    /// <summary>
    /// The arrow and broken icons are mutually exclusive, so exactly one of them is shown.
    /// </summary>
    public void SetIsBroken(bool value) {
        iconArrow.gameObject.SetActive(!value);
        iconBroken.gameObject.SetActive(value);
    }

    public void SetName(string name) => textName.text = name;
}

/// <summary>
/// Keeps row state in its own properties so it survives while no view is attached; each setter
/// caches the value and pushes it only if a view exists, and RefreshView reapplies everything when
/// one is attached.
/// </summary>
public class AppearanceSetPresenter : Presenter<AppearanceSetElement>, IDrawableCustomHeight {
    public AppearanceSetPresenter(AppearSet data, AppearanceSetElement prefab) : base(prefab) => RefreshData(data);

    /// <summary>
    /// Leaves IsHome and IsSelected untouched, so those persist across data refreshes.
    /// </summary>
    public void RefreshData(AppearSet data) {
        SetName(data.Name);
        // Only the Everyone share mode shows the share icon.
        SetIsShared(data.share == AppearSet.ShareEnum.Everyone);
        // Any status other than Ok, including unknown states, marks the set as broken.
        SetIsBroken(data.LinkFoundStatus != ralveto.Project.Props5.Search.LinkFoundStatusEnum.Ok);
        Data = data;
    }


    public float height => HelperV5.UIElementHeight;

    /// <summary>
    /// Returns 0 when no view is attached.
    /// </summary>
    public float GetPositionY() => IsViewExist ? View.transform.position.y : 0;

    public bool ConsumeHover(Vector2 mouse) => IsViewExist && ConsumeByBody(mouse);

    bool ConsumeByBody(Vector2 mouse) {
        // Converts UI coordinates to screen space before testing against the click-area rect.
        mouse = UnityHelpers.AdoptUIToScreen(mouse);
        return RectTransformUtility.RectangleContainsScreenPoint(View.ClickAreaRT, mouse);
    }


    public string Name { get; private set; }
    public event Action OnClicked;
    public event Action OnRightClicked;
    public event Action OnCheckboxClicked;
    public event Action OnArrowClicked;
    public event Action OnDoubleClicked;
    public bool IsSelected { get; private set; }
    public bool IsHome { get; private set; }
    public bool IsShared { get; private set; }
    public bool IsBroken { get; private set; }
    public AppearSet Data { get; private set; }

    public void SetName(string name) {
        Name = name;
        if (IsViewExist) View.SetName(name);
    }

    public void SetIsHome(bool value) {
        IsHome = value;
        if (IsViewExist) View.SetIsHome(value);
    }

    public void SetIsSelected(bool value) {
        IsSelected = value;
        if (IsViewExist) View.SetIsSelected(value);
    }

    public void SetIsShared(bool value) {
        IsShared = value;
        if (IsViewExist) View.SetIsShared(value);
    }

    public void SetIsBroken(bool value) {
        IsBroken = value;
        if (IsViewExist) View.SetIsBroken(value);
    }

    protected override void RefreshView() {
        if (IsViewExist) {
            View.SetName(Name);
            View.SetIsSelected(IsSelected);
            View.SetIsShared(IsShared);
            View.SetIsHome(IsHome);
            View.SetIsBroken(IsBroken);
        }
    }

    /// <summary>
    /// Subscribe and Unsubscribe must stay paired with the same handler methods, or a reused view
    /// would keep raising events into this presenter.
    /// </summary>
    protected override void SubscribeForView() {
        if (IsViewExist) {
            View.OnClicked += OnClickHandler;
            View.OnCheckboxClicked += OnCheckboxClickHandler;
            View.OnRightClicked += OnRightClickHandler;
            View.OnArrowClicked += OnArrowClickedHandler;
            View.OnDoubleClicked += OnDoubleClickedHandler;
        }
    }

    protected override void UnsubscribeFromView() {
        if (IsViewExist) {
            View.OnClicked -= OnClickHandler;
            View.OnCheckboxClicked -= OnCheckboxClickHandler;
            View.OnRightClicked -= OnRightClickHandler;
            View.OnArrowClicked -= OnArrowClickedHandler;
            View.OnDoubleClicked -= OnDoubleClickedHandler;
        }
    }

    void OnClickHandler() => OnClicked?.Invoke();
    void OnRightClickHandler() => OnRightClicked?.Invoke();
    void OnCheckboxClickHandler() => OnCheckboxClicked?.Invoke();
    void OnArrowClickedHandler() => OnArrowClicked?.Invoke();
    void OnDoubleClickedHandler() => OnDoubleClicked?.Invoke();
}
