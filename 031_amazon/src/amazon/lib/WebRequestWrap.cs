using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Collections.Specialized;
using vim;
using ralveto;

namespace amazon.lib
{
    /// <summary>
    /// Carries the failed wrapper so callers can read its error fields.
    /// </summary>
    public class WebRequestWrapException : Exception
    {
        public IWebRequestWrap Wrap { get; private set; }

        public WebRequestWrapException(IWebRequestWrap wrap)
        {
            Wrap = wrap;
        }

        /// <summary>
        /// Shows the URL passed through Web.trimSignature and Web.clampForShowRequest, the Error
        /// value, and ErrorInfo, falling back to ErrorMessage when ErrorInfo is empty. The stack is
        /// only added once the exception has been thrown, so errors passed to Async's answer print
        /// none.
        /// </summary>
        public override string ToString()
        {
            if (Wrap != null)
            {
                var sb = new StringBuilder();
                sb.AppendFormat("WebRequestWrapException : {0}\n", Web.clampForShowRequest(Web.trimSignature(Wrap.Url)));
                sb.AppendFormat("Result : {0}\n", Wrap.Error.ToString());
                sb.AppendFormat("Info : {0}", !String.IsNullOrEmpty(Wrap.ErrorInfo) ? Wrap.ErrorInfo : Wrap.ErrorMessage);
                if (!String.IsNullOrEmpty(this.StackTrace))
                   sb.AppendFormat("\nStack : {0}", StackTrace);
                    
                return sb.ToString();
            }
            return base.ToString();
        }
    }
    internal static class WebRequestWrap
    {
        /// <summary>
        /// Runs a request on the calling thread and returns the wrapper on success. A timeout of 0
        /// or less keeps the factory default.
        /// </summary>
        internal static IWebRequestWrap Sync(string requestString, 
                                             string contentString = null, 
                                             List<Web.MultipartFormDataItem> contentData = null, 
                                             Stream outStream = null, 
                                             string outFilePath = null, 
                                             int timeout = 0,
                                             NameValueCollection metadata = null,
                                             ProgressAsyncInterface progress = null,
                                             NameValueCollection response_metadata = null,
                                             WebRequestWrapOptionsEnum options = WebRequestWrapOptionsEnum.None)
        {
            IWebRequestWrap webWrap = WebRequestWrapFactory.New(requestString);
            webWrap.ContentString = contentString;
            webWrap.ContentData = contentData;
            webWrap.ResponseStream = outStream;
            webWrap.ResponseFilePath = outFilePath;
            if (timeout > 0)
                webWrap.Timeout = timeout;
            webWrap.Metadata = metadata;
            webWrap.ResponseMetadata = response_metadata;
            webWrap.Progress = progress;
            webWrap.Options = options;

            // The guard is held only while RequestSync runs and is disposed even if it throws.
            using (new Web.BackgoundGuard())
            {
                webWrap.RequestSync();
            }
            if(webWrap.Error != WebRequestWrapErrorEnum.None)
            {
                throw new WebRequestWrapException(webWrap);
            }
            return webWrap;
        }

        /// <summary>
        /// Same setup as Sync plus ContentFilePath; answer receives the wrapper with either null or
        /// a WebRequestWrapException that was never thrown.
        /// </summary>
        internal static void Async(Web.SendRequestAsyncArgs args, Action<IWebRequestWrap, Exception> answer)
        {
            IWebRequestWrap webWrap = WebRequestWrapFactory.New(args.requestString);
            webWrap.ContentString = args.contentString;
            webWrap.ContentData = args.contentData;
            webWrap.ContentFilePath = args.contentFilePath;
            webWrap.ResponseStream = args.outStream;
            webWrap.ResponseFilePath = args.outFilePath;
            if (args.timeout > 0)
                webWrap.Timeout = args.timeout;
            webWrap.Metadata = args.metadata;
            webWrap.ResponseMetadata = args.response_metadata;
            webWrap.Progress = args.progress;
            webWrap.Options = args.options;
            // The guard outlives this method and is disposed in the completion callback, even when
            // answer is null.
            Web.BackgoundGuard bgGuard = new Web.BackgoundGuard();
            webWrap.RequestAsync(
                _wrap => // from webWrap
                {
                    bgGuard.Dispose();
                    if (answer != null)
                    {
                        Exception e = null;
                        if (_wrap.Error != WebRequestWrapErrorEnum.None)
                        {
                            e = new WebRequestWrapException(_wrap);
                        }
                        answer(_wrap, e);
                    }
                }
            );
        }
    }

    public static class WebRequestWrapFactory
    {
        /// <summary>
        /// Timeout given to every new wrapper; Sync and Async replace it only with a positive
        /// value.
        /// </summary>
        public const int DEFAULT_TIMEOUT = 100000;

        /// <summary>
        /// Optional hook tried first; returning null falls back to the built-in choice.
        /// </summary>
        public static Func<string, IWebRequestWrap> External;

        public static IWebRequestWrap New(string url)
        {
            IWebRequestWrap requestWrap = null;
            if (External != null)
            {
                requestWrap = External(url);
            }
            if (requestWrap == null)
            {
                if (url.StartsWith("file://", StringComparison.InvariantCultureIgnoreCase))
                {
                    requestWrap = new WebRequestWrapFile();
                }
                else
                {
                    requestWrap = new WebRequestWrapSharp();
                }
            }
            // These assignments also apply to wrappers from External, overwriting any Url,
            // UserAgent or Timeout it set.
            requestWrap.Url = url;
            requestWrap.UserAgent = ralveto.Utils.UserAgent;
            requestWrap.Timeout = DEFAULT_TIMEOUT;
            return requestWrap;
        }

    }
}
