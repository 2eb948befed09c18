using System;

namespace BribeRo
{
    public static class ScreenshotUtil
    {
        /// <summary>
        /// Captures all screens to PNG files under the log path. Errors are only logged, never
        /// thrown, so a failed capture does not disturb the caller.
        /// </summary>
        public static void MakeScreenshot()
        {
            try
            {
                Evvirel.ScreenCapture sc = new Evvirel.ScreenCapture();
                string logPath = ralveto.Utils.MakeLogPath("screenshot", "{1}_{0}.png", null);
                sc.CaptureScreensToFiles(logPath, System.Drawing.Imaging.ImageFormat.Png);
            }
            catch (Exception e)
            {
                DorviLin.SLog.Write("Error making ScreenCapture : {0}", e.ToString());
            }
        }

        /// <summary>
        /// Lets code write "await someSynchronizationContext" to continue on that context.
        /// </summary>
        public static SynchronizationContextAwaiter GetAwaiter(this System.Threading.SynchronizationContext context)
        {
            return new SynchronizationContextAwaiter(context);
        }

        public struct SynchronizationContextAwaiter : System.Runtime.CompilerServices.INotifyCompletion
        {
            private readonly System.Threading.SynchronizationContext _context;
            public SynchronizationContextAwaiter(System.Threading.SynchronizationContext context)
            {
                _context = context;
            }
            public bool IsCompleted
            {
                // Completes synchronously when the caller already runs on the target context,
                // which avoids an extra post.
                get { return _context == System.Threading.SynchronizationContext.Current; }
            }
            public void OnCompleted(Action continuation)
            {
                // Otherwise the continuation is queued to the context with Post, so it runs later
                // on that context's thread.
                _context.Post(_postCallback, continuation);
            }
            public void GetResult() { }
            public SynchronizationContextAwaiter GetAwaiter() { return this; }

            /// <summary>Cache callback delegate</summary>
            private static readonly System.Threading.SendOrPostCallback _postCallback = state => ((Action)state)();
        }
    }
}
