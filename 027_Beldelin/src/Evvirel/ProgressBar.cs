/*
 * Wraps an asynchronous progress interface for an export: it throttles updates, tracks a cancel
 * flag and, on End, sends the serialized result back and releases its owner. Begin starts at zero,
 * and PerformStep, SetInfo and updateCommitSceneMsg all go through Step. End comes last because it
 * detaches the cancel listener, clears the owner's exportProgress and exits the app.
 */
using System;
using DorviLin;

namespace Evvirel
{
    public class ProgressBar
    {
        protected System.Action<byte[]> answer;
        protected ralveto.ProgressAsyncInterface progressa;

        public bool isCanceled { get; set; }

        public ralveto.ProgressAsyncInterface ProgressAsync { get { return progressa; } }

        protected System.Action listener;

        readonly System.Diagnostics.Stopwatch textSW = new System.Diagnostics.Stopwatch();

        long intervalMs = 200;
        float prev_progress = -1f;

        IProgressBarHolder progressOwner;

        public ProgressBar(IProgressBarHolder owner, System.Action<byte[]> answer, ralveto.ProgressAsyncInterface progressa)
        {
            progressOwner = owner;
            this.answer = answer;
            this.progressa = progressa;
            // The delegate is kept in a field so End can remove the same instance it added.
            listener = this.cancelListener;
            progressa.AddCancelRequestListener(listener);
            textSW.Restart();
        }

        void cancelListener()
        {
            isCanceled = progressa.isCancelRequest();
            if (isCanceled)
            {
                SLog.Write("Cancelling...");
            }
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
            progressa.set(0f, initInfo);
        }

        public virtual bool Step(float progress, string progressInfo)
        {
            bool update_info = false;
            // A negative progress keeps the current fraction and forces the text to update.
            if (progress < 0)
            {
                progress = Current;
                update_info = true;
            }

            // Small moves are skipped: going from 0.50 to 0.505 sends nothing unless 200 ms have
            // passed, and the starting value of -1 lets the first call with 0 through.
            bool update_progress = Math.Abs(prev_progress - progress) >= 0.01;

            // Text is pushed at least every 200 ms even when the fraction has barely moved.
            if (update_info || textSW.ElapsedMilliseconds >= intervalMs)
            {
                textSW.Restart();
                update_progress = true;
            }

            if (update_progress)
            {
                prev_progress = progress;
                progressa.set(progress, progressInfo);
            }

            // The cancel state is refreshed on every call, whether or not anything was sent.
            isCanceled = progressa.isCancelRequest();
            return isCanceled;
        }

        public virtual void End(amazon.lib.ResultInfo res, string cadNameForBugReport = null)
        {
            amazon.lib.Log.Write("OnExportEnd res:[{0}] canceled:[{1}]", res.ToString(), progressa.isCancelRequest());

            // A failure report goes out on a pool thread only when a CAD name is given, the result
            // did not succeed and no cancel was requested; errors while sending are ignored.
            if (cadNameForBugReport != null && !res.IsSucceeded && !progressa.isCancelRequest())
            {
                System.Threading.ThreadPool.QueueUserWorkItem((object _state) =>
                {
                    try
                    {
                        var log = amazon.lib.Log.FullLog(0);
                        var deviceId = ralveto.Utils.GlobalConfig.DeviceId;
                        ralveto.ExceptionSubmit.Send(cadNameForBugReport + ": Export failed", log, "", "", deviceId, false);
                    }
                    catch (Exception)
                    {
                    }
                });
            }

			answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs
            {
                res   = res.IsOk ? 0 : 
                        (progressa.isCancelRequest() ? 4 : (int)res.res),
                error_message = res.info, user_message = res.user_info }));

			// The owner's reference is cleared after the answer is sent, so later progress calls
			// through the owner see no progress object.
			progressOwner.exportProgress = null;

            if (listener != null)
            {
                progressa.RemCancelRequestListener(listener);
                listener = null;
            }

            progressOwner.ExitApp(res.IsOk);

        } // OnExportEnd

        public int m_elements_count;
        public int m_current_element;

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

        public virtual bool PerformStep(string info)
        {
            m_current_element += 1;
            // With a count of 4, the third step sends 0.75; with a count of zero or less, every
            // step sends 0.
            if (m_elements_count > 0)
                return Step((float)m_current_element / (float)m_elements_count, info);
            else
                return Step(0, info);
        }

        public virtual string GetInfo()
        {
            string info;
            progressa.Get(out info);
            return info;
        }

		public void SetInfo(string info)
		{
			// Passing -1 keeps the current fraction and forces the new text out.
			this.Step(-1, info);
		}

        private string CommitScenesMsg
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
		private string commitScenesMsg = null;
		
		string prevMsg = null;
        public void updateCommitSceneMsg(float inc, string str)
        {
            string msg = CommitScenesMsg;
            // Adds inc to the current fraction; a null str repeats the last non-null text after
            // the commit message.
            this.Step(this.Current + inc, str == null ? (msg + " " + prevMsg) : (msg + " " + str));
            if (str != null) prevMsg = str;
        }
    }
}
