using DorviLin;
using System;
using System.Threading;

namespace Evvirel
{

	public class ProgressBar2 : ProgressBar
	{
		System.Text.StringBuilder sb = new System.Text.StringBuilder();
		/// <summary>
		/// Adds an "(n of total)" suffix to each step message when a total is known.
		/// </summary>
		public ProgressBar2(IProgressBarHolder owner, Action<byte[]> answer, ralveto.ProgressAsyncInterface progressa)
			: base(owner, answer, progressa)
		{}


		public override bool PerformStep(string info)
		{
			++m_current_element;
			if (m_elements_count > 0)
			{
				sb.Clear();
				sb.AppendFormat("({0} of {1})", m_current_element, ralveto.Utils.ShortNum((long)m_elements_count));
				info += sb.ToString();

				return Step((float)m_current_element / m_elements_count, info);
			}
			return Step(0, info);
		}
	}
	public class ProgressBar
	{ // характеризует свы данные не только через _current_element, Можно создавать сложные состояния
		public int m_elements_count, m_current_element;
		protected Action<byte[]> answer;
		protected ralveto.ProgressAsyncInterface progressa;
		protected Action listener;

		private IProgressBarHolder progressOwner;
		private string prevMsg;
		private string commitScenesMsg;

		public bool isCanceled { get; set; }

		public ralveto.ProgressAsyncInterface ProgressAsync => progressa;

		private void cancelListener()
		{
			// Runs on the progress object's cancel request, so isCanceled can change between Step
			// calls.
			isCanceled = progressa.isCancelRequest();
			if (isCanceled)
			{
				SLog.Write("Cancelling...");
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

		public virtual bool PerformStep(string info)
		{
			++m_current_element;
			if (m_elements_count > 0)
			{
				return Step((float)m_current_element / m_elements_count, info);
			}
			return Step(0, info);
		}
		/// <summary>
		///  Для того чтоб отображаемый процесс выполнения задачи не жил рывками нужно сделать так
		///  чтоб текущее состояние не засыпало его лавиной сообщений а было равномерным. Вобщем:
		///	    Не обновлять состояние каждый раз когда информация об этом приходит.
		///  Обновление состояния не делается чаще чем через intervalMs миллисекунд,
		///  если прогресс изменился меньше чем на сотую.
		/// </summary>
		private readonly System.Diagnostics.Stopwatch textSW = new System.Diagnostics.Stopwatch();
		long intervalMs = 200; //  minimum interval between updates
		float prev_progress = -1; // для отсечения мелких состояний


		public ProgressBar(IProgressBarHolder owner, Action<byte[]> answer, ralveto.ProgressAsyncInterface progressa)
		{
			progressOwner = owner;
			this.answer = answer;
			this.progressa = progressa;
			// The delegate is kept in a field so End can remove this same instance from the
			// listener list.
			listener = cancelListener; //  можно пользоваться только после добавления в наш progress. 
			progressa.AddCancelRequestListener(listener);
			textSW.Restart();
		}

		public virtual float Current
		{
			get => progressa.Get();
		}

		public virtual void Begin( string initInfo)
		{
			progressa.set(0, initInfo);
		}

		public virtual bool Step( float progress, string progressInfo)
		{
            bool forceUpdate = false;

            // A negative progress value means "keep the current value and push this text now".
            // SetInfo uses this.
            if (progress < 0)
            {
                progress = Current;
                forceUpdate = true;
            }

			// An update is sent when progress moves by at least 0.01 or 200 ms have passed. Other
			// calls still check for cancel.
			bool bGoodBy = Math.Abs(prev_progress - progress) >= 0.01;
            if (forceUpdate || textSW.ElapsedMilliseconds >= intervalMs)
			{
				textSW.Restart();
				bGoodBy = true;
			}
			if (bGoodBy)
			{
				prev_progress = progress;
				progressa.set(progress, progressInfo);
			}

			isCanceled = progressa.isCancelRequest();
			return isCanceled;
		}
		public virtual void End(amazon.lib.ResultInfo res, string cadNameForBugReport = null)
		{
			amazon.lib.Log.Write("OnExportEnd res:[{0}] canceled:[{1}]", res.ToString(), progressa.isCancelRequest());
			// A failure report goes out only for real failures, not cancels, and only when a CAD
			// name is given. It runs off-thread and any send errors are swallowed.
			if (cadNameForBugReport != null && res.IsSucceeded == false && !progressa.isCancelRequest())
			{
				ThreadPool.QueueUserWorkItem(_state => {
					try
					{
						string sLog = amazon.lib.Log.FullLog();

						string userSession = ralveto.Utils.GlobalConfig.DeviceId;
						ralveto.ExceptionSubmit.Send(cadNameForBugReport + ": Export failed", sLog,"","", userSession);
					}
					catch { }
				} );
			}

			answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs
			{
				res = res.IsOk ? vim.ExportArgs.SSTATUS.SST_OK : 
					progressa.isCancelRequest() ? vim.ExportArgs.SSTATUS.SST_CANCEL : 
					(vim.ExportArgs.SSTATUS)res.res,

				error_message = res.info,
				user_message = res.user_info
			}));
			progressOwner.exportProgress = null; // очистка  - Progress Holder уже не поможет предать Dispose
			if (listener != null)
			{
				progressa.RemCancelRequestListener(listener);
				listener = null;
			}
			// Called last, after the answer is sent and the listener is removed.
			progressOwner.ExitApp(res.IsOk);
		}

		public virtual string GetInfo()
		{
			progressa.Get(out string res);
			return res;
		}
		public void SetInfo(string info)
		{
			Step(-1, info);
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

		public void updateCommitSceneMsg(float inc, string str)
		{
			var commitStr = CommitScenesMsg;
			// With a null str the last message is shown again. Only a non-null str replaces it.
			Step(Current + inc, str != null ? commitStr + " " + str : commitStr + " " + prevMsg);
			if (str != null)
			{
				prevMsg = str;
			}
		}
	}
}
