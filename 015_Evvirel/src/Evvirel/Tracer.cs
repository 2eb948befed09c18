/*
 * Sends System.Diagnostics trace output to a file in the temp folder through one named listener.
 * InitializeTraceListener adds that listener once, and CloseAllListeners closes and removes it, so
 * a later initialize starts a fresh file.
 */
using System.Diagnostics;
using System.IO;

namespace Evvirel
{
    internal static class Tracer
    {
        private static string listenerEvvirelName = "EvvirelListenerIT_Navis";
        public static string tracePath = Path.Combine(Path.GetTempPath(), "EvvirelIT_Navis.trace");
        private static bool lisnerWasStarted = false;
        public static void InitializeTraceListener()
        {
            try
            {
                foreach (TraceListener traceListener in Trace.Listeners)
                {
                    // Matching by name makes repeat calls a no-op, so only one listener writes the
                    // file.
                    if (traceListener.Name == listenerEvvirelName)
                    {
                        return;
                    }
                }
                // FileMode.Create truncates any earlier trace, and FileShare.Read lets other
                // readers open the file while it is written. Any failure here is swallowed, and no
                // listener is added.
                TextWriterTraceListener textWriterTraceListener = new TextWriterTraceListener(File.Open(tracePath, FileMode.Create, FileAccess.Write, FileShare.Read), listenerEvvirelName);
                Trace.Listeners.Add(textWriterTraceListener);
                Trace.AutoFlush = true;
            }
            catch (System.Exception)
            {
            }
        }
        public static void CloseAllListeners()
        {
            bool find = false;

            foreach (TraceListener traceListener in Trace.Listeners)
            {
                if (traceListener.Name == listenerEvvirelName)
                {
                    traceListener.Close();
                    find = true;
                    break;
                }
            }
            // Removal waits until after the loop because changing Trace.Listeners while
            // enumerating it would throw.
            if (find)
            {
                Trace.Listeners.Remove(listenerEvvirelName);
            }
        }
    }
}
