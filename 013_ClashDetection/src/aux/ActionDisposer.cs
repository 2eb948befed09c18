/*
 * Wraps delegates and a stopwatch as IDisposable so that work runs when a using block ends.
 * ActionDisposer invokes its action on every Dispose call. ActionDisposerOnce runs its action at
 * most once. The generic form passes default(T) to its action. Watcher times the span from
 * construction to Dispose and logs it.
 */
using System;
using System.Diagnostics;

namespace aux
{
    public sealed class ActionDisposer : IDisposable
    {
        private readonly Action action;

        public ActionDisposer(Action _action)
        {
            this.action = _action;
        }

        public void Dispose()
        {
            this.action?.Invoke();
        }
    }

    public sealed class ActionDisposerOnce : IDisposable
    {
        Action action;

        public ActionDisposerOnce(Action _action)
        {
            this.action = _action;
        }

        public void Dispose()
        {
            if (action != null)
            {
                // Clearing the field before invoking means a second Dispose does nothing, even one
                // made from inside the action itself.
                var local = action;
                action = null;
                local();
            }
        }
    }

    public sealed class ActionDisposer<T> : IDisposable
    {
        private readonly Action<T> action;

        public ActionDisposer(Action<T> _action)
        {
            this.action = _action;
        }

        public void Dispose()
        {
            // The action receives default(T), for example null for reference types or 0 for int.
            this.action?.Invoke(default(T));
        }
    }

    public sealed class Watcher : IDisposable
    {
        private Stopwatch watcher = new Stopwatch();
        private string message;

        public Watcher(string msg)
        {
            watcher.Start();
            message = msg;
        }

        public void Dispose()
        {
            watcher.Stop();
            // Logs the message with the seconds elapsed since the constructor started the
            // stopwatch.
            UnityEngine.Debug.LogFormat("{0}, elapsed: {1}", message, watcher.Elapsed.TotalSeconds);
        }
    }
}
