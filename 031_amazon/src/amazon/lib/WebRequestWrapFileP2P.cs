/*
 * Carries out a file upload or download over an RPC connection instead of HTTP, behind the same
 * IWebRequestWrap surface as the HTTP wrapper. RequestAsync checks the connection and the cancel
 * state first. It then picks upload when ContentFilePath is set, or download when ResponseFilePath
 * is set. Each direction starts a named rpc task with a TaskPipeClient. Upload sends a frame of up
 * to 4096 bytes each time the peer asks with NextFrame. Download writes incoming frames to the
 * response file and asks for the next one. Both finish with a Finger control that carries a hash
 * of the whole file. The fileStream field is shared between the pipe callbacks and the final
 * answer step, which closes it, removes a partial download on error and passes on only the first
 * answer.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Threading;
using DorviLin;
using RPC = QuavoBex.RPC;
using ralveto;
using vim;

namespace amazon.lib
{
    public class WebRequestWrapFileP2P : IWebRequestWrap
    {
        /// <summary>
        /// Control codes sent as the integer of a MsgArg on the pipe's control channel; the numeric
        /// values are what gets serialized, so renumbering changes what is sent.
        /// </summary>
        private enum Cmd
        {
            NextFrame = 0,
            Finger    = 1
        }

        /// <summary>
        /// Connection that starts the upload and download tasks; RequestAsync reports ServerDown
        /// without creating a pipe when it is null or not connected.
        /// </summary>
        private RPC     rpc;
        /// <summary>
        /// File open for the transfer in progress. Upload reads it, download creates it lazily and
        /// writes it, and whichever step finishes first closes and clears it, including the answer
        /// step in RequestAsync.
        /// </summary>
        private FileStream fileStream;

        public WebRequestWrapFileP2P(RPC rpc)
        {
            this.rpc = rpc;
        }

        /// <summary>
        /// Streams ContentFilePath to the peer in frames the peer pulls. The control handler is
        /// installed before rpc.task starts, so it is in place when the first NextFrame arrives. An
        /// open or read error is recorded in Error, ErrorMessage and ErrorInfo, the answer is
        /// invoked and Progress is asked to cancel.
        /// </summary>
        void upload(Action answer)
        {
            RPC.TaskPipeClient pipe = new RPC.TaskPipeClient();
            pipe.OnGetControl = (msg) =>
            {
                try
                {
                    MsgArg arg = MsgArg.Deserialize(msg);
                    if( (Cmd)arg.asInt.val == Cmd.NextFrame )
                    {
                        // The bytes remaining decide the reply: zero ends the transfer with a
                        // Finger, otherwise up to 4096 bytes go out. For a 10000-byte file the
                        // replies are frames of 4096, 4096 and 1808 bytes, and the fourth
                        // NextFrame gets the Finger.
                        long bytesleft = fileStream.Length - fileStream.Position;
                        if (bytesleft == 0)
                        {
                            // The stream is closed and cleared before hashing, so the answer step
                            // in RequestAsync finds nothing left to close.
                            fileStream.Close();
                            fileStream = null;
                            // finger
                            ulong finger = vim.Hash.file(ContentFilePath);
                            // The Finger reply carries the 64-bit file hash in asUInt64 next to
                            // the command code.
                            pipe.PutControl(MsgArg.SerializeToBytes( new MsgArg() {asInt = new MsgArgInt(){val=(int)Cmd.Finger}, asUInt64 = new MsgArgUInt64(){val=finger}}) );
                            return;
                        }
                        if(bytesleft > 4096)       bytesleft = 4096;
                        byte[] data = new byte[bytesleft];
                        int gut = fileStream.Read(data, 0, (int)bytesleft);
                        // A read that returns fewer bytes than were reported as remaining is
                        // treated as an IOException, and the frame is not sent.
                        if(gut == bytesleft)
                        {
                            pipe.Put(data);
                        }else
                        {
                            Error = WebRequestWrapErrorEnum.IOException;
                            answer.Invoke();
                            Progress.CancelRequest();
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                    Error        = e is IOException ? WebRequestWrapErrorEnum.IOException : WebRequestWrapErrorEnum.Unexpected;
                    ErrorMessage = e.Message;
                    ErrorInfo    = e.ToString();
                    answer.Invoke();
                    Progress.CancelRequest();
                }
            };

            try
            {
                // FileShare.Read lets other readers open the file during the upload but keeps
                // writers out.
                fileStream= new FileStream(ContentFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
                Error        = ex is IOException ? WebRequestWrapErrorEnum.IOException : WebRequestWrapErrorEnum.Unexpected;
                ErrorMessage = ex.Message;
                ErrorInfo    = ex.ToString();
                answer.Invoke();
                Progress.CancelRequest();
                return;
            }
            // The task arguments are the Url and the total file length in bytes; Progress and the
            // pipe travel with the task.
            rpc.task("rpcTaskUploadFile", MsgArg.SerializeToBytes( new MsgArg()
                { asString   = Url, 
                asUInt64 = new MsgArgUInt64() {val = (UInt64)fileStream.Length }
            } ), (rpcRes, data) =>
            {
                // A reply with an integer sets Error from that value and copies its string into
                // both messages; a reply without one leaves Error as it was. A non-OK result or
                // missing data is reported as ServerDown, with the result name in ErrorInfo.
                if (rpcRes == RPC.Result.OK && data != null)
                {
                    MsgArg arg = MsgArg.Deserialize(data);
                    if (arg.asInt != null)
                    {
                        Error = (WebRequestWrapErrorEnum)(arg.asInt.val);
                        ErrorMessage = ErrorInfo = arg.asString;
                    }
                }else
                {
                    Error        = WebRequestWrapErrorEnum.ServerDown;
                    ErrorMessage = "Service Down";
                    ErrorInfo    = $"Service Down: {rpcRes.ToString()}";
                }
                // The answer runs on completion even if a pipe callback already invoked it after
                // an error; doAnswer passes on only the first call.
                answer.Invoke();
            }, Progress, pipe);
        }

        /// <summary>
        /// Receives the response into ResponseFilePath. Data frames arrive through OnGet and the
        /// end of the transfer through OnGetControl; on completion the answer is moved to a
        /// thread-pool thread.
        /// </summary>
        void download(Action answer)
        {
            RPC.TaskPipeClient pipe = new RPC.TaskPipeClient();
            pipe.OnGet = (msg) =>
            {
                try
                {
                    // The file and its directory are created only when the first frame arrives, so
                    // a transfer that fails before any data has created no file.
                    if(fileStream == null)
                    {
                        ralveto.Utils.EnsureDirectory(ResponseFilePath);
                        fileStream = File.Create(ResponseFilePath);
                    }
                    fileStream.Write(msg, 0, msg.Length);
                    // Each written frame is acknowledged with NextFrame, the same request the
                    // upload side answers with its next frame.
                    pipe.PutControl(MsgArg.SerializeToBytes( new MsgArg() {asInt = new MsgArgInt(){val=(int)Cmd.NextFrame}}) ); // request next frame
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                    Error        = e is IOException ? WebRequestWrapErrorEnum.IOException : WebRequestWrapErrorEnum.Unexpected;
                    ErrorMessage = e.Message;
                    ErrorInfo    = e.ToString();
                    answer.Invoke();
                    Progress.CancelRequest();
                }
            };

            pipe.OnGetControl = (msg) =>
            {
                try
                {
                    MsgArg arg = MsgArg.Deserialize(msg);
                    // Only Finger is handled here, and other control codes are ignored. The file
                    // is closed first so everything written is flushed before hashing, and the
                    // local hash is then sent back in the same Finger form that upload sends.
                    if( (Cmd)arg.asInt.val ==  Cmd.Finger )
                    {
                        // finger
                        if(fileStream != null)
                        {
                            fileStream.Close(); fileStream = null;
                        }
                        ulong finger = vim.Hash.file(ResponseFilePath);
                        pipe.PutControl(MsgArg.SerializeToBytes( new MsgArg() {asInt = new MsgArgInt(){val=(int)Cmd.Finger}, asUInt64 = new MsgArgUInt64(){val=finger}}) );
                    }
                }
                catch (Exception e)
                {
                    Log.Write("{0}", e.ToString());
                    Error        = e is IOException? WebRequestWrapErrorEnum.IOException : WebRequestWrapErrorEnum.Unexpected;
                    ErrorMessage = e.Message;
                    ErrorInfo    = e.ToString();
                    answer.Invoke();
                    Progress.CancelRequest();
                }
            };
            rpc.task("rpcTaskDownloadFile", MsgArg.SerializeToBytes( new MsgArg() {asString   = Url}), (rpcRes, data) =>
            {
                // Same result mapping as in upload.
                if (rpcRes == RPC.Result.OK && data != null)
                {
                    MsgArg arg = MsgArg.Deserialize(data);
                    if (arg.asInt != null)
                    {
                        Error = (WebRequestWrapErrorEnum)(arg.asInt.val);
                        ErrorMessage = ErrorInfo = arg.asString;
                    }
                }else
                {
                    Error        = WebRequestWrapErrorEnum.ServerDown;
                    ErrorMessage = "Service Down";
                    ErrorInfo    = $"Service Down: {rpcRes.ToString()}";
                }
                // this is one of the very few occasions where a continuation has to be run in a different thread
                ThreadPool.QueueUserWorkItem((_state) => 
                {
                    try{ answer.Invoke(); } catch (Exception e) {  Log.Write("{0}", e.ToString());  }
                });

            }, Progress, pipe);
        }


        /// <summary>
        /// Blocks the calling thread on an AutoResetEvent until RequestAsync reports back, then
        /// returns this object with its result and error fields filled.
        /// </summary>
        public IWebRequestWrap RequestSync()
        {
            AutoResetEvent autoEvent = new AutoResetEvent(false);
            RequestAsync( (_this)=>{autoEvent.Set();} );
            autoEvent.WaitOne();
            return this;
        }

        /// <summary>
        /// Starts the transfer and arranges for the caller's answer to be delivered.
        /// </summary>
        public void RequestAsync(Action<IWebRequestWrap> answer)
        {
            // Final step for every path. Taking answer under the lock and setting it to null makes
            // the callback run once, even though a transfer can reach this step both from a
            // failing pipe callback and from the rpc completion. This step also closes a stream
            // left open and deletes ResponseFilePath when Error is not None, so a failed download
            // leaves no partial file.
            Action doAnswer = () =>
            {
                Action<IWebRequestWrap> aw = null;
                lock(this)
                {
                    aw = answer;
                    answer = null;
                }
                if(fileStream != null)
                {
                    try   { fileStream.Close(); }  catch {}
                    fileStream = null;
                }
                if(Error != WebRequestWrapErrorEnum.None && !string.IsNullOrEmpty(ResponseFilePath))
                {
                    try   { File.Delete(ResponseFilePath); }  catch {}
                }
                if(aw != null) 
                    aw.Invoke(this);
            };

            // Failures found before any rpc task starts are delivered through MainThreadActions,
            // not on the calling thread.
            Action toMainDoAnswer = () =>
            {
                MainThreadActions.Add(()=>{ doAnswer();});
            };


            try
            {
                if(rpc == null || !rpc.IsConnected)
                {
                    Error        = WebRequestWrapErrorEnum.ServerDown;
                    ErrorInfo    = ErrorMessage = "Service Down";
                    toMainDoAnswer();
                    return;
                }

                if(Progress?.isCancelRequest() ?? false)
                {
                    Error        = WebRequestWrapErrorEnum.UserCancel;
                    ErrorMessage = "User Cancel";
                    toMainDoAnswer();
                    return;
                }

                // ContentFilePath wins when both paths are set; with neither, the request fails as
                // Unknown operation.
                if(!string.IsNullOrEmpty(ContentFilePath))
                {
                    upload(doAnswer);
                    return;
                }
                if(!string.IsNullOrEmpty(ResponseFilePath))
                {
                    download(doAnswer);
                    return;
                }
                Error         = WebRequestWrapErrorEnum.Unexpected;
                ErrorInfo    = ErrorMessage = "Unknown operation";
                toMainDoAnswer();
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
                Error        = WebRequestWrapErrorEnum.Unexpected;
                ErrorMessage = e.Message;
                ErrorInfo    = e.ToString();
                toMainDoAnswer();
            }
        }

        // Request

        public string                   Url                         {get;set;}

            // data to be uploaded: one of the following. if none of them - GET
        public string                   ContentString               {get;set;}  // string -> x-www-form-urlencode
        public List<Web.MultipartFormDataItem>   ContentData         {get;set;}  // set content type to "multipart/form-data"
        /// <summary>
        /// A non-empty value selects upload in RequestAsync.
        /// </summary>
        public string                   ContentFilePath             {get;set;}  // upload file


        public int                      Timeout                     {get;set;}  // general in milliseconds. <= 0 - the default internet timeout

        public string                   UserAgent                   {get;set;}
        public NameValueCollection      Metadata                    {get;set;}

        /// <summary>
        /// Checked before the transfer starts and asked to cancel on any transfer error; it is also
        /// handed to rpc.task along with the pipe.
        /// </summary>
        public ralveto.ProgressAsyncInterface    Progress                    {get;set;}
        public WebRequestWrapOptionsEnum Options                     {get;set;}


        // response

        public HttpStatusCode           ResponseStatusCode          {get;private set;}  // {  400 ... 5xx are invalid responses}
        public string                   ResponseType                {get;private set;}

        public Stream                   ResponseStream              {get;set;}
        /// <summary>
        /// Destination of a download, used when ContentFilePath is empty; the answer step deletes
        /// the file whenever Error is not None.
        /// </summary>
        public string                   ResponseFilePath            {get;set;}
        public string                   Response                    {get;private set;}  // mutually exclusive with ResponseStream and ResponseFile

        public NameValueCollection      ResponseMetadata            {get;set;}

        // Error info

        public WebRequestWrapErrorEnum  Error                       {get;private set;}

        public string                   ErrorMessage                {get;private set;}  // short one liner, if available
        public string                   ErrorInfo                   {get;private set;}  // full info message - multiple lines, etc

        // only if Error == WebRequestWrapErrorEnum.WebException
        public WebExceptionStatus       webExceptionStatus          {get;private set;}
    }
}
