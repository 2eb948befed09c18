/*
 * Reports export progress through a ProgressAsyncInterface, follows cancel requests and sends the
 * final export result. The constructor registers a listener that copies the cancel request into
 * isCanceled. PerformStep advances a counter against Maximum and passes the fraction to Step,
 * which writes to the progress object only when the value moves enough, the timer runs out or the
 * call is marked important. End answers the service with the serialized result, clears the owner's
 * exportProgress, removes the listener and calls the owner's ExitApp.
 */
using amazon.lib;
using System;
using System.Threading;

namespace Evvirel
{
  public class ProgressBar
  {
    public int m_elements_count = 0;
    public int m_current_element = 0;
    public bool isCanceled { get; set; }
    protected  System.Action<byte[]> answer;
    protected ralveto.ProgressAsyncInterface progressa;
    protected System.Action listener;
    private IProgressBarHolder progressOwner;
    public ralveto.ProgressAsyncInterface ProgressAsync
    {
      get
      {
        return progressa;
      }
    }

    private void cancelListener()
    {
      isCanceled = progressa.isCancelRequest();
      if(isCanceled)
      {
        DorviLin.SLog.Write("Cancelling...");
      }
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

    /// <summary>
    /// Returns true when a cancel was requested. Example: with Maximum 4, the third call sends 3/4
    /// = 0.75; with Maximum 0 it always sends 0.
    /// </summary>
    public virtual bool PerformStep(string info)
    {
      ++m_current_element;
      if(m_elements_count > 0)
        return Step((m_current_element / (float)m_elements_count), info);
      else
        return Step(0, info);
    }

    readonly System.Diagnostics.Stopwatch textSW =
      new System.Diagnostics.Stopwatch();
    /// <summary>
    /// At most one timed update every 200 ms; prev_progress starts at -1, so the first Step always
    /// writes.
    /// </summary>
    long intervalMs = 200;
    float prev_progress = -1.0f;

    public ProgressBar(
      IProgressBarHolder owner,
      System.Action<byte[]> answer,
      ralveto.ProgressAsyncInterface progressa)
    {
      progressOwner = owner;
      this.answer = answer;
      this.progressa = progressa;
      listener = new System.Action(cancelListener);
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

    public virtual bool Step(float progress, string progressInfo)
    {
      bool isImportant = false;
      // A negative progress, as SetInfo sends, keeps the current value and forces the text to be
      // written at once.
      if(progress < 0)
      {
        progress = Current;
        isImportant = true;
      }

      // Example: previous 0.50 and new 0.505 differ by 0.005, so nothing is written unless 200 ms
      // have passed since the last write.
      bool updateProgress =
          Math.Abs(prev_progress - progress) >= 0.01;
      // update if the value is signiniciantly
      // different then prev_progress

      if(isImportant || textSW.ElapsedMilliseconds >= intervalMs)
      {
        textSW.Restart();
        updateProgress = true;
      }

      if(updateProgress)
      {
        prev_progress = progress;
        progressa.set(progress, progressInfo);
      }
      isCanceled = progressa.isCancelRequest();
      return isCanceled;
    }

    public virtual void End(ResultInfo res, string cadNameForBugReport = null)
    {
      Log.Write("OnExportEnd res:[{0}] canceled:[{1}]", res.ToString(), progressa.isCancelRequest());
      // A bug report goes out only for a failure that was not cancelled and has a CAD name; it
      // runs on the thread pool so End does not wait for it.
      if(cadNameForBugReport != null && !res.IsSucceeded && !progressa.isCancelRequest())
      {
        ThreadPool.QueueUserWorkItem(
          new WaitCallback(
            (object _state) =>
          {
            try
            {
              // report this error
              string log_text = Log.FullLog();

              string deviceId = ralveto.Utils.GlobalConfig.DeviceId;

              ralveto.ExceptionSubmit.Send(
              $"{cadNameForBugReport}: Export failed",
              log_text,
              "", "", deviceId, false);
            }
            catch { } // supress any exceptions they are already logged
          }
          )
        );

      }

      // Result code: 0 when res is OK, 4 when a cancel was requested, otherwise the numeric
      // res.res.
      answer(
      vim.ExportArgs.SerializeToBytes(
        new vim.ExportArgs()
        {
          res = res.IsOk ? 0 : (progressa.isCancelRequest() ? 4 : (int)res.res),
          error_message = res.info,
          user_message = res.user_info
        }));

      // Clearing the owner's bar lets VWBridge5.OnExport accept the next export request instead of
      // answering a protocol conflict.
      progressOwner.exportProgress = null;
      if(listener != null)
      {
        progressa.RemCancelRequestListener(listener);
        listener = null;
      }

      progressOwner.ExitApp(res.IsOk);
    }

    public virtual string GetInfo()
    {
      string info = null;
      progressa.Get(out info);
      return info;
    }

    public void SetInfo(string info)
    {
      Step(-1, info);
    }

    private string commitScenesMsg;
    private string CommitScenesMsg
    {
      get
      {
        if(commitScenesMsg == null)
          commitScenesMsg = LocResources.Resources.CommittingScenes;
        return commitScenesMsg;
      }
    }

    string prevMsg;
    public void updateCommitSceneMsg(float inc, string str)
    {
      var msg = CommitScenesMsg;
      // inc is added to the current value. When str is null, the last detail text is repeated
      // after the committing-scenes message.
      Step(Current + inc, str != null ? (msg + ' ' + str) : (msg + ' ' + prevMsg));
      if(str != null)
        prevMsg = str;
    }
  }
}
