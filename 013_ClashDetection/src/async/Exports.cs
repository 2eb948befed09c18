/*
 * Declares the shared vocabulary for long-running processes stepped through an IEnumerator:
 * execution states, user decisions and icon kinds. It also declares a process contract with
 * progress, texts and result, and the hooks that show errors, warnings, information and
 * confirmations. IEnumerableProcess adds Activate, a settable state, termination, a change event
 * and a way to feed in the user's decision.
 */
using System;
using System.Collections;
using amazon.lib;

namespace async
{
    public enum ExecutionStateEnum
    {
        /// <summary>
        /// None is -1, so a fresh field holds the default 0, which is ReadyToStart, not None.
        /// </summary>
        None = -1,
        ReadyToStart = 0,
        InProgress = 1,
        /// <summary>
        /// Failed is declared with this same value 2, so a failed process and a suspended one
        /// cannot be told apart.
        /// </summary>
        Suspended = 2,
        Completed = 3,
        Terminated = 4,

        /// <summary>
        /// Stopped by an error: it waits like a suspended process until the user decides.
        /// </summary>
        Failed = Suspended
    }

    public enum UserDecisionEnum
    {
        /// <summary>
        /// default(UserDecisionEnum) is 0, which reads as Ok, Yes, Continue and Retry at once, not
        /// as None.
        /// </summary>
        None = -1,
        Ok = 0,
        Yes = 0,
        Continue = 0,
        Retry = 0,

        /// <summary>
        /// No, Cancel, Skip and Next share the value 1, so a test for Skip also matches Cancel.
        /// </summary>
        No = 1,
        Cancel = 1,
        Skip = 1,
        Next = Skip,

        Terminate = 2,
        SkippAll = 3,

        /// <summary>
        /// Abort is Terminate under the process's name for it; Stop ends the whole operation, and a
        /// process terminates on it as on Abort.
        /// </summary>
        Abort = Terminate,
        Stop = 4
    }


    public enum IconTypeEnum
    {
        Information,
        Error,
        Warning,
        Confirmation,
        Success
    }

    public interface IAsyncProcess : IDisposable
    {
        float Progress { get; }
        string Operation { get; }
        string Details { get; }
        ResultInfo Result { get; }
        bool IsCompleted { get; }
        object ResultObject { get; }
    }
    public interface IEnumerableProcess : IAsyncProcess
    {
        IEnumerator Activate();

        ExecutionStateEnum ExecutionState { get; set; }
        bool IsAbortable { get; }

        void Terminate();

        event Action OnChanged;

        void ProvideUserDecision(UserDecisionEnum decision);
    }

    public interface IInterraptHandler
    {
        void Error(string message, string buttonTitle, Action reaction);
        void Warning(string message, string buttonTitle, Action reaction);
        void Information(string message, string buttonTitle, Action reaction);
        
        void Confirmation(string message, InterruptionViewParams viewParams);
    }
    public interface IInterraptionView
    {
        void ShowError(string message, string buttonTitle, Action reaction);
        void ShowWarning(string message, string buttonTitle, Action reaction);
        void ShowInformation(string message, string buttonTitle, Action reaction);
        void ShowMessage(string message, InterruptionViewParams viewParams);
        void Clear();
    }
}
