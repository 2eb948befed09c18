/*
 * Routes output of the "archicad" log through an SLog trace listener.
 */
using DorviLin;

namespace Evvirel {
    class Logging {
        public static void InitializeTraceListener() {
            SLogTraceListener traceListener = new SLogTraceListener();
            ralveto.Utils.LogHelper.InitializeLog("archicad", null, traceListener);
        }
    }
}
