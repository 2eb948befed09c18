/*
 * Sets up ralveto's LogHelper with "navisworks" and a new DorviLin.SLogTraceListener.
 */
namespace Evvirel
{
    internal class Logging
    {
        public static void InitializeTraceListener()
        {
            var logger = new DorviLin.SLogTraceListener();
            ralveto.Utils.LogHelper.InitializeLog( "navisworks", null, logger, null, null );
        }
    }
}
