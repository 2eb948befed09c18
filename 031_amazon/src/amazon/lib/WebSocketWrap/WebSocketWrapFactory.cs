/*
 * Creates web socket wrappers through an externally assigned factory hook, and returns null while
 * no hook is set.
 */
using System;

namespace amazon.lib.WebSocketWrap
{
    public static class WebSocketWrapFactory
    {
        public static Func<string, IWebSocketWrap> External = null;

        public static IWebSocketWrap New(string url)
        {
            IWebSocketWrap ret = null;
            if (External != null)
                ret = External(url);

            return ret;
        }
    }
}
