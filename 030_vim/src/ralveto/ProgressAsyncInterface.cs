// New in the build: written from its callers (the public members of ProgressAsyncBase (Common.cs)).
using System;

namespace ralveto
{
    /// <summary>
    /// Progress and cancel of a long operation (ProgressAsyncBase implements it).
    /// </summary>
    public interface ProgressAsyncInterface
    {
        float Threshold { get; set; }
        bool TaskEnded { get; set; }

        int GetOperation(out long complete, out long total);
        float Get();
        float Get(out string message);

        void AddCancelRequestListener(Action listener);
        void RemCancelRequestListener(Action listener);
        void CancelRequest();
        bool isCancelRequest();

        void forceUpdate();
        bool IsMainThreadUpdate();

        void setOperation(int operation, long complete, long total);
        void set(float value, string message);
        void set(float value);
        void inc(float inc_value, string message);
        void inc(float inc_value);
    }
}
