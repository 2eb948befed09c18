/*
 * Static logging front end over Log: it prefixes messages with a severity tag, forwards them to
 * Log.Write, and mirrors each event Log raises to the optional OnMsg callback.
 */
using System;
using Notifier;
using Notifier.protocol;
using amazon.lib;
using System.Net.Sockets;
using System.Collections.Generic;
using ralveto;
using amazon.lib.WebStorage;
using amazon.lib.Notifier;
using Web;
using vim;
using amazon.lib.WebSocketWrap;
using System.Runtime.CompilerServices;
using System.Net.Mail;

namespace DorviLin
{
    public static class SLog
    {
        /// <summary>
        /// Runs once before SLog is first used, so OnMsg sees only messages raised after that;
        /// exceptions from the callback are swallowed so a failing handler cannot break logging.
        /// </summary>
        static SLog()
        {
            Log.writeLogEvent += (logMsg) =>
            {
                //duplicate message to callback
                try
                {
                    if (OnMsg != null)
                        OnMsg(logMsg);
                }
                catch { }
            };
        }

        public static Action<string> OnMsg;

        public static List<String> GetLog()
        {
            return Log.GetLog();
        }

        public static void Error(string format, params object[] prms)
        {
            write(format, "Error: ", prms);
        }
        /// <summary>
        /// Passes str as an argument rather than as the format, so braces inside str are not read
        /// as placeholders.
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
            write("{0}", "", str);
        }

        /// <summary>
        /// The prefix is prepended to the format, e.g. Error("x={0}", 5) becomes Log.Write("Error:
        /// x={0}", 5).
        /// </summary>
        private static void write(string format, string prefix, params object[] prms)
        {
            Log.Write(prefix + format, prms);
        }

        public static void Flush()
        {
            Log.Flush();
        }
    }
}
