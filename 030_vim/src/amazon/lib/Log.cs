/*
 * Keeps an in-memory, line-numbered log and echoes each line to the console and to subscribers of
 * writeLogEvent. Every Write overload builds the indent plus the text in one shared StringBuilder
 * under stringBufferLock. WriteImpl then splits the message into lines and prefixes each with a
 * counter, thread id and time. The first 100 lines stay in logHeader for good, while later lines
 * go to a rolling list that is trimmed in blocks of 100. WriteError records each distinct error
 * with the lines written while logging it, and ClearErrors snapshots those records so
 * ExtractErrorInfo and FullLogLimited can pull them into a size-capped report. Separate counters
 * throttle repeated messages and gather warnings for an HTML page.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace amazon.lib
{
    public static class Log
    {
        public const char DELIM = '\xa0';
        /// <summary>
        /// Rolling body of the log once the header is full; WriteImpl keeps it between MaxLogSize
        /// and MaxLogSize + LogCleanSize entries. It doubles as the lock object for all access to
        /// stored lines.
        /// </summary>
        static readonly List<string> log = new List<string>();
        /// <summary>
        /// The first HeaderSize lines ever written; WriteImpl never trims it and Clear empties only
        /// log, so these lines persist.
        /// </summary>
        static readonly List<string> logHeader = new List<string>();
        /// <summary>
        /// Spaces put in front of every message, set through Indent and the PushIndent/PopIndent
        /// stack.
        /// </summary>
        static string indent = "";
        /// <summary>
        /// Running byte total fed by Write(int, ...) and Write1(int, ...); StartCounting and Clear
        /// reset it to 0, and WriteTotalSize prints only when it exceeds 1.
        /// </summary>
        static int bytes = 1;
        /// <summary>
        /// Position in log held for callers; WriteImpl shifts it down when old lines are dropped,
        /// so it keeps pointing at the same text.
        /// </summary>
        static int lineMarker;
        /// <summary>
        /// Sequence number shown in each header; it advances once per message, so all pieces of a
        /// multi-line message share one number.
        /// </summary>
        static int totalLines;
        /// <summary>
        /// Day of month of the last written line; 0 means nothing written yet, and a change makes
        /// WriteImpl emit a date line first.
        /// </summary>
        static int last_day;
        /// <summary>
        /// Time base for WriteTotalSize, restarted by StartCounting and Clear.
        /// </summary>
        static Stopwatch StopWatch = Stopwatch.StartNew();
        public static bool Enabled = true;
        public static bool MuteConsoleWrite = false;
        /// <summary>
        /// Shared by every Write overload and WriteTotalSize; only touched while holding
        /// stringBufferLock.
        /// </summary>
        private static readonly StringBuilder StringBuffer = new StringBuilder(1024);
        static readonly object stringBufferLock = new object();
        /// <summary>
        /// Reused per line inside WriteImpl, which holds lock(log) while using it.
        /// </summary>
        private static readonly StringBuilder logLineSB = new StringBuilder();
        const int HeaderSize = 100;             // initailly logger has 100-lines header which will not be cleaned up
        const int MaxLogSize = 2000;            // this defines max size of log in memory
        const int LogCleanSize = 100;           // log will be cleaned by this size when hitting MaxLogSize
        public static int LineMarker { get => lineMarker; set => lineMarker = value; }
        /// <summary>
        /// Copies the header and then the rolling lines into a new list under the log lock, so
        /// callers can iterate the result without holding it.
        /// </summary>
        public static List<string> GetLog()
        {
            lock (log)
            {
                var lines = new List<string>(logHeader);
                lines.AddRange(log);
                return lines;
            }
        }

        /// <summary>
        /// Lazily yields header lines, then rolling lines, by index and re-reads each Count on
        /// every step; it takes no lock itself, and FullLogLimited calls it while holding
        /// lock(log).
        /// </summary>
        public static IEnumerable<string> GetLogEnumerator(int start_count)
        {
            int c_header = 0, c = 0;
            while (true)
            {
                if (c_header < logHeader.Count) yield return logHeader[c_header++];
                else if (c < log.Count) yield return log[c++];
                else yield break;
            }
        }


        public delegate void FlushLogEventHandler();
        public static event FlushLogEventHandler flushLogEvent;
        /// <summary>
        /// Raises flushLogEvent under stringBufferLock, so a flush cannot interleave with a message
        /// being composed; exceptions from handlers are swallowed.
        /// </summary>
        public static void Flush()
        {
            if (!Enabled) return;
            lock (stringBufferLock)
            {
                if(flushLogEvent != null)
                {
                    try
                    {
                        flushLogEvent();
                    }
                    catch
                    {
                        // do not log
                    }
                }
            }
        }

        /// <summary>
        /// Calls are removed at compile time unless DEBUG is defined, so in other builds the
        /// arguments are not even evaluated.
        /// </summary>
        [Conditional("DEBUG")]
        public static void DebugWrite(string format, params object[] prms) { Write(format, prms); }

        public delegate void WriteLogEventHandler(string str);
        /// <summary>
        /// Receives each finished line after the console; WriteError subscribes to it for a moment
        /// to capture the lines of an error.
        /// </summary>
        public static event WriteLogEventHandler writeLogEvent;
        /// <summary>
        /// Text is appended as is, not used as a format string, so braces in it need no escaping.
        /// </summary>
        public static void Write(string text)
        {
            if (!Enabled) return;
            lock (stringBufferLock)
            {
                StringBuffer.Clear().Append(indent).Append(text);
                WriteImpl(StringBuffer.ToString());
            }
        }
        public static void Write(ralveto.Utils.GlobalConfig.LogFlag flags, string text)
        {
            if (ralveto.Utils.GlobalConfig.HasLogFlags(flags)) Write(text);
        }
        public static void Write(ralveto.Utils.GlobalConfig.LogFlag flags, string format, params object[] prms)
        {
            if (ralveto.Utils.GlobalConfig.HasLogFlags(flags)) Write(format, prms);
        }
        /// <summary>
        /// Arguments go through AppendFormat; a format that does not match prms throws
        /// FormatException out of this call.
        /// </summary>
        public static void Write(string format, params object[] prms)
        {
            if (!Enabled) return;
            lock (stringBufferLock)
            {
                StringBuffer.Clear().Append(indent);
                StringBuffer.AppendFormat(format, prms);
                WriteImpl(StringBuffer.ToString());
            }
        }
        /// <summary>
        /// Sends one finished line to the console, unless it is muted, and then to writeLogEvent.
        /// The two are wrapped separately, so a console failure does not keep the event from being
        /// raised.
        /// </summary>
        static void doWriteStr(string str)
        {
            if (!MuteConsoleWrite)
            {
                try
                {
                    Console.WriteLine(str);
                }
                catch { }
            }
            if (writeLogEvent != null)
                try
                {
                    writeLogEvent.Invoke(str);
                }
                catch { }
        }

        /// <summary>
        /// When writing a log so that the log viewer can continue writing to the log (mainly carriage returns).
        /// The line should end with this string.
        /// </summary>
        public static string ViewerToAmazonLibSuffix { get; set; } = null;

        /// <summary>
        /// Stores and emits one message as one or more lines, all under lock(log). The message is
        /// split on "\n" and Environment.NewLine. The first piece gets a header such as "    7:
        /// tid:  5: 12:03:04.567 : ", and each later piece gets blanks of the same width, so "a\nb"
        /// becomes two entries with "b" lined up under "a".
        /// </summary>
        private static void WriteImpl(string str)
        {
            lock (log)
            {
                // count \n to count lines
                string[] linesX = str.Split(new string[] { "\n", Environment.NewLine }, StringSplitOptions.None);
                // Tested on the whole message before splitting. When true, the suffix is appended
                // to every piece after it has been stored, so only the console and event copies
                // gain it.
                bool hasViewerToAmazonLibSuffix = ViewerToAmazonLibSuffix != null && str.EndsWith(ViewerToAmazonLibSuffix);
                string line_header = str = string.Format("{0,5}: tid:{1,3}: {2} : ", totalLines++, Thread.CurrentThread.ManagedThreadId, ralveto.Utils.TryGetDate("HH:mm:ss.fff"));
                for (int i = 0; i < linesX.Length; i++)
                {
                    logLineSB.Clear();
                    // From the second piece on, blanks replace the header; indent.Length is added
                    // because only the first piece starts with the indent, which keeps
                    // continuation lines aligned with its text.
                    if (i == 1) line_header = new string(' ', line_header.Length + indent.Length);
                    logLineSB.Append(line_header);
                    logLineSB.Append(linesX[i]);

                    // Until 100 lines have been stored, every piece goes into the permanent
                    // header.
                    if (logHeader.Count < HeaderSize) logHeader.Add(logLineSB.ToString());
                    else
                    {
                        // Trim example: when log holds 2100 lines, the oldest 100 are removed,
                        // leaving 2000 before the add, so memory stays between 2000 and 2100
                        // rolling lines.
                        if (log.Count >= MaxLogSize + LogCleanSize)
                        {
                            log.RemoveRange(0, LogCleanSize);
                            // Keeps the marker on the same text after trimming; 150 becomes 50,
                            // and 30 becomes 0 because its line was removed.
                            if (lineMarker > 0)
                            {
                                lineMarker -= LogCleanSize;
                                if (lineMarker < 0) lineMarker = 0;
                            }
                        }
                        log.Add(logLineSB.ToString());
                    }
                    // getting new day
                    var day = DateTime.Now.Day;
                    // The first line only sets last_day. After that, a new day of month writes a
                    // date line to the console and subscribers, not into the stored log.
                    if (last_day == 0) last_day = day;
                    else if (last_day != day)
                    {
                        last_day = day;
                        doWriteStr(ralveto.Utils.TryGetDate("yyyy:MM:dd"));
                    }

                    // writing to console (to get it on amazon.java jveiwer)
                    if (hasViewerToAmazonLibSuffix) logLineSB.Append(ViewerToAmazonLibSuffix);
                    // Still inside lock(log), so lines reach the console and subscribers in the
                    // same order in which they were stored.
                    doWriteStr(logLineSB.ToString());
                }
            }

        }
        /// <summary>
        /// Logs the message, then " : " and a readable size from appendSizeString, and adds
        /// num_bytes to the total that WriteTotalSize reports.
        /// </summary>
        public static void Write(int num_bytes, string format, params object[] prms)
        {
            if (!Enabled) return;
            lock (stringBufferLock)
            {
                StringBuffer.Clear().Append(indent);
                StringBuffer.AppendFormat(format, prms);
                StringBuffer.Append(ErrorTextDelim);

                appendSizeString(StringBuffer, num_bytes);
                bytes += num_bytes;
                WriteImpl(StringBuffer.ToString());
            }
        }
        /// <summary>
        /// Verbosity gate for Write1; at the default of 0, Write1 output is dropped.
        /// </summary>
        internal static int Level { get; set; } = 0;
        public static void Write1(string format, params object[] prms)
        {
            if (!Enabled) return;
            if (Level >= 1) Write(format, prms);
        }
        /// <summary>
        /// Below level 1 nothing is written, but the bytes are still added, so the total from
        /// WriteTotalSize includes transfers that were never logged.
        /// </summary>
        internal static void Write1(int num_bytes, string format, params object[] prms)
        {
            if (!Enabled) return;
            if (Level >= 1) Write(num_bytes, format, prms);
            else bytes += num_bytes;
        }


        /// <summary>
        /// Appends a size with a unit chosen by magnitude and returns the whole builder's text, not
        /// just the size. For example, 300 gives "300 B", 2048 gives "2 KB", 5000 gives "4.88 KB",
        /// 20000 gives "19 KB" through integer division, and 3145728 gives "3 MB". The decimal
        /// separator follows the current culture, and a null builder is replaced by a new one.
        /// </summary>
        public static string appendSizeString(StringBuilder stringBuffer, long n)
        {
            if (stringBuffer == null) stringBuffer = new StringBuilder();
            if (n < 500) { stringBuffer.Append(n); stringBuffer.Append(" B"); }
            else if (n < 10 * 1024) stringBuffer.AppendFormat("{0:0.##} KB", 1.0f * n / 1024);
            else if (n < 1024 * 1024) { stringBuffer.Append(n / 1024); stringBuffer.Append(" KB"); }
            else stringBuffer.AppendFormat("{0:0.##} MB", 1.0f * n / (1024 * 1024));
            return stringBuffer.ToString();
        }
        public static void StartCounting()
        {
            bytes = 0;
            StopWatch = Stopwatch.StartNew();
        }
        /// <summary>
        /// Reports the total since StartCounting; for example, 2048 bytes after 1500 ms prints
        /// "total : 2 KB. Time elapsed : 1.5 sec".
        /// </summary>
        public static void WriteTotalSize()
        {
            if (!Enabled) return;
            if (bytes > 1)
            {
                lock (stringBufferLock)
                {
                    StringBuffer.Clear().Append(indent).Append("total : ");
                    appendSizeString(StringBuffer, bytes);
                    StringBuffer.AppendFormat(". Time elapsed : {0:f1} sec", 1.0f * StopWatch.ElapsedMilliseconds / 1000);
                    WriteImpl(StringBuffer.ToString());
                }
            }
        }
        /// <summary>
        /// Setting it rebuilds indent as that many spaces; a negative value throws from the string
        /// constructor.
        /// </summary>
        internal static int Indent { get => indent.Length; set => indent = new string(' ', value); }

        /// <summary>
        /// Stack of earlier indent widths so that PopIndent can restore them.
        /// </summary>
        private static List<int> indents = new List<int>();
        private static object locker = new object();  // for indentiation

        /// <summary>
        /// Record for one distinct error: how often it occurred, LogLineCount when it was first
        /// seen, and the lines captured while it was first logged.
        /// </summary>
        struct ErrorInfo
        {
            public int count;
            public int startLine;
            public List<string> info;
        }

        /// <summary>
        /// Meant for a using block: everything written inside it is indented by 2 more spaces, and
        /// the old width returns on Dispose.
        /// </summary>
        public class ScopedIndent : IDisposable
        {
            public ScopedIndent()
            {
                lock (locker) Log.PushIndent();
            }

            public void Dispose()
            {
                lock (locker) Log.PopIndent();
            }
        }

        /// <summary>
        /// Saves the current width and widens it; from 4 with the default i the width becomes 6,
        /// and PopIndent brings it back to 4.
        /// </summary>
        public static void PushIndent(int i = 2)
        {
            lock (locker)
            {
                indents.Add(Indent);
                Indent += i;
            }
        }

        /// <summary>
        /// A pop with an empty stack is ignored, so extra pops leave the indent unchanged.
        /// </summary>
        public static void PopIndent()
        {
            if (indents.Count == 0) return;
            lock (locker)
            {
                Indent = indents[indents.Count - 1];
                indents.RemoveAt(indents.Count - 1);
            }
        }

        /// <summary>
        /// Empties only the rolling part; logHeader, totalLines, lineMarker, errors and warnings
        /// stay as they are.
        /// </summary>
        public static void Clear()
        {
            bytes = 0;
            lock (log) log.Clear();
            StopWatch.Reset();
            StopWatch.Start();
        }

        public static int LogLineCount => log.Count + logHeader.Count;
        public static string FullLog(int startLine = 0)
        {
            StringBuilder sb = new StringBuilder();
            FullLog(sb, startLine);
            return sb.ToString();
        }
        /// <summary>
        /// Appends stored lines from startLine, counted across the header and then the rolling
        /// part, each followed by a newline. A startLine past the count returns with no output, and
        /// one equal to it appends nothing. With a null sb the text goes into a local builder that
        /// the caller never sees. An exception is formatted inside the lock and written after it.
        /// </summary>
        public static void FullLog(StringBuilder sb, int startLine = 0)
        {
            if (sb == null) sb = new StringBuilder();
            string errMsg = null;
            lock (log)
            {
                if (log.Count + logHeader.Count < startLine) return;
                var fullLog = GetLog();
                try
                {
                    var log1 = startLine == 0 ? fullLog : fullLog.GetRange(startLine, fullLog.Count - startLine);
                    foreach (var ln in log1)
                    {
                        sb.AppendLine(ln);
                    }
                }
                catch (Exception e)
                {
                    errMsg = string.Format("FullLog.Exception: startLine {0}, fullLog.Count {1} err: {2}", startLine, fullLog.Count, e);
                }
            }
            if (errMsg != null) Write(errMsg);
        }

        /// <summary>
        /// Looks up the errors named in importantText and appends, for each one found in the
        /// snapshot taken by ClearErrors, its captured lines followed by a "........." separator;
        /// any exception is swallowed.
        /// </summary>
        public static void AppendImportanceLines(System.Text.StringBuilder body, string importantText)
        {
            try
            {
                List<ErrorInfo> info = ExtractErrorInfo(importantText);
                foreach (var pair in info)
                {
                    foreach (var ln in pair.info)
                    {
                        body.AppendLine(ln);
                    }
                    body.AppendLine(".........");
                }
            }
            catch { }
        }
        /// <summary>
        /// Writes the log into sb and tries to keep it near maxLogSize characters. If the header
        /// and rolling lines together are shorter than the limit, all of them are copied, stopping
        /// once sb reaches the limit. Otherwise it writes the whole header, then the captured lines
        /// of each error named in importantText, and then the newest rolling lines.
        /// </summary>
        public static void FullLogLimited(StringBuilder sb, int maxLogSize, string importantText, int startLine = 0)
        {
            if (sb == null) sb = new StringBuilder();
            string errMsg = null;
            lock (log)
            {
                if (log.Count + logHeader.Count < startLine) return;
                List<ErrorInfo> info = ExtractErrorInfo(importantText);
                try
                {
                    int logSize = 0;
                    foreach (var ln in GetLogEnumerator(startLine))
                    {
                        logSize += ln.Length;
                    }
                    // The sum counts characters without newlines, while sb.Length also includes
                    // anything the caller put in sb beforehand.
                    if (logSize < maxLogSize)
                    {
                        foreach (var ln in GetLogEnumerator(startLine))
                        {
                            if (sb.Length < maxLogSize) sb.AppendLine(ln);
                        }
                    }
                    else
                    {
                        // Writing a header includeing errors and the last part of the log
                        // Header
                        foreach (var ln in logHeader)
                        {
                            sb.AppendLine(ln);
                        }
                        // Error info
                        foreach (var errorInfo in info)
                        {
                            int start = errorInfo.startLine;
                            sb.AppendLine(".........");
                            // Do not include overlapping with header
                            foreach (var ln in errorInfo.info)
                            {
                                // An error's lines are written only when it was first seen after
                                // the header had filled; start is the same value for all of its
                                // lines.
                                if (start > logHeader.Count) sb.AppendLine(ln);
                            }
                        }
                        sb.AppendLine(".........");
                        // log part
                        int numCharsToWrite = sb.Length;
                        int l;
                        // Counts backwards from the newest line. Example: sb at 900 with a limit
                        // of 1000 and newest lines of 50 and 80 chars reaches 1030 after two lines
                        // with l at Count-3, and the copy below starts at l, so three lines are
                        // written.
                        for (l = log.Count - 1; numCharsToWrite < maxLogSize && l >= 0; l--)
                        {
                            numCharsToWrite += log[l].Length;
                        }
                        for (l = Math.Max(l, 0); l < log.Count; l++)
                        {
                            sb.AppendLine(log[l]);
                        }
                    }
                }
                catch (Exception e)
                {
                    errMsg = string.Format("FullLog.Exception: startLine {0}, fullLog.Count {1} err: {2}", startLine, "n/a", e);
                }
            }
            if (errMsg != null) Write(errMsg);
        }

        /// <summary>
        /// Same as the overload below, with a limit of 10 occurrences.
        /// </summary>
        public static bool WriteOnce(string format, params object[] prms) { return WriteOnce(10, format, prms); }
        /// <summary>
        /// Throttles by the format string, so calls with different arguments count as one message;
        /// returns whether anything was written.
        /// </summary>
        public static bool WriteOnce(int n_repeats, string format, params object[] prms)
        {
            return WriteWarningOnce(false, n_repeats, format, prms);
        }
        private struct RepInfo
        {
            public int n;
            public int max_n;
        }
        /// <summary>
        /// With n_repeats 3, calls 1 and 2 write normally and call 3 writes with " .... " appended.
        /// Calls 4 and later write nothing and only raise the count that FlushRepeats reports.
        /// max_n is fixed by the first call for each format.
        /// </summary>
        private static bool WriteWarningOnce(bool warn, int n_repeats, string format, params object[] prms)
        {
            RepInfo ri;
            if (repeats.TryGetValue(format, out ri))
            {
                ri.n++;
                repeats[format] = ri;
            }
            else
            {
                ri.n = 1;
                ri.max_n = n_repeats;
                repeats.TryAdd(format, ri);
            }
            if (ri.n < n_repeats)
            {
                // Without arguments it goes through Write(text), so braces are not read as format
                // items.
                if (prms == null || prms.Length == 0) Write(format);
                else Write(format, prms);
                return true;
            }
            else if (ri.n == n_repeats)
            {
                if (prms == null || prms.Length == 0) Write(format + " .... ");
                else Write(format + " .... ", prms);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Print if any repeats that was not printed before.
        /// </summary>
        /// <param name="key">Key to print, or all the keys if null</param>
        public static void FlushRepeats(string key = null)
        {
            // Only formats seen more than their limit get a summary such as "x : 12 repeats". The
            // all-keys path then forgets every counter, while a single key is removed only when it
            // was summarized, so a key at or under its limit keeps counting.
            if (key == null)
            {
                foreach (var pair in repeats)
                {
                    if (pair.Value.n > pair.Value.max_n) 
                        Write("{0} : {1} repeats", pair.Key, pair.Value.n);
                }
                repeats.Clear();
            }
            else
            {
                if (repeats.TryGetValue(key, out var repInfo))
                {
                    if (repInfo.n > repInfo.max_n)
                    {
                        Write("{0} : {1} repeats", key, repInfo.n);
                        repeats.TryRemove(key, out var _);
                    }
                }
            }
        }

        public static void ClearRepeats()
        {
            repeats.Clear();
        }

        const int maxWarnings = 50;     // max warnings to collect
        public static int NumWarnings => warnings.Count;
        /// <summary>
        /// Occurrence counters keyed by the format or warning text itself.
        /// </summary>
        private static readonly ConcurrentDictionary<string, RepInfo> repeats = new ConcurrentDictionary<string, RepInfo>();
        /// <summary>
        /// Distinct warning texts, collected until maxWarnings of them are held.
        /// </summary>
        private static readonly Dictionary<string, int> warnings = new Dictionary<string, int>();
        /// <summary>
        /// Counts every Warning and WarningOnce call, including duplicates and calls past the cap.
        /// </summary>
        static int totalWarnings = 0;
        /// <summary>
        /// Always writes the text; it is added to the set only while fewer than 50 distinct texts
        /// are stored.
        /// </summary>
        public static void Warning(string text)
        {
            totalWarnings++;
            Write(text);
            if (warnings.Count < maxWarnings)
            {
                lock (warnings)
                    if (!warnings.TryGetValue(text, out _))
                        warnings.Add(text, 0);
            }
        }
        /// <summary>
        /// Once 50 distinct warnings are held, returns false without writing, even for texts
        /// already known. Otherwise it throttles by text through WriteWarningOnce.
        /// </summary>
        public static bool WarningOnce(int n_repeats, string text)
        {
            totalWarnings++;
            if (warnings.Count < maxWarnings)
            {
                lock (warnings)
                    if (!warnings.TryGetValue(text, out _))
                        warnings.Add(text, 0);
                return WriteWarningOnce(true, n_repeats, text);
            }
            return false;
        }
        /// <summary>
        /// When GlobalConfig allows it, writes each distinct warning and the total count into a
        /// temporary .html file and opens it with Process.Start; any failure is swallowed.
        /// </summary>
        public static void ShowWarnings()
        {
            if (warnings.Count == 0) return;
            if (!ralveto.Utils.GlobalConfig.ShowWarningInBrowser) return;
            try
            {

                string temp_log_file = System.IO.Path.ChangeExtension(System.IO.Path.GetTempFileName(), "html");
                using (StreamWriter sw = new StreamWriter(temp_log_file))
                {
                    sw.WriteLine("<body>");
                    foreach (var warning in warnings)
                    {
                        sw.WriteLine(warning.Key + "<br>");
                    }
                    sw.WriteLine("<br>");
                    sw.WriteLine("Total warnings : " + totalWarnings + "<br>");
                    sw.WriteLine("</body>");
                }
                System.Diagnostics.Process.Start(temp_log_file);
            }
            catch { }
        }
        /// <summary>
        /// Errors since the last ClearErrors, keyed by the text from PrepareErrorMessage.
        /// </summary>
        private static readonly Dictionary<string, ErrorInfo> errorList = new Dictionary<string, ErrorInfo>();
        /// <summary>
        /// Copy made by ClearErrors and read by ExtractErrorInfo, so error details stay reachable
        /// after the live list is cleared.
        /// </summary>
        private static Dictionary<string, ErrorInfo> bugReportErrorList = new Dictionary<string, ErrorInfo>();
        private static readonly object bugReportErrorListLocker = new object();

        /// <summary>
        /// The snapshot is a new dictionary, but its entries refer to the same captured line lists.
        /// Repeat counters are not reset here.
        /// </summary>
        public static void ClearErrors()
        {
            lock (bugReportErrorListLocker) // getting errorList for bugreporter (assume the bugreporter will be sent after this ClearErrors() call
            {
                bugReportErrorList = new Dictionary<string, ErrorInfo>(errorList);
            }

            errorList.Clear();
            warnings.Clear();
            totalWarnings = 0;
        }
        public static bool HasErrors => errorList.Count > 0;
        const string ErrorTextDelim = " : ";
        /// <summary>
        /// Emits "Errors:" and then one "key : count" line per error; ExtractErrorInfo later
        /// rebuilds the keys from lines of this form.
        /// </summary>
        public static void GetErrorsString(StringBuilder sb)
        {
            if (!HasErrors) return;
            sb.AppendLine("Errors:");
            foreach (var pair in errorList)
            {
                string funcName = pair.Key;
                int err = pair.Value.count;
                sb.AppendFormat("{0}{1}{2}{3}", funcName, ErrorTextDelim, err, Environment.NewLine);
            }
        }

        /// <summary>
        /// Skips the first line, which is the "Errors:" heading in GetErrorsString output, splits
        /// each remaining line on " : " and looks up the first two parts joined again. For example,
        /// "'Load' : System.IO.IOException: disk : 2" yields the key "'Load' :
        /// System.IO.IOException: disk".
        /// </summary>
        private static List<ErrorInfo> ExtractErrorInfo(string body)
        {
            string[] lines = body.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            List<ErrorInfo> info = new List<ErrorInfo>();
            string[] words_sep = new string[] { ErrorTextDelim };
            lock (bugReportErrorListLocker)
            {
                for (int i = 1; i < lines.Length; i++)
                {
                    string line = lines[i];
                    //Note: this might break (due to ErrorTextDelim in the log)
                    string[] words = line.Split(words_sep, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length > 1)
                    {
                        if (bugReportErrorList.TryGetValue(words[0] + ErrorTextDelim + words[1], out var errorInfo))
                        {
                            info.Add(errorInfo);
                        }
                    }
                }
            }
            return info;
        }
        /// <summary>
        /// Returns the type name alone when the message is empty, otherwise "Type: message"; a null
        /// exception gives an empty string.
        /// </summary>
        private static string ExceptionMessage(Exception e)
        {
            if (e == null) return "";
            string msg = e.Message;

            string err_msg = string.IsNullOrEmpty(msg) ? (e.GetType().ToString()) : (e.GetType() + ": " + msg);
            return err_msg;
        }
        /// get an additional exception info from an exception
        private static string ExceptionExtString(Exception e)
        {
            // Inner-exception text, then the stack trace, joined by a newline when both are
            // present; empty when neither is.
            string ret = "";
            if (e.InnerException != null)
            {
                ret += " ---> " + e.InnerException;
            }
            var st = e.StackTrace;
            if (st != null)
            {
                if (ret.Length > 0) ret += Environment.NewLine;
                ret += st;
            }
            return ret;
        }

        /// <summary>
        /// Returns the errorList key and the full text to log. With an exception the key is "'func'
        /// : Type: message", and the text is "ERROR at " plus the key, a newline and the inner
        /// exception and stack. Without one the key is just "'func'". The key leaves out the stack,
        /// so the same failure reached through different call paths counts as one entry.
        /// </summary>
        private static (string,string) PrepareErrorMessage(string funcName, Exception e)
        {
            string err, return_msg;
            if (e != null)
            {
                err = ExceptionMessage(e);

                err = "'" + funcName + "' : " + err; // this(or something like it) should be always added - for repeat removal
                string extErr = ExceptionExtString(e);
                return_msg = "ERROR at " + err + Environment.NewLine + extErr;
            }
            else
            {
                err = "'" + funcName + "'";
                return_msg = "ERROR at " + err;
            }
            return (err, return_msg);
        }
        /// <summary>
        /// Logs like WriteError but records nothing in errorList.
        /// </summary>
        public static void WriteException(string funcName, Exception e)
        {
            var (_, return_msg) = PrepareErrorMessage(funcName, e);
            Write(return_msg);
        }
        /// <summary>
        /// Logs the error and records it. While fewer than 100 distinct errors are held, a fresh
        /// list is subscribed to writeLogEvent during the Write, so every line emitted meanwhile,
        /// from any thread, is captured. A known error only has its count raised and keeps its
        /// first lines and start line.
        /// </summary>
        public static void WriteError(string funcName, Exception e)
        {

            List<string> info = null;
            int startLine = LogLineCount;
            bool addInfo = errorList.Count < 100;

            // adding itermediate log
            if (addInfo)
            {
                info = new List<string>();
                // Every line passed to doWriteStr, including any date line, is added to info.
                writeLogEvent += info.Add;
            }

            string err = null;
            try
            {
                var (error, return_msg) = PrepareErrorMessage(funcName, e);
                err = error; // to make it mutlti-thread friendly
                Write(return_msg);
            }
            finally // using finally to get intermediateInfo before it is destroyed
            {

                // add info
                if (addInfo)
                {
                    // Done in finally so the temporary list stops receiving lines even when Write
                    // throws.
                    writeLogEvent -= info.Add;
                    lock (errorList)
                    {
                        ErrorInfo errInfo;
                        // A new entry starts with count 0, which the next line raises to 1.
                        if (!errorList.TryGetValue(err, out errInfo))
                            errInfo = new ErrorInfo { info = info, startLine = startLine };
                        errInfo.count++;


                        errorList[err] = errInfo;
                    }
                }
            }

        }

        /// <summary>
        /// Turns logging off until the returned object is disposed; disposing sets Enabled back to
        /// true.
        /// </summary>
        public static IDisposable DisableInScope() => new LogDisabler();
        class LogDisabler : IDisposable
        {
            public LogDisabler() { Enabled = false; }
            public void Dispose() { Enabled = true; }
        }

        /// <summary>
        /// Writes the current stack; with a label, new StackTrace(1) skips this method's own frame
        /// and the text is prefixed with "label:".
        /// </summary>
        public static void StackTrace(string label = "") =>
            Write(string.IsNullOrEmpty(label) ? 
                new StackTrace().ToString() : 
                label + ":\n" + new StackTrace(1));
    }
}
