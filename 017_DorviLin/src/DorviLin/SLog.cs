/*
 * Static front for the shared Log: it adds Error and Warning prefixes, forwards writes, and passes
 * each line Log reports through writeLogEvent on to the OnMsg subscribers.
 */
using amazon.lib;
using System;
using System.Collections.Generic;

namespace DorviLin
{
    public static class SLog
    {
        static SLog()
        {
            // Hooked once in the static constructor; exceptions thrown by OnMsg subscribers are
            // swallowed here and do not propagate into Log's write path.
            Log.writeLogEvent += new Log.WriteLogEventHandler((logMsg) => {
                try
                {
                    if (OnMsg != null)
                    {
                        OnMsg(logMsg);
                    }
                }
                catch { }
            });
        }

        public static Action<string> OnMsg;

        public static List<string> GetLog()
        {
            return Log.GetLog();
        }

        public static void Error(string format, params object[] prms)
        {
            write(format, "Error: ", prms);
        }
        /// <summary>
        /// The text is passed as the argument to "{0}", so braces in it are not read as format
        /// items.
        /// </summary>
        public static void Error(string str)
        {
            write("{0}", "Error: ", str);
        }

        public static void Warning(string format, params object[] prms)
        {
            write(format, "Warning: ", prms);
        }
        public static void Warning(string str)
        {
            write("{0}", "Warning: ", str);
        }

        public static void Write(string format, params object[] prms)
        {
            write(format, "", prms);
        }
        public static void Write(string str)
        {
            write(str);
        }

        public static void Flush()
        {
            Log.Flush();
        }

        static void write(string format, string prefix, params Object[] prms)
        {
            // The prefix is joined to the format string itself, e.g. "Error: " + "{0} failed" with
            // one argument.
            Log.Write(prefix + format, prms);
        }
        static void write(string str)
        {
            Log.Write(str);
        }
    }
}
