/*
 * Reports export progress and status text to an asynchronous progress host, thins out updates and
 * watches for cancellation. The constructor registers a cancel listener and starts the update
 * timer. Callers then use Begin, Step, PerformStep or SetInfo, and each Step also rereads the
 * host's cancel flag. End answers the requester with a serialized result, detaches the listener,
 * clears the owner's progress reference and asks the owner to exit; Stop only marks the bar
 * cancelled and detaches the listener.
 */
using amazon.lib;
using DorviLin;
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Controls;
using vim;
using ralveto;
using LocResources;

namespace Evvirel
{
    public class ProgressBar
    {
        public int m_elements_count;
        public int m_current_element;
        public bool isCanceled { get; set; } = false;

        protected System.Action<byte[]> answer;
        protected ProgressAsyncInterface progressa = null;
        protected System.Action listener = null;

        private IProgressBarHolder progressOwner = null;

        public ProgressAsyncInterface ProgressAsync => progressa;

        private void cancelListener()
        {
            isCanceled = progressa.isCancelRequest();
            if (isCanceled)
            {
                SLog.Write("Cancelling...");
            }
        }

        public int Value
        {
            get { return m_current_element; }
            set { m_current_element = value; }

        }
        public int Maximum
        {
            get { return m_elements_count; }
            set { m_elements_count = value; }
        }

        /// <summary>
        /// Advances the element counter and reports it as a fraction: the 3rd of 4 elements reports
        /// 0.75, and with no maximum set it reports 0.
        /// </summary>
        public virtual bool PerformStep(string info)
        {
            m_current_element++;
            if (m_elements_count > 0)
                return Step((float)m_current_element / m_elements_count, info);
            else
                return Step(0, info);
        }

        private readonly Stopwatch textSW = new Stopwatch();
        private long intervalMs = 200;

        /// <summary>
        /// Starts at -1 so the first Step, with any fraction from 0 up, differs by at least 0.01
        /// and is written.
        /// </summary>
        private float prev_progress = -1;
        private string prevMsg = null;

        public ProgressBar(IProgressBarHolder owner, System.Action<byte[]> answer,
                             ProgressAsyncInterface progressa)
        {
            progressOwner = owner;
            this.answer = answer;
            this.progressa = progressa;

            listener = () => cancelListener();
            progressa.AddCancelRequestListener(listener);

            textSW.Restart();
        }



        public virtual float Current
        {
            get
            {
                return progressa.Get();
            }
        }
        public virtual void Begin(string initInfo)
        {
            progressa.set(0, initInfo);
        }

        /// <summary>
        /// A negative progress keeps the host's current fraction and forces the text through.
        /// Otherwise a write happens only when the fraction moved by 0.01 or more, or when 200 ms
        /// have passed since the timer was last restarted. Example: from 0.50, a step to 0.505 is
        /// dropped unless the timer has run out. Returns true once cancellation has been requested.
        /// </summary>
        public virtual bool Step(float progress, string progressInfo)
        {
            bool force = false;
            if (progress < 0) { progress = Current; force = true; }
            bool write = Math.Abs(prev_progress - progress) >= 0.01;
            if (force || textSW.ElapsedMilliseconds >= intervalMs)
            {
                textSW.Restart();
                write = true;
            }
            if (write)
            {
                prev_progress = progress;
                progressa.set(progress, progressInfo);
            }

            isCanceled = progressa.isCancelRequest();
            return isCanceled;
        }

        public virtual void End(ResultInfo res, string cadNameForBugReport = null)
        {
            Log.Write($"OnExportEnd res:[{res.ToString()}] canceled:[{progressa.isCancelRequest()}]");

            // A failure report is sent in the background only when a CAD name is given, the export
            // really failed and no cancel is pending; any error while sending is swallowed.
            if (cadNameForBugReport != null && !res.IsSucceeded && !progressa.isCancelRequest())
            {
                ThreadPool.QueueUserWorkItem((_state) => {
                    try
                    {
                        var fullLog = Log.FullLog();
                        var deviceId = ralveto.Utils.GlobalConfig.DeviceId;
                        ExceptionSubmit.Send($"{cadNameForBugReport}: Export failed", fullLog, "",
                            "", deviceId, false);
                    }
                    catch { }
                });
            }

            // The result code is 0 on success, 4 when a cancel was requested, and otherwise the
            // numeric failure code from the result.
            answer.Invoke(ExportArgs.SerializeToBytes(new ExportArgs()
            {
                res = res.IsOk ? 0 : (progressa.isCancelRequest() ? 4 : (int)res.res),
                error_message = res.info,
                user_message = res.user_info
            }));

            this.progressOwner.exportProgress = null;
            if (listener != null)
            {
                progressa.RemCancelRequestListener(listener);
                listener = null;
            }
            this.progressOwner.ExitApp(res.IsOk);
        }


        /// <summary>
        /// The host's current progress in percent, 0 to 100.
        /// </summary>
        public double Percentage()
        {
            return Current * 100.0;
        }

        /// <summary>
        /// Stops after a cancel without answering: the bar counts as cancelled and the cancel
        /// listener is detached, as End does.
        /// </summary>
        public void Stop()
        {
            isCanceled = true;
            if (listener != null)
            {
                progressa.RemCancelRequestListener(listener);
                listener = null;
            }
        }

        public virtual string GetInfo()
        {
            progressa.Get( out string info );
            return info;
        }

        public void SetInfo(string info)
        {
            Step(-1, info);
        }
        private string CommitScenesMsg { get
            {
                if (commitScenesMsg == null) commitScenesMsg = Resources.CommittingScenes;
                return commitScenesMsg;
            }
        }
        private string commitScenesMsg = null;
        /// <summary>
        /// Moves the fraction on by inc and shows the committing-scenes text followed by str, or by
        /// the last non-null str when str is null; before any str has been given, the text ends in
        /// a bare space.
        /// </summary>
        public void updateCommitSceneMsg(float inc, string str)
        {
            var txt = CommitScenesMsg;
            Step(Current + inc, str == null? txt + " " + prevMsg : txt + " " + str);
            if (str != null)
                prevMsg = str;
        }
    }
}
