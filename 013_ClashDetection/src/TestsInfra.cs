/*
 * Test contract: Run reports OK or FAIL through a callback, and IsRunning shows whether a test is
 * in progress.
 */
using iGUI;
using UnityEngine;
using UnityEngine.UI;

public interface ITest
{
    bool IsRunning { get; }
    void Run(System.Action<TestResult> onFinish);
}

public enum TestResult { OK, FAIL };
