/*
 * Describes a wrapped HTTP request: callers set the input properties (URL, body as string, form
 * parts or file, timeout, headers, progress, options), then run it synchronously or with a
 * completion callback and read status, response body or stream, response metadata and a
 * categorised error.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Threading;
using static amazon.lib.Web;
using ralveto;

namespace amazon.lib
{
    public enum WebRequestWrapErrorEnum
    {
        None,
        Unexpected,

        UserCancel,
        WebException,       // see webExceptionStatus for details
        IOException,        // see StatusDescription for details
        SocketException,    // see ErrorMessage for details
        OutOfMemoryException,

        ServerDown
    }

    /// <summary>
    /// Marked as flags, so options combine bitwise and None is the empty set.
    /// </summary>
    [Flags]
    public enum WebRequestWrapOptionsEnum
    {
        None = 0,
        FullResponseMetadata = 1
    }

    public interface IWebRequestWrap
    {
        //in
        string Url { get; set; }
        string ContentString { get; set; }
        List<MultipartFormDataItem> ContentData { get; set; }
        string ContentFilePath { get; set; }
        int Timeout { get; set; }
        string UserAgent { get; set; }
        NameValueCollection Metadata { get; set; }
        ProgressAsyncInterface Progress { get; set; }
        WebRequestWrapOptionsEnum Options { get; set; }

        //out
        HttpStatusCode ResponseStatusCode { get; }
        string ResponseType { get; }
        System.IO.Stream ResponseStream { get; set; }
        string ResponseFilePath { get; set; }
        string Response { get; }
        NameValueCollection ResponseMetadata { get; set; }

        /// <summary>
        /// Classifies the outcome, with None for the no-error case.
        /// </summary>
        WebRequestWrapErrorEnum Error { get; }
        string ErrorMessage { get; }
        string ErrorInfo { get; }
        WebExceptionStatus webExceptionStatus { get; }

        //
        IWebRequestWrap RequestSync();

        /// <summary>
        /// The answer callback receives an IWebRequestWrap whose output properties carry the
        /// result.
        /// </summary>
        void RequestAsync(Action<IWebRequestWrap> answer);
    }
}
