/*
 * Starts trace logging by passing a new SLogTraceListener to LogHelper.InitializeLog under a fixed
 * log name.
 */
using DorviLin;
using static ralveto.Utils;

namespace Beldelin
{
    class Logging
    {
        public static void InitializeTraceListener()
        {
            var listener = new SLogTraceListener();
            LogHelper.InitializeLog("sketchup", null, listener);
        }

    }
}
