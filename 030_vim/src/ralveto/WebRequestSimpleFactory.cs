/*
 * Creates request wrappers. An installed External factory is tried first; only when it is missing
 * or returns null is the TLS update run and the built-in wrapper made. Either way the result's
 * Timeout is then reset to DEFAULT_TIMEOUT.
 */
using System;

namespace ralveto {
  public static class WebRequestSimpleFactory {

    /// <summary>
    /// Milliseconds, because it is passed on to HttpWebRequest.Timeout: 100 * 1000 = 100000, i.e.
    /// 100 seconds.
    /// </summary>
    public const int DEFAULT_TIMEOUT = 100 * 1000;

    /// <summary>
    /// Allows you to override the default behavior
    /// </summary>
    public static Func<IWebRequestSimpleWrap> External = null;

    public static IWebRequestSimpleWrap New() {
      IWebRequestSimpleWrap res = null;
      if(External!=null)
        res = External();

      if(res==null) {
        Web.SecuretyProtocolUpdate();
        res = new WebRequestSimpleWrapSharp();
      }

      res.Timeout = DEFAULT_TIMEOUT;
      return res;
    }

  }
}
