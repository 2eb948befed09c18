using System;
using System.Windows.Threading;
using vim;

namespace DorviLin
{
  public partial class AppWelraRioMaster
  {
    /// <summary>
    /// Handlers run on dispatcher (the App's); the watchdog ticks on it every TICK_PERIOD.
    /// </summary>
    public AppWelraRioMaster(Dispatcher dispatcher) : base(new AppConfig { type = AppType.WelraRio })
    {
      Instance = this;
      this.dispatcher = dispatcher;
      timerTick = new DispatcherTimer(new TimeSpan(TICK_PERIOD), DispatcherPriority.Normal, Timer_Tick, dispatcher);
      timerTick.Start();
    }

    /// <summary>
    /// What ends the program once the export is answered (the App's Shutdown).
    /// </summary>
    public Action Shutdown;

    // The export handler opens no document of its own: it has no selection, sheets, views, merge data or
    // markers to give.
    public void OnIsSelected(AppCommon from, byte[] data, Action<byte[]> answer) { answer(null); }
    public void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer) { answer(null); }
    public void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer) { answer(null); }
    public void OnGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer) { answer(null); }
    public void disassemble(SMarkerApi In, Action<SMarkerApi> answer) { answer(null); }
  }
}
