using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Collections.Specialized;
using System.Collections.Generic;
using ralveto;
using vim;

namespace amazon.lib
{
    public class WebRequestWrapFile : IWebRequestWrap
    {
        public string Url { get; set; }
        public string ContentString { get; set; }
        public List<Web.MultipartFormDataItem> ContentData { get; set; }
        public string ContentFilePath { get; set; }
        public int Timeout { get; set; }
        public string UserAgent { get; set; }
        public NameValueCollection Metadata { get; set; }
        public ProgressAsyncInterface Progress { get; set; }
        public WebRequestWrapOptionsEnum Options { get; set; }

        public HttpStatusCode ResponseStatusCode { get; private set; }
        public string ResponseType { get; private set; }
        public Stream ResponseStream { get; set; }
        public string ResponseFilePath { get; set; }
        public string Response { get; private set; }
        public NameValueCollection ResponseMetadata { get; set; }
        public WebRequestWrapErrorEnum Error { get; private set; }
        public string ErrorMessage { get; private set; }
        public string ErrorInfo { get; private set; }
        public WebExceptionStatus webExceptionStatus { get; private set; }

        /// <summary>
        /// RequestAsync copies on the calling thread, so this returns once the request has
        /// completed, and it can also be used from the main thread without deadlock.
        /// </summary>
        public IWebRequestWrap RequestSync()
        {
            RequestAsync(null);
            return this;
        }

        public void RequestAsync(Action<IWebRequestWrap> answer)
        {
            // Final step on every exit path: records the exception on this wrapper at once, then
            // queues answer, whose own exceptions are logged rather than propagated. RequestSync
            // passes a null answer, so only the error fields are set.
            Action<Exception> _finalOnMainThread = e =>
            {
                if (e != null)
                    parseException(e);
                if (answer != null)
                {
                    vim.MainThreadActions.Add(
                        () =>
                        {
                            try
                            {
                                answer(this);
                            }
                            catch (Exception x)
                            {
                                Log.Write("{0}", x.ToString());
                            }
                        });
                }
            };
            // Stream from file to output with copying. Or copying from file to file.
            // return null on success or exception.
            Func<Stream, Stream, long, Exception> copyStream = (from, to, contentLength) =>
            {
                // Progress starts at 0.01 and each chunk adds size / contentLength * 0.99, so a
                // full copy sums to 1: a 131072-byte file is read as two 65536-byte chunks that
                // each add 0.495. With contentLength 0, no chunk updates progress or checks for
                // cancel.
                byte[] data = new byte[65536];
                try
                {

                    if (Progress != null)
                    {
                        Progress.set(0.01f);
                        if (Progress.isCancelRequest())
                        {
                            return new RevisionControl.UserCancelException();
                        }
                    }

                    while (true)
                    {
                        int size = from.Read(data, 0, data.Length);
                        if (size == 0)
                            break;
                        to.Write(data, 0, size);
                        if (Progress != null)
                        {
                            if (contentLength > 0)
                            {
                                long currentOperationOffset;
                                long currentOperationSize;
                                int opN = Progress.GetOperation(out currentOperationOffset, out currentOperationSize);
                                // The current operation's offset grows by the bytes just written,
                                // and its size is reported as contentLength.
                                currentOperationOffset += size;
                                Progress.setOperation(opN, currentOperationOffset, contentLength);
                                Progress.inc((float)size / contentLength * 0.99f);
                                if (Progress.isCancelRequest())
                                {
                                    return new RevisionControl.UserCancelException();
                                }
                            }
                        }
                    }
                    // After the last chunk the operation is marked complete and progress is set to
                    // 1.
                    if (Progress != null)
                    {
                        Progress.setOperation(0, contentLength, contentLength);
                        Progress.set(1);
                    }
                }
                catch (Exception x)
                {
                    // Failures are returned, not thrown, so the caller routes them through
                    // _finalOnMainThread like any other error.
                    return x;
                }
                return null;
            };

            try
            {
                // Reset on every call so a reused wrapper does not keep an earlier error;
                // ResponseStatusCode is only ever set to OK here.
                Error = WebRequestWrapErrorEnum.None;
                ResponseStatusCode = HttpStatusCode.OK;

                if (Progress != null)
                {
                    // A progress still at 0 is just refreshed, any other value is reset to 0, and
                    // a cancel already requested ends the call as UserCancel before any file is
                    // opened.
                    if (Progress.Get() == 0)
                    { 
                        Progress.forceUpdate();
                    }
                    else
                    { 
                        Progress.set(0);
                    }
                    if (Progress.isCancelRequest())
                    {
                        _finalOnMainThread(new RevisionControl.UserCancelException());
                        return;
                    }
                }
                var path = Url.Substring("file://".Length);
                Exception xc = null;
                try
                {
                    if (String.IsNullOrEmpty(ContentFilePath))
                    {
                        // response can be stream or file
                        using (var inp = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            // If neither ResponseStream nor ResponseFilePath is set, the source
                            // file is opened and closed without copying and the call still
                            // succeeds.
                            if (ResponseStream != null)
                            {
                                xc = copyStream(inp, ResponseStream, inp.Length);
                            }
                            else if (!String.IsNullOrEmpty(ResponseFilePath))
                            {
                                using (var outp = File.Create(ResponseFilePath))
                                {
                                    xc = copyStream(inp, outp, inp.Length);
                                }
                            }
                        }
                    }
                    else
                    {
                        // only content is file can be parsed to Response
                        using (var inp = new FileStream(ContentFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            // EnsureDirectory is called on the target path before File.Create,
                            // which replaces any existing file there.
                            ralveto.Utils.EnsureDirectory(path);
                            using (var outp = File.Create(path))
                            {
                                xc = copyStream(inp, outp, inp.Length);
                            }
                        }
                    }
                }
                catch (Exception xct)
                {
                    xc = xct;
                }

                if (xc != null)
                {
                    _finalOnMainThread(xc);
                    return;
                }
                else
                {
                    _finalOnMainThread(null);
                    return;
                }
            }
            catch (Exception x)
            {
                _finalOnMainThread(x);
                return;
            }
        }

        /// <summary>
        /// IOException also covers subclasses such as FileNotFoundException and
        /// DirectoryNotFoundException; anything that is not an IOException, out-of-memory or a user
        /// cancel, for example UnauthorizedAccessException, maps to Unexpected.
        /// </summary>
        private void parseException(Exception e)
        {
            ErrorMessage = e.Message;
            ErrorInfo = e.ToString();
            if (e is IOException)
            {
                Error = WebRequestWrapErrorEnum.IOException;
            }
            else if (e is OutOfMemoryException)
            {
                Error = WebRequestWrapErrorEnum.OutOfMemoryException;
            }
            else if (e is RevisionControl.UserCancelException)
            {
                Error = WebRequestWrapErrorEnum.UserCancel;
            }
            else
            {
                Error = WebRequestWrapErrorEnum.Unexpected;
            }
        }
    }
}
