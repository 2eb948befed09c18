/*
 * Counts iterations of a long operation and, only after it has run longer than progressTime
 * milliseconds, calls progressFunc with the current count at most about every 500 ms. It lets that
 * callback stop the loop. Call Init first, then Pulse once per item, then Done.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace ralveto
{
    //Вывод хода (progress)- деталей долгих операций в лог, если они превышают заданное время
    public class ProgressLongOps
    {
        public void Init(Stopwatch _sw, Func<int, string, bool> progressFunc, Func<string> writeLogFunc = null, int progressTime = 15000)
        {
            this.progressFunc = progressFunc;
            this.writeLogFunc = writeLogFunc;
            this.progressTime = progressTime;
            sw = _sw != null ? _sw : Stopwatch.StartNew();

            start_tm = sw.ElapsedMilliseconds;
            last_progress_tm = start_tm;
        }

        /// <summary>
        /// Records the name and item count but does not assign progressFunc, so Pulse's periodic
        /// calls and Done's final call reach only a progressFunc that was set earlier.
        /// </summary>
        public void Init(string name, Stopwatch _sw, int itemsCount, Func<string> writeLogFunc = null, int progressTime = 15000)
        {
            this.name = name;
            this.writeLogFunc = writeLogFunc;
            this.progressTime = progressTime;
            this.itemsCount = itemsCount;

            sw = _sw != null ? _sw : Stopwatch.StartNew();

            start_tm = sw.ElapsedMilliseconds;
            last_progress_tm = start_tm;
        }

        /// <summary>
        /// Returns false only when progressFunc returns true, which signals the caller to stop.
        /// Every other call counts one item and returns true.
        /// </summary>
        public bool Pulse()
        {
            if (showProgress == false)
            {
                // Calls writeLogFunc once, when the time limit is first crossed, and keeps its
                // text for Done. With the default 15000 ms and a 20-second run, this happens
                // around 15 seconds in.
                if (sw.ElapsedMilliseconds - start_tm > progressTime)
                {
                    showProgress = true;
                    if (writeLogFunc != null)
                        progress_info = writeLogFunc();
                }
            }
            else
            {
                if (sw.ElapsedMilliseconds - last_progress_tm > 500)
                {
                    last_progress_tm = sw.ElapsedMilliseconds;
                    if (progressFunc!=null)
                        if (progressFunc(current, null))
                            return false;
                }
            }
            current++;

            return true;
        }

        /// <summary>
        /// Does nothing unless writeLogFunc returned non-empty text. Otherwise it waits 300 ms and
        /// then passes that text to progressFunc with a count of 0.
        /// </summary>
        public void Done()
        {
            if (string.IsNullOrEmpty(progress_info) == false)
            {
                Thread.Sleep(300);
                progressFunc?.Invoke(0, progress_info);
            }
        }

        int progressTime;
        long start_tm;
        long last_progress_tm;
        Stopwatch sw;
        bool showProgress = false;
        string progress_info = null;
        int itemsCount;
        int current;
        Func<string> writeLogFunc;
        Func<int, string, bool> progressFunc;
        string name;
    }
}
