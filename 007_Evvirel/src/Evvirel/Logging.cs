/*
 * Creates a trace listener and registers it, under a fixed application name, through the shared
 * log helper.
 */
namespace Evvirel
{
    class Logging
    {
        public static void InitializeTraceListener()
        {
            // Initialize reporter.
            var traceListener = new DorviLin.SLogTraceListener();
            ralveto.Utils.LogHelper.InitializeLog("Vectorworks", null, traceListener, null, null);
        }
    }
}
