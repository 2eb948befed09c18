namespace Evvirel
{
    class Logging
    {
        /// <summary>
        /// Sends the shared log helper's output to the service trace listener under the "Rhino" log
        /// name. This needs to run before any logging is expected.
        /// </summary>
        public static void InitializeTraceListener()
        {
            var traceListener = new DorviLin.SLogTraceListener();
            ralveto.Utils.LogHelper.InitializeLog("Rhino", null, traceListener, null, null);
        }
    }
}
