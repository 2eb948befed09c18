/*
 * Reports export progress and cancellation through a ProgressAsyncInterface, then delivers the
 * final result as serialized ExportArgs bytes. The constructor subscribes a listener so isCanceled
 * follows cancel requests. Step throttles what is pushed to the interface and returns the cancel
 * state; PerformStep, SetInfo and updateCommitSceneMsg all go through Step. End closes the run: it
 * sends the answer, may file a bug report, unsubscribes the listener and asks the owner to exit.
 */
using amazon.lib;
using System;
using System.Diagnostics;
using System.Threading;
using ralveto;
using vim;
using LocResources;

namespace Evvirel
{
    public class ProgressBar
    {
        public int m_elements_count;
        public int m_current_element;
        protected Action<byte[]> answer;
        protected ProgressAsyncInterface progressa;
        protected Action listener;
        private IProgressBarHolder progressOwner;

        public bool isCanceled { get; set; }
        public ProgressAsyncInterface ProgressAsync => progressa;
        
        /// <summary>
        /// Registered in the constructor as the cancel request listener, so isCanceled is refreshed
        /// even between Step calls.
        /// </summary>
        private void cancelListener()
        {
            isCanceled = progressa.isCancelRequest();
            if (isCanceled)
                DorviLin.SLog.Write("Cancelling...");
        }
        public int Value
        {
            get
            {
                return m_current_element;
            }
            set
            {
                m_current_element = value;
            }
        }

        public int Maximum
        {
            get
            {
                return m_elements_count;
            }
            set
            {
                m_elements_count = value;
            }
        }

        public virtual bool PerformStep(string info)
        {
            // Counts the step, then reports the fraction done: with Maximum 4 the third call sends
            // 0.75. With Maximum zero or below, 0 is sent instead of dividing.
            m_current_element++;
            if (m_elements_count > 0)
                return Step((float)m_current_element / m_elements_count, info);
            return Step(0, info);
        }
        readonly Stopwatch textSW = new Stopwatch();
        long intervalMs = 200; // not more often .2s
        /// <summary>
        /// Last value pushed. Starting at -1 makes any first value differ by at least 0.01, so it
        /// is always sent.
        /// </summary>
        float prev_progress = -1;

        public ProgressBar(IProgressBarHolder owner, Action<byte[]> answer, ProgressAsyncInterface progressa)
        {
            progressOwner = owner;
            this.answer = answer;
            this.progressa = progressa;
            // Kept in a field so End can remove the same delegate registered here.
            listener = cancelListener;
            progressa.AddCancelRequestListener(listener);
            textSW.Restart();
        }

        public virtual float Current => progressa.Get(); // 0..1

        public virtual void Begin(string initInfo)
        {
            progressa.set(0, initInfo);
        }

        public virtual bool Step(float progress, string progressInfo)
        {
            bool changed = false;
            // A negative progress keeps the bar at its current value and only changes the text;
            // the update is forced so the new text always shows.
            if (progress < 0)
            {
                progress = Current;// make infinite running progress bar
                changed = true;
            }

            // Otherwise a value is pushed only if it moved by at least 0.01 or 200 ms have passed
            // since the timer last restarted. For example, after pushing 0.50, a call with 0.505
            // 50 ms later is dropped, while 0.52 is sent.
            bool forceUpdate = (Math.Abs(prev_progress - progress) >= 0.01);
            if (changed || (textSW.ElapsedMilliseconds >= intervalMs))
            {
                textSW.Restart();
                forceUpdate = true;
            }
            if (forceUpdate)
            {
                prev_progress = progress;
                progressa.set(progress, progressInfo);
            }
            // Polled on every call, even when nothing was pushed, so callers can stop promptly.
            isCanceled = progressa.isCancelRequest();
            return isCanceled;
        }

        public virtual void End(amazon.lib.ResultInfo res, string cadNameForBugReport = null)
        {
            Log.Write("OnExportEnd res:[{0}] canceled:[{1}]", res.ToString(), progressa.isCancelRequest());
            // A bug report is sent only when a CAD name is given, the result failed and no cancel
            // was requested. It runs on the thread pool, and any error from it is swallowed.
            if (cadNameForBugReport != null && !res.IsSucceeded && !progressa.isCancelRequest())
            {
                // create report asynchronously so the answer below happened faster
                System.Threading.ThreadPool.QueueUserWorkItem((_state) =>
                {
                    try
                    {
                        string logTxt = Log.FullLog(0);

                        string devId = ralveto.Utils.GlobalConfig.DeviceId;
                        ExceptionSubmit.Send(cadNameForBugReport + ": Export failed", logTxt, "", "", devId, false);
                    }
                    catch { }
                });
            }
            // Result code is 0 on success, 4 when a cancel was requested, and otherwise the
            // numeric res of the ResultInfo.
            answer(ExportArgs.SerializeToBytes(new ExportArgs()
            {
                res = res.IsOk ? 0 : (progressa.isCancelRequest() ? 4 : (int)res.res),
                error_message = res.info, user_message = res.user_info

            }));
            progressOwner.exportProgress = null;
            // The null check keeps a repeated End from removing the listener twice.
            if (listener != null)
            {
                progressa.RemCancelRequestListener(listener);
                listener = null;
            }
            progressOwner.ExitApp(res.IsOk);
        }

        public virtual string GetInfo()
        {
            string info;
            progressa.Get(out info);
            return info;
        }
        public void SetInfo(string info)
        {
            // Changes only the text: -1 makes Step keep the current value and force the update.
            Step(-1, info);
        }

        string CommitScenesMsg
        {
            get
            {
                // The localized text is read on first use and then cached.
                if (commitScenesMsg == null)
                    commitScenesMsg = LocResources.Resources.CommittingScenes;
                return commitScenesMsg;
            }
        }
        string commitScenesMsg=null;

        string prevMsg;
        /// <summary>
        /// Advances the bar by inc from its current value and shows the committing text plus str.
        /// When str is null, the last non-null str is reused, so callers can bump progress without
        /// repeating the detail.
        /// </summary>
        public void updateCommitSceneMsg(float inc, string str)
        {
            var msg = CommitScenesMsg;
            Step(Current + inc, str != null ? msg + " " + str : msg + " " + prevMsg);
            if (str != null)
                prevMsg = str;

        }
    }
}
