/*
 * Performs one HTTP exchange through HttpWebRequest and reports failure only through
 * ExceptionMessage, never by throwing. RequestSync sends a POST when ContentData holds a body and
 * a GET otherwise, then buffers the whole response into ResponceData. RequestAsync runs the same
 * call on a thread-pool thread and then hands the instance to the callback.
 */
using System;
using System.IO;
using System.Net;

namespace ralveto {
  class WebRequestSimpleWrapSharp : IWebRequestSimpleWrap {

    public string Url { get; set; }
    public bool KeepAlive { get; set; }
    public int Timeout { get; set; }
    public string UserAgent { get; set; }
    public string ContentType { get; set; }
    public byte[] ContentData { get; set; }
    public byte[] ResponceData { get; private set; }
    public string ExceptionMessage { get; private set; }

    /// <summary>
    /// Returns this. Check ExceptionMessage first: on failure ResponceData is not cleared and still
    /// holds the previous call's data.
    /// </summary>
    public IWebRequestSimpleWrap RequestSync() {
      try {
        ExceptionMessage = null;
        HttpWebRequest webRequest = WebRequest.Create(Url) as HttpWebRequest;
        webRequest.KeepAlive = KeepAlive;
        // A zero or negative Timeout falls back to DEFAULT_TIMEOUT. The same value bounds both the
        // connection and each stream read or write.
        int timeout = Timeout > 0 ? Timeout : WebRequestSimpleFactory.DEFAULT_TIMEOUT;
        webRequest.Timeout = webRequest.ReadWriteTimeout = timeout;
        webRequest.UserAgent = UserAgent;
        // An empty array counts as no body, so the request goes out as GET.
        if (ContentData != null && ContentData.Length != 0) {
          webRequest.ContentType = ContentType;
          webRequest.ContentLength = ContentData.Length;
          webRequest.Method = "POST";
          using (Stream writeStream = webRequest.GetRequestStream()) {
            writeStream.Write(ContentData, 0, ContentData.Length);
          }
        } else {
          webRequest.Method = "GET";
        }
        using (WebResponse webResponse = webRequest.GetResponse()) {
          Stream responseStream = webResponse.GetResponseStream();
          MemoryStream msResponse = new MemoryStream();
          byte[] dataBuff = new byte[1024];
          // Reads in 1024-byte chunks until Read returns 0 at the end of the stream.
          while (true) {
            int cnt = responseStream.Read(dataBuff, 0, dataBuff.Length);
            if (cnt == 0)
              break;
            msResponse.Write(dataBuff, 0, cnt);
          }
          ResponceData = msResponse.ToArray();
        }
      }
      catch (Exception ex) {
        ExceptionMessage = ex.Message;
      }
      return this;
    }

    /// <summary>
    /// The callback runs on the pool thread. An exception it throws is logged and not passed back.
    /// </summary>
    public void RequestAsync(Action<IWebRequestSimpleWrap> answer) {
      System.Threading.ThreadPool.QueueUserWorkItem(_state => {
        try {
          RequestSync();
          if (answer!=null)
            answer(this);
        }
        catch(Exception ex) {
          amazon.lib.Log.Write(ex.ToString());
        }
      });
    }

  }
}
