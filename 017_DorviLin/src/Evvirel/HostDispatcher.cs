using System;
using System.Threading;
using System.Windows.Threading;

namespace Evvirel
{
    /// <summary>
    /// Runs a host call on the host's thread and waits for it, as Dispatcher.Invoke does. Mono's
    /// Dispatcher.Invoke(priority, method) and DispatcherOperation.Wait are not implemented (they never
    /// come back), so the call is queued with BeginInvoke and waited for; its exception is thrown here.
    /// </summary>
    static class HostDispatcher
    {
        public static void InvokeOnHost(this Dispatcher dispatcher, DispatcherPriority priority, Action action)
        {
            if (dispatcher.CheckAccess())
            {
                action();
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                dispatcher.BeginInvoke(priority, (Action)(() =>
                {
                    try { action(); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                }));
                done.Wait();
            }
            if (error != null)
                throw error;
        }
    }
}
