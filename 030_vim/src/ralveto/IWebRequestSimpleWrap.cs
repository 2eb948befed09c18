// New in the build: written from its callers (ExceptionSubmit, WebRequestSimpleWrapSharp, WebRequestSimpleFactory).
using System;

namespace ralveto
{
    /// <summary>
    /// A simple HTTP request: a POST of ContentData when it is not empty, otherwise a GET. The result
    /// is ResponceData, or ExceptionMessage when the request failed.
    /// </summary>
    public interface IWebRequestSimpleWrap
    {
        string Url { get; set; }
        bool KeepAlive { get; set; }
        int Timeout { get; set; }
        string UserAgent { get; set; }
        string ContentType { get; set; }
        byte[] ContentData { get; set; }
        byte[] ResponceData { get; }
        string ExceptionMessage { get; }

        IWebRequestSimpleWrap RequestSync();
        void RequestAsync(Action<IWebRequestSimpleWrap> answer);
    }
}
