/*
 * Reports export progress through the asynchronous progress interface, throttles how often it is
 * pushed, tracks cancel requests and sends the final export result. The constructor registers a
 * cancel listener, so cancellation can come from that listener or from Step, which also polls it
 * on every call. PerformStep, SetInfo and updateCommitSceneMsg all go through Step. Step pushes a
 * new value only when progress moved by at least 0.01, when 200 ms have passed, or when forced.
 * End must be the last call: it serializes the result through the answer callback, unregisters the
 * listener, clears the holder's reference and asks the holder to exit.
 */
using System;
using amazon.lib;
using DorviLin;

namespace Evvirel
{

    /// <summary>
    /// Owner of the progress bar; End sets its exportProgress to null and then calls ExitApp with
    /// whether the result was OK.
    /// </summary>
    public interface IProgressBarHolder
    {
        ProgressBar exportProgress { get; set; }

        void ExitApp(bool isOk);
    }

    /// <summary>
    /// Progress bar 
    /// </summary>
    public class ProgressBar
    {
        /// <summary>
        /// Denominator for PerformStep; when it is 0 or less, every step reports progress 0 instead
        /// of dividing.
        /// </summary>
        public int m_elements_count = 0; // total elements count to be processed

        public int m_current_element = 0;

        /// <summary>
        /// Set both by the cancel listener and after every Step, so exporters can poll it between
        /// objects without calling the progress interface.
        /// </summary>
        public bool isCanceled
        {
            get;
            set;
        }

        protected Action<byte[]> answer;
        protected ralveto.ProgressAsyncInterface progressa;

        /// <summary>
        /// Cancel request listener
        /// </summary>
        protected Action listener;

        public ralveto.ProgressAsyncInterface ProgressAsync
        {
            get => progressa;
        }

        private IProgressBarHolder progressOwner;

        /// <summary>
        /// Listener callback
        /// </summary>
        private void cancelListener()
        {
            // Runs when the progress interface signals a cancel request; it reads the flag back
            // instead of setting it to true, so isCanceled matches the interface's state.
            isCanceled = progressa.isCancelRequest();
            if (isCanceled)
            {
                DorviLin.SLog.Write("Cancelling...");
            }
        }

        public int Value
        {
            get => m_current_element;
            set => m_current_element = value;
        }
        public int Maximum
        {
            get => m_elements_count;

            set => m_elements_count = value;
        }

        /// <summary>
        /// Do one step in progress 
        /// </summary>
        /// <param name="info"> Show info message</param>
        /// <returns> Is stop the process</returns>
        public virtual bool PerformStep(string info)
        {
            // The counter is incremented before the division. For example, with Maximum 200 and
            // Value 49, Value becomes 50 and Step(0.25, info) is called.
            m_current_element = m_current_element + 1;
            if (m_elements_count > 0)
                return Step((float)m_current_element / m_elements_count, info);
            else
                return Step(0, info);
        }

        /// <summary>
        /// Measures time since the last timed or forced update; together with intervalMs it lets
        /// text refresh at most every 200 ms unless progress jumps.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch textSW = new System.Diagnostics.Stopwatch();
        private long intervalMs = 200;
        /// <summary>
        /// Starts at -1, so the first Step with any progress from 0 to 1 differs by at least 1 and
        /// is always pushed.
        /// </summary>
        private float prev_progress = -1;

        public ProgressBar(IProgressBarHolder owner, Action<byte[]> answer, ralveto.ProgressAsyncInterface progressa)
        {
            this.progressOwner = owner;
            this.answer = answer;
            this.progressa = progressa;
            // The delegate is kept in a field so the very same instance can be removed again in
            // End.
            listener = cancelListener;
            progressa.AddCancelRequestListener(listener);
            textSW.Restart();
        }


        /// <summary>
        /// Get current progress 
        /// </summary>
        public virtual float Current
        {
            // Read back from the progress interface, not computed from Value and Maximum.
            get { return progressa.Get(); }
        }

        /// <summary>
        /// Begin progress
        /// </summary>
        /// <param name="initInfo">Begin info message</param>
        public virtual void Begin(string initInfo)
        {
            progressa.set(0, initInfo);
        }

        public virtual bool Step(float progress, string progressInfo)
        {
            bool force = false;

            // A negative progress means keep the current value but force the text out now; SetInfo
            // passes -1 for this.
            if (progress < 0.0f)
            {
                progress = Current;
                force = true;
            }

            // For example, prev 0.30 and new 0.305 give a change of 0.005, so the update is
            // skipped unless 200 ms have passed.
            float change_progress = Math.Abs(prev_progress - progress);
            bool do_update = (change_progress >= 0.01f);

            if (force || textSW.ElapsedMilliseconds >= intervalMs)
            {
                textSW.Restart();
                do_update = true;
            }

            if (do_update)
            {
                prev_progress = progress;
                progressa.set(progress, progressInfo);
            }
            // Cancellation is polled on every call, even when nothing was pushed, so a caller
            // stepping through objects sees it promptly.
            isCanceled = progressa.isCancelRequest();
            return isCanceled;
        }

        /// <summary>
        ///  End progress
        /// </summary>
        /// <param name="res">If res != ResultInfo.Ok  then Export cancel or Error</param>
        public virtual void End(ResultInfo res, string cadNameForBugReport = null)
        {
            Log.Write("OnExportEnd res:[{0}] canceled:[{1}]", res.ToString(), progressa.isCancelRequest());

            // A failure report is queued only when a CAD name was given, the result did not
            // succeed and no cancel was requested. It runs on a pool thread and any exception is
            // swallowed, so End always goes on to answer.
            if (cadNameForBugReport != null && !res.IsSucceeded && !progressa.isCancelRequest())
            {
                System.Threading.ThreadPool.QueueUserWorkItem(_state =>
                {
                    try
                    {
                        var info = amazon.lib.Log.FullLog();
                        var deviceID = ralveto.Utils.GlobalConfig.DeviceId;
                        ralveto.ExceptionSubmit.Send(cadNameForBugReport + ": Export failed", info, "", "", deviceID);
                    }
                    catch
                    {
                    }
                });
            }

            // The result code is 0 when OK, 4 when a cancel was requested, and otherwise the
            // numeric res of the result.
            vim.ExportArgs outParam = new vim.ExportArgs()
            {
                res = res.IsOk ? 0 : progressa.isCancelRequest() ? 4 : (int)res.res,
                error_message = res.info,
                user_message = res.user_info,
            };
            answer(vim.ExportArgs.SerializeToBytes(outParam));

            progressOwner.exportProgress = null;
            // The null check makes a second End skip the removal instead of removing the listener
            // twice.
            if (listener != null)
            {
                progressa.RemCancelRequestListener(listener);
                listener = null;
            }

            this.progressOwner.ExitApp(res.IsOk);
        }

        /// <summary>
        /// Get current info message 
        /// </summary>
        /// <returns>Info message</returns>
        public virtual string GetInfo()
        {
            string info;
            progressa.Get(out info);
            return info;
        }

        /// <summary>
        /// Set info message 
        /// </summary>
        /// <param name="info">Info message</param>
        public void SetInfo(string info)
        {
            // Forces an immediate update that keeps the current progress value and changes only
            // the text.
            Step(-1.0f, info);
        }

        /// <summary>
        /// The last non-null detail text; reused when updateCommitSceneMsg is called with null.
        /// </summary>
        string prevMsg;

        string commitScenesMsg = null;

        /// <summary>
        /// Loads the localized prefix text on first use and keeps it for later calls.
        /// </summary>
        string CommitScenesMsg
        {
            get
            {
                if (commitScenesMsg == null)
                {
                    commitScenesMsg = LocResources.Resources.CommittingScenes;
                }
                return commitScenesMsg;
            }
        }

        public void updateCommitSceneMsg(float inc, string str)
        {
            var startMsg = CommitScenesMsg;
            // The new value is relative to what the interface currently holds. For example,
            // Current 0.40 with inc 0.05 and str "A" calls Step(0.45, prefix + " A").
            Step(Current + inc, (str != null) ? startMsg + " " + str : startMsg + " " + prevMsg);
            if (str != null)
            {
                prevMsg = str;
            }
        }
    }
}
