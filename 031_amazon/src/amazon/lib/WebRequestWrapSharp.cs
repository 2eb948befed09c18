/*
 * Runs an HTTP request through HttpWebRequest, either blocking in RequestSync or as a chain of
 * Begin/End callbacks in RequestAsync. The content properties decide the method: GET when none is
 * set, PUT for ContentFilePath, otherwise POST with a form-encoded string or multipart data. The
 * response goes to ResponseStream if one is given, else to ResponseFilePath, else into the
 * Response string, and selected headers are copied into ResponseMetadata. In the async path each
 * stage starts the next: request stream, response, a chunked copy, then postAnswer; timeouts and a
 * user cancel both abort the request. Failures end in parseException, which turns the exception
 * and the cancel state into the Error, status and message fields.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using ICSharpCode.SharpZipLib.Core;
using ralveto;
using static amazon.lib.RevisionControl;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace amazon.lib
{
    class WebRequestWrapSharp : IWebRequestWrap
    {
        // for diagnostic only
        bool timeoutAbort;

        public WebRequestWrapSharp()
        {
        }

        #region request

        public string                   Url                         {get;set;}

            // data to be uploaded: one of the following. if none of them - GET
        public string                   ContentString               {get;set;}  // string -> x-www-form-urlencode
        public List<Web.MultipartFormDataItem>   ContentData         {get;set;}  // set content type to "multipart/form-data"
        public string                   ContentFilePath             {get;set;}  // upload file


        /// <summary>
        /// Zero or less falls back to 100000 ms in both request paths; in RequestSync the value is
        /// also used as the read/write timeout.
        /// </summary>
        public int                      Timeout                     {get;set;}  // general in milliseconds. <= 0 - the default internet timeout

        /// <summary>
        /// Applied only in RequestSync; RequestAsync sets the header from ralveto.Utils.UserAgent.
        /// </summary>
        public string                   UserAgent                   {get;set;}
        /// <summary>
        /// Each entry is added as a request header, in collection order, before the body is
        /// written.
        /// </summary>
        public NameValueCollection      Metadata                    {get;set;}

        public ProgressAsyncInterface    Progress                    {get;set;}
        public WebRequestWrapOptionsEnum Options                     {get;set;}
        #endregion


        #region response

        public HttpStatusCode           ResponseStatusCode          {get;private set;}  // {  400 ... 5xx are invalid responses}
        public string                   ResponseType                {get;private set;}

        public Stream                   ResponseStream              {get;set;}
        public string                   ResponseFilePath            {get;set;}
        public string                   Response                    {get;private set;}  // mutually exclusive with ResponseStream and ResponseFile

        /// <summary>
        /// Filled only when the caller supplies a collection. By default only headers starting with
        /// x-amz-meta- or ETag are copied; with FullResponseMetadata, all headers are.
        /// </summary>
        public NameValueCollection      ResponseMetadata            {get;set;}
        #endregion

        #region Error info
        public WebRequestWrapErrorEnum  Error                       {get;private set;}

        public string                   ErrorMessage                {get;private set;}  // short one liner, if available
        public string                   ErrorInfo                   {get;private set;}  // full info message - multiple lines, etc

        // only if Error == WebRequestWrapErrorEnum.WebException
        public WebExceptionStatus       webExceptionStatus          {get;private set;}
        #endregion

        #region request main

        /// <summary>
        /// Performs the whole exchange on the calling thread and returns this object; an exception
        /// is logged and mapped by parseException, not rethrown. Error and status are reset first,
        /// so a reused object does not keep an earlier result.
        /// </summary>
        public IWebRequestWrap RequestSync()
        {
            Error               = WebRequestWrapErrorEnum.None;
            ResponseStatusCode  = HttpStatusCode.OK;

            try
            {
                // create and initiate request
                HttpWebRequest request = WebRequest.Create(Url) as HttpWebRequest;

                request.UserAgent           = UserAgent;
                // Example: Timeout 0 gives 100000 ms for both the response timeout and the stream
                // read/write timeout; Timeout 5000 gives 5000 ms for both.
                int timeout                 = Timeout > 0 ? Timeout : 100000;
                request.Timeout             = request.ReadWriteTimeout  = timeout;
        
                if(Metadata != null && Metadata.HasKeys())
                {
                    for (int i = 0, size = Metadata.Count; i < size; i++)
                    {
                        request.Headers.Add( Metadata.GetKey(i), Metadata.Get(i) );
                    }
                }


                // set content type and optionally fill content
                if(ContentString == null && ContentData == null && string.IsNullOrEmpty(ContentFilePath) )
                {
                    // GET is chosen only when ContentString is null, ContentData is null and
                    // ContentFilePath is empty; an empty ContentString still produces a POST with
                    // a zero-length body.
                    request.Method = "GET";
                }else
                {
                    if(!string.IsNullOrEmpty(ContentFilePath))
                    {
                        request.Method = "PUT";
                        // The file is copied in 16 KB blocks, and progress maps the copy's
                        // percentage onto 0.10 to 1.0: 50 percent gives 0.10 + 0.01 * 50 * 0.9 =
                        // 0.55. The copy reports progress at most every 100 ms.
                        using (Stream requestStream = request.GetRequestStream())
                        {
                            using (FileStream fileStream = new FileStream(ContentFilePath, FileMode.Open, FileAccess.Read))
                            {
                                long contentLength = fileStream.Length;

                                StreamUtils.Copy(fileStream, requestStream, new byte[16384], (sender, e)=>
                                {
                                    if(Progress != null) {Progress.set( 0.10f + 0.01f * e.PercentComplete * 0.9f);}
                                }, new TimeSpan(0,0,0,0,100), null, "", contentLength);
                            }
                        }
                    }else
                    {
                        request.Method = "POST";
                        if(ContentData == null)
                        {
                            request.ContentType         = "application/x-www-form-urlencoded";//XML data type is "text/xml"

                            // The body is measured in UTF-8 bytes before the stream is opened,
                            // because ContentLength has to be set before GetRequestStream; "a=é"
                            // is 4 bytes, not 3 characters.
                            byte[] requestBody = Encoding.UTF8.GetBytes(ContentString);
                            request.ContentLength = requestBody.Length;
                            using (Stream requestStream = request.GetRequestStream())
                            {
                                requestStream.Write(requestBody, 0, requestBody.Length);
                            }
                        }else
                        {
                            using (Stream requestStream = request.GetRequestStream())
                            {
                                // FillUploadStream writes the multipart body and returns the
                                // content type, which is assigned while the request stream is
                                // still open.
                                request.ContentType = Web.FillUploadStream(ContentData, ContentString, requestStream, null);
                            }
                        }
                    }
                }
            

                // get  response
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    Stream responseStream = response.GetResponseStream();
    
                    // Reaching the response counts as the first 10 percent, matching the 0.10 base
                    // of the copy progress below.
                    if(Progress != null) {Progress.inc(0.1f);}

                    if(ResponseMetadata != null)
                    {
                        if((Options & WebRequestWrapOptionsEnum.FullResponseMetadata) != 0)
                        {
                            foreach (string t in response.Headers.Keys)
                            {
                                ResponseMetadata.Add(t, response.Headers.Get(t));
                            }
                        }else
                        {
                            foreach (string t in response.Headers.Keys)
                            {
                                // The prefix test is case-sensitive, so a header reported as etag
                                // would not match.
                                if (t.StartsWith("x-amz-meta-") || t.StartsWith("ETag"))
                                {
                                    ResponseMetadata.Add(t, response.Headers.Get(t));
                                }
                            }
                        }
                    }

                    ResponseType   = response.ContentType;

                    if(ResponseStream != null)
                    {
                        // response.ContentLength is -1 when the response has no length header; the
                        // copy receives that value as its expected size.
                        StreamUtils.Copy(responseStream, ResponseStream, new byte[16384], (sender, e)=>
                        {
                            if(Progress != null) {Progress.set( 0.10f + 0.01f * e.PercentComplete * 0.9f);}
                        }, new TimeSpan(0,0,0,0,100), null, "", response.ContentLength);
                        // Response is empty rather than null whenever the body went to a stream or
                        // a file.
                        Response = string.Empty;
                    }else
                    {
                        if(!string.IsNullOrEmpty(ResponseFilePath))
                        {
                            using (FileStream fileStream = File.Create(ResponseFilePath))
                            {
                                StreamUtils.Copy(responseStream, fileStream, new byte[16384], (sender, e)=>
                                {
                                    if(Progress != null) {Progress.set( 0.10f + 0.01f * e.PercentComplete * 0.9f);}
                                }, new TimeSpan(0,0,0,0,100), null, "", response.ContentLength);
                            }
                            Response = string.Empty;
                        }else
                        {
                            // StreamReader detects a byte-order mark and otherwise decodes as
                            // UTF-8, whatever charset the response declares.
                            StreamReader   responseReader = new StreamReader(responseStream);
                            Response = responseReader.ReadToEnd();
                        }
                    }

                    // Set only on success; for an HTTP error GetResponse throws, and
                    // parseException takes the status from the WebException's response.
                    ResponseStatusCode = response.StatusCode;
                }
            }
            catch (Exception e)   // may be that only the wrapper is due to thread boundary, so unwrap it
            {
                Log.Write("{0}", e.ToString());
                parseException(e);
            }

            return this;
        }

        /// <summary>
        /// Starts the request without blocking; answer is called from a callback thread, or on the
        /// calling thread when setup fails. The callbacks are built innermost first and the request
        /// is created last, so every lambda is in place before any I/O begins.
        /// </summary>
        public void RequestAsync(Action<IWebRequestWrap> answer)
        {
            // Shared by all the callbacks below; assigned just before the cancel listener is
            // registered.
            HttpWebRequest req = null;
            // UTF-8 form body, prepared only for a plain string POST and written by the send
            // callback.
            byte[] _requestBody = null;

            // Registered with Progress so a user cancel aborts the request; the resulting
            // WebException is reported as UserCancel because parseException checks the cancel
            // state first.
            Action progressCancelListener = () =>
            {
                req?.Abort();
            };

            // Exit step for every path: it records the exception if there is one, detaches the
            // cancel listener, then calls answer and logs anything the answer throws.
            Action<Exception> postAnswer = (e) =>
            {
                if(e != null)
                {
                    parseException(e);
                }

                Progress?.RemCancelRequestListener(progressCancelListener);

                if (answer != null)  
                {
                    try {answer(this); } catch (Exception exception) {  Log.Write("{0}", exception.ToString());  }
                }
            };

            // Copies the response body with chained BeginRead calls. Each completed read writes
            // its chunk and starts the next read, until a read of 0 bytes ends the copy with
            // res(null). An exception or a cancel stops the chain and is passed to res instead.
            Action<Stream, Stream, long, Action<Exception>> copyFromAsync = (from, to, contentLength, res) =>
            {
                byte[] buffer = new byte[64 * 1024];
                Action nextChunk = null;

                // Progress starts at 0.01, and a cancel that was already requested stops the copy
                // before the first read.
                if (Progress != null)  { Progress.set(0.01f); if (Progress.isCancelRequest()) {res(new UserCancelException()); return; }}

                AsyncCallback readComplete = (ar) =>
                {
                    try
                    {
                        int readCount = from.EndRead(ar);
                        if (readCount == 0)
                        {
                            // End of stream forces progress to 1.0 and records the full length as
                            // done, which also covers responses without a known length.
                            if (Progress != null)  {Progress.setOperation(0, contentLength, contentLength); Progress.set(1.0f);}
                            res(null);
                            return;
                        }
                        // Per-chunk progress needs a known length; with ContentLength -1 nothing
                        // is added until the final set to 1.0. Example: 131072 bytes read as two
                        // 65536-byte chunks add 0.99 * 65536 / 131072 = 0.495 each, reaching 1.0
                        // from the 0.01 start.
                        if (Progress != null && contentLength > 0)
                        {
                            long readed, all;
                            int op = Progress.GetOperation(out readed, out all);
                            readed += readCount;

                            Progress.setOperation(op, readed, contentLength);
                            Progress.inc(0.99f * readCount / contentLength);   // the truth is always in the progress
                            if (Progress.isCancelRequest()) {res(new UserCancelException()); return;}
                                
                        }
                        to.Write(buffer, 0, readCount);                                                    // synch for the moment
                        nextChunk();
                    }
                    catch (Exception postedException) {  res(postedException); }
                };

                // nextChunk is assigned after readComplete is built because each refers to the
                // other; the closure sees the assigned value by the time a read completes.
                nextChunk = () => {from.BeginRead(buffer, 0, buffer.Length, readComplete, null);};
                nextChunk();
            };

            // Runs on the thread pool when the response wait handle times out, with the request
            // passed as state. Setting timeoutAbort before Abort lets parseException report the
            // resulting RequestCanceled as a timeout.
            Action<object, bool> getResponseTimeoutCallback = (state, timedOut) => 
            {
                if (timedOut)
                {
                    HttpWebRequest request = state as HttpWebRequest;
                    if (request != null)
                    {
                        timeoutAbort = true;  // for diagnostic only
                        request.Abort();
                    }
                }
            };

            
            // Same as above for the request-stream stage, using the captured req instead of the
            // state argument.
            Action<object, bool> sendRequestTimeoutCallback = (state, timedOut) => 
            {
                if (timedOut)
                {
                    timeoutAbort = true;  // for diagnostic only
                    req.Abort();
                }
            };


            // Declared null first so the send callback can refer to the response callback, which
            // is assigned further down before any request starts.
            AsyncCallback beginSendRequestCallback = null;
            AsyncCallback beginGetResponseCallback = null;

            // The send stage is built only when there is a body; GET goes straight to
            // BeginGetResponse.
            if(ContentString != null || ContentData != null || !string.IsNullOrEmpty(ContentFilePath))
            {

                beginSendRequestCallback = (asyncResult) =>
                {
                    Stream requestStream = null;
                    try
                    {
                        // v2 -decided that the request is cheap, so sitting in the thread is ok - problem is only with the response -decide to leave for the moment as it complicate threads
                        requestStream = req.EndGetRequestStream(asyncResult);

                        // A plain string POST writes the prepared bytes. A file PUT copies the
                        // file with the same 0.10 to 1.0 progress mapping as RequestSync.
                        // Multipart fills the stream and sets the content type.
                        if (ContentData == null && string.IsNullOrEmpty(ContentFilePath))
                        {
                            requestStream.Write(_requestBody, 0, _requestBody.Length);
                        }else
                        {
                            if(!string.IsNullOrEmpty(ContentFilePath))
                            {
                                using (FileStream fileStream = new FileStream(ContentFilePath, FileMode.Open, FileAccess.Read))
                                {
                                    long contentLength = fileStream.Length;

                                    StreamUtils.Copy(fileStream, requestStream, new byte[16384], (sender, e)=>
                                    {
                                        if(Progress != null) {Progress.set( 0.10f + 0.01f * e.PercentComplete * 0.9f);}
                                    }, new TimeSpan(0,0,0,0,100), null, "", contentLength);
                                }
                            }else
                            {
                                req.ContentType = Web.FillUploadStream(ContentData, ContentString, requestStream, null);
                            }
                        }
                        
                        // The stream is closed and nulled before the response is requested, so the
                        // finally block does not close it a second time.
                        requestStream.Close();
                        requestStream = null;

                        // The response stage gets its own timeout, registered on this
                        // BeginGetResponse's wait handle; executeOnlyOnce set to true means the
                        // timer fires at most once.
                        IAsyncResult asyncResponse = req.BeginGetResponse(beginGetResponseCallback, null);
                        int timeout = Timeout > 0 ? Timeout : 100000;
                        ThreadPool.RegisterWaitForSingleObject(asyncResponse.AsyncWaitHandle, new WaitOrTimerCallback(getResponseTimeoutCallback.Invoke), req, timeout, true);
                    }
                    catch(Exception e)
                    {
                        postAnswer(e);
                    }
                    finally
                    {
                        // Closes the request stream only when an exception left it open.
                        if( requestStream != null)
                        {
                            try   {requestStream.Close();} catch   {}
                        }
                    }
                };
            }

            // Response stage: copies headers into ResponseMetadata, picks the destination and
            // hands the body to copyFromAsync. The copy's continuation sets type and status,
            // closes the response and finishes through postAnswer.
            beginGetResponseCallback = (asyncResult) =>
            {
                HttpWebResponse response = null;
                Stream                      responseStream = null;
                
                try
                {
                    response = req.EndGetResponse(asyncResult) as HttpWebResponse;
                    responseStream = response.GetResponseStream();
                    

                    if(ResponseMetadata != null)
                    {
                        if((Options & WebRequestWrapOptionsEnum.FullResponseMetadata) != 0)
                        {
                            foreach (string t in response.Headers.Keys)
                            {
                                ResponseMetadata.Add(t, response.Headers.Get(t));
                            }
                        }else
                        {
                            foreach (string t in response.Headers.Keys)
                            {
                                if (t.StartsWith("x-amz-meta-") || t.StartsWith("ETag"))
                                {
                                    ResponseMetadata.Add(t, response.Headers.Get(t));
                                }
                            }
                        }
                    }

                    
                    // Destination priority: ResponseStream, then a newly created ResponseFilePath,
                    // then a MemoryStream that is later read into Response.
                    Stream to = ResponseStream;
                    if(to == null && !string.IsNullOrEmpty(ResponseFilePath))
                    {
                        try
                        {
                            to = File.Create(ResponseFilePath);
                        }catch(Exception openException)
                        {
                            // If the file cannot be created, the response is closed here, because
                            // the early return never reaches the outer catch.
                            responseStream.Close();
                            responseStream = null;
                            response.Close();
                            response = null;
                            postAnswer(openException);
                            return;
                        }
                    }

                    if(to == null) {to= new MemoryStream();}

                    copyFromAsync(responseStream, to, response.ContentLength, (exception) =>
                    {
                        responseStream.Close();
                        responseStream = null;
                        // Type and status are read before the response is closed, and they are
                        // recorded even when the copy failed.
                        ResponseType   = response.ContentType;
                        ResponseStatusCode = response.StatusCode;
                        response.Close();
                        response = null;
                        
                        if(exception != null)
                        {
                            // cleaning
                            if(!string.IsNullOrEmpty(ResponseFilePath))
                            {
                                // A failed download closes and deletes the partial file; a
                                // ResponseStream supplied by the caller is left as it is.
                                try   {to.Close();File.Delete(ResponseFilePath);} catch   {}
                            }
                            postAnswer(exception);
                            return;
                        }

                        Response = string.Empty;
                        // Only the MemoryStream case is rewound and decoded into Response;
                        // disposing the reader also disposes that stream.
                        if(ResponseStream == null && string.IsNullOrEmpty(ResponseFilePath))
                        {
                            to.Position = 0;
                            using (StreamReader responseReader = new StreamReader(to))
                            {
                                Response = responseReader.ReadToEnd();
                            }
                        }
                        if(!string.IsNullOrEmpty(ResponseFilePath))
                        {
                            // The response file is closed before postAnswer so its contents are
                            // complete when the caller is told; a close failure is reported
                            // instead of success.
                            try   {to.Close();} catch(Exception exception2)
                            {
                                postAnswer(exception2);
                                return;
                            }
                        }
                        postAnswer(null);
                    });
                }
                catch(Exception e)
                {
                    // Closes whatever was opened before the failure, then reports it.
                    if( responseStream != null)
                    {
                        responseStream.Close();
                    }

                    if( response != null)
                    {
                        response.Close();
                    }
                    postAnswer(e);
                }
            };

        
            // Setup runs on the calling thread; any exception here, such as a malformed Url
            // rejected by WebRequest.Create, is reported through postAnswer.
            try
            {
                Error               = WebRequestWrapErrorEnum.None;
                ResponseStatusCode  = HttpStatusCode.OK;

                if(Progress != null)
                {
                    if(Progress.Get() == 0.0f)
                    {
                        Progress.forceUpdate();
                    }else
                    {
                        Progress.set(0.0f);
                    }
                    // A cancel requested before the request exists ends here, without creating the
                    // request.
                    if(Progress.isCancelRequest()) { postAnswer(new UserCancelException()); return; }
                }


            
                req = WebRequest.Create(Url) as HttpWebRequest;
                 // The cancel listener is added right after req is assigned, so an abort it
                 // triggers reaches this request.
                 Progress?.AddCancelRequestListener(progressCancelListener);

                req.UserAgent           = ralveto.Utils.UserAgent;
                if(Metadata != null && Metadata.HasKeys())
                {
                    for (int i = 0, size = Metadata.Count; i < size; i++)
                    {
                        req.Headers.Add( Metadata.GetKey(i), Metadata.Get(i) );
                    }
                }

                // set content type and optionally fill content
                if(ContentString == null && ContentData == null && string.IsNullOrEmpty(ContentFilePath) )
                {
                    req.Method = "GET";

                    // The wait is registered on the IAsyncResult's handle with req as state; if
                    // the response does not complete within the timeout, the request is aborted.
                    IAsyncResult response = req.BeginGetResponse(beginGetResponseCallback, null);
                    int timeout = Timeout > 0 ? Timeout : 100000;

                    ThreadPool.RegisterWaitForSingleObject(response.AsyncWaitHandle, new WaitOrTimerCallback(getResponseTimeoutCallback.Invoke), req, timeout, true);
                }else
                {
                    if(!string.IsNullOrEmpty(ContentFilePath))
                    {
                        req.Method = "PUT";

                        // The request object will use memory to buffer the data so that large amounts of data can be sent to the server.
                        IAsyncResult sendRequest = req.BeginGetRequestStream(beginSendRequestCallback, null);
                        int timeout = Timeout > 0 ? Timeout : 100000;
                        // For the send stage the timeout covers only obtaining the request stream;
                        // the response stage registers its own.
                        ThreadPool.RegisterWaitForSingleObject(sendRequest.AsyncWaitHandle, new WaitOrTimerCallback(sendRequestTimeoutCallback.Invoke), req, timeout, true);
                    }else
                    {
                        req.Method = "POST";

                        // A multipart POST prepares no body here; the send callback writes it and
                        // sets ContentType.
                        if(ContentData == null)
                        {
                            req.ContentType         = "application/x-www-form-urlencoded";//XML data type is "text/xml"
                            _requestBody = Encoding.UTF8.GetBytes(ContentString);
                            req.ContentLength = _requestBody.Length;
                        }
                        IAsyncResult sendRequest = req.BeginGetRequestStream(beginSendRequestCallback, null);
                        int timeout = Timeout > 0 ? Timeout : 100000;
                        ThreadPool.RegisterWaitForSingleObject(sendRequest.AsyncWaitHandle, new WaitOrTimerCallback(sendRequestTimeoutCallback.Invoke), req, timeout, true);
                    }
                }
            }catch(Exception e)
            {
                postAnswer(e);
            }
        }
        #endregion

        #region private methods
        /// <summary>
        /// Maps an exception onto Error, ErrorMessage, ErrorInfo, webExceptionStatus and
        /// ResponseStatusCode; any pending cancel request takes precedence over the exception's
        /// type.
        /// </summary>
        void parseException(Exception e)
        {
            // assume the cancel state as a result of aborted connection (because of the system behavior)
            if(Progress?.isCancelRequest() ?? false)
            {
                ErrorMessage = "User Cancel";
                ErrorInfo    = "User Cancel";
                Error        = WebRequestWrapErrorEnum.UserCancel;
                return;
            }

            ErrorMessage = e.Message;
            ErrorInfo    = e.ToString();
            // One level of wrapping is removed, so an exception whose inner exception is a
            // WebException is classified as that WebException, while the messages keep the outer
            // text.
            if(!(e is WebException) && e.InnerException != null && e.InnerException is WebException )
            {
                e = e.InnerException;
            }

            if(e is WebException)
            {
                Error  = WebRequestWrapErrorEnum.WebException;

                WebException webException = e as WebException;
                webExceptionStatus = webException.Status;

                // An abort from a timeout callback surfaces as RequestCanceled; timeoutAbort turns
                // it into Timeout, while a user cancel has already been handled above.
                if( webExceptionStatus == WebExceptionStatus.RequestCanceled && timeoutAbort)
                    webExceptionStatus = WebExceptionStatus.Timeout;

                // Response is set for HTTP errors such as 404 or 500, so their status code reaches
                // ResponseStatusCode; for connection failures it is null and the status stays as
                // it was.
                HttpWebResponse errorResponse = (HttpWebResponse) webException.Response;

                if (errorResponse != null)
                {
                    ResponseStatusCode  = errorResponse.StatusCode;
                }
            }else
            if(e is IOException)
            {
                // Order matters: an IOException wrapping a SocketException becomes
                // SocketException, any other IOException stays IOException, and the
                // SocketException test below sees only exceptions that are not IOExceptions.
                if ( e.InnerException != null && e.InnerException is SocketException)
                {
                    Error  = WebRequestWrapErrorEnum.SocketException;
                }else
                {
                    Error  = WebRequestWrapErrorEnum.IOException;
                }
            }else
            if( e is SocketException || (e.InnerException != null && e.InnerException is SocketException) )
            {
                Error  = WebRequestWrapErrorEnum.SocketException;
            }else
            if( e is OutOfMemoryException )
            {
                Error    = WebRequestWrapErrorEnum.OutOfMemoryException;
            }else
            if( e is UserCancelException )
            {
                Error  = WebRequestWrapErrorEnum.UserCancel;
            }else
            {
                Error  = WebRequestWrapErrorEnum.Unexpected;
            }
        }
        #endregion
    }
}
