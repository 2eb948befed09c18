// New in the build: the plug-in's log set-up that TeklaPlugin starts with (as 007/015's Logging, log name "Tekla").
namespace Evvirel
{
    class Logging
    {
        /// <summary>
        /// Sends the shared log helper's output to the service trace listener.
        /// </summary>
        public static void InitializeTraceListener()
        {
            var traceListener = new DorviLin.SLogTraceListener();
            ralveto.Utils.LogHelper.InitializeLog("Tekla", null, traceListener, null, null);
        }
    }
}
