// The in-app test runner of TestsInfra.cs (written from its callers: the Test*_Container scene components and
// the Test* sheet tests): a test is a coroutine that reports its result once; a scene component creates it and
// runs it when its "run" flag is ticked in the inspector; MultiTest runs several one after another.
using System;
using System.Collections;
using System.Collections.Generic;
using aux;
using UnityEngine;

/// <summary>
/// A test runs InnerRun as a coroutine on the component that started it. The first CallFinish reports the
/// result; later calls (a timeout after success) are ignored. CallFinish does not stop the coroutine.
/// </summary>
public abstract class TestBase : ITest
{
    /// <summary>
    /// The component whose coroutines run the tests; TestMonoContainer sets it before it starts one.
    /// </summary>
    public static MonoBehaviour Host;

    private Action<TestResult> onFinish;

    public bool IsRunning { get; private set; }

    public void Run(Action<TestResult> onFinish)
    {
        this.onFinish = onFinish;
        IsRunning = true;
        Host.StartCoroutine(InnerRun());
    }

    protected abstract IEnumerator InnerRun();

    protected SheetFullscreenLogic sheetLogic => LSingleton<SheetFullscreenLogic>.Instance;
    protected ISheetLogicTest sheetLogicTest => sheetLogic;
    protected ISheetViewTest sheetViewTest => Singleton<SheetFullViewScreen>.Instance;
    protected Markers2 markers2 => Singleton<Markers2>.Instance;
    protected GUIMarkersList markersList => IssueTrackerScreen.markersList;
    protected IssueTrackerScreen issueTracker => IssueTrackerScreen.Instance;
    protected settings.Paramerters settings => SettingsService.Instance.CurrentSettings;

    /// <summary>
    /// Seconds a sheet may take to open before the test fails.
    /// </summary>
    protected const float OpenSheetTimeout = 5f;

    /// <summary>
    /// Opens the sheet (at the position, with the issue, when given) and waits until it is loaded; fails the
    /// test when it is not loaded within OpenSheetTimeout.
    /// </summary>
    protected IEnumerator OpenSheetWithTimer(string sheetUUID, MarkerComponent issue = null, Vector2 position = default(Vector2),
        bool forceReload = true, SheetOpenData.Mode mode = SheetOpenData.Mode.NORMAL)
    {
        bool loaded = false;
        var so = new SheetOpenData(sheetUUID, mode, true);
        so.issue = issue;
        so.forceReload = forceReload;
        if (position != Vector2.zero)
            so.SetPosition(position);
        so.whenSheetLoadedArg = () => loaded = true;
        sheetLogic.Open(so);
        float timeout = Time.realtimeSinceStartup + OpenSheetTimeout;
        while (!loaded && Time.realtimeSinceStartup < timeout)
            yield return null;
        if (!loaded)
            CallFinish(TestResult.FAIL);
    }

    protected void CallFinish(TestResult result)
    {
        if (!IsRunning)
            return;
        IsRunning = false;
        onFinish?.Invoke(result);
    }
}

/// <summary>
/// Runs its tests one after another; fails if any of them failed.
/// </summary>
public class MultiTest : ITest
{
    private readonly List<ITest> tests;
    private Action<TestResult> onFinish;
    private int next;
    private bool failed;

    public bool IsRunning { get; private set; }

    public MultiTest(List<ITest> tests)
    {
        this.tests = tests;
    }

    public void Run(Action<TestResult> onFinish)
    {
        this.onFinish = onFinish;
        next = 0;
        failed = false;
        IsRunning = true;
        RunNext();
    }

    private void RunNext()
    {
        if (next >= tests.Count)
        {
            IsRunning = false;
            onFinish?.Invoke(failed ? TestResult.FAIL : TestResult.OK);
            return;
        }
        var test = tests[next++];
        test.Run(result =>
        {
            if (result == TestResult.FAIL)
                failed = true;
            RunNext();
        });
    }
}

/// <summary>
/// Scene component of one test: ticking "run" in the inspector creates the test and runs it (one at a time);
/// the result goes to the log.
/// </summary>
public abstract class TestMonoContainer : MonoBehaviour
{
    [SerializeField]
    private bool run;

    private ITest test;

    protected virtual void Update()
    {
        if (!run)
            return;
        run = false;
        if (test != null && test.IsRunning)
            return;
        TestBase.Host = this;
        test = CreateTest();
        if (test == null)
        {
            Debug.LogWarning($"{GetType().Name}: no test to run");
            return;
        }
        test.Run(result => Debug.Log($"{GetType().Name}: {result}"));
    }

    protected abstract ITest CreateTest();
}

public static class TestHelper
{
    /// <summary>
    /// The 2D issues placed on the sheet.
    /// </summary>
    public static List<IssueSheetCache.MarkerCreateData> Get2dIssues(ralveto.Project.Sheet sheet)
    {
        return Singleton<Markers2>.Instance.GetSheetMarkers(sheet);
    }
}
