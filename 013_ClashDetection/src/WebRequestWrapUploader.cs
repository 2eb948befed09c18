/*
 * Runs a full web request as an RPC task on an uploader service and mirrors the outcome onto this
 * object. Scalar properties map straight onto one message object. The list, collection, stream and
 * progress properties live on the wrapper; RequestAsync converts them into the message before the
 * task and copies reply data back after it. Failures found before the task (no uploader,
 * cancellation, exceptions while building) answer through a queued callback, while reply outcomes
 * answer directly. RequestSync blocks on an event until either answer runs.
 */
using amazon.lib;
using System.Net;
using System.Threading;
using IO=System.IO;
using ralveto;
using Web = amazon.lib.Web;

class WebRequestWrapUploader: IWebRequestWrap
{
// url
public string Url { get{ return req.Url; } set{ req.Url=value; } }
// content
public string ContentString { get{ return req.ContentString; } set{ req.ContentString=value; } }
public System.Collections.Generic.List<Web.MultipartFormDataItem> ContentData { get; set; }
public string ContentFilePath { get{ return req.ContentFilePath; } set{ req.ContentFilePath=value; } }
// options
public int Timeout { get{ return req.Timeout; } set{ req.Timeout=value; } }
public string UserAgent { get{ return req.UserAgent; } set{ req.UserAgent=value; } }
/// <summary>
/// Sent as one pair per key by index; NameValueCollection.Get joins several values with commas, so
/// key "a" holding "1" and "2" goes out as "a"="1,2".
/// </summary>
public System.Collections.Specialized.NameValueCollection Metadata { get; set; }
public ProgressAsyncInterface Progress { get; set; }
// flags
public WebRequestWrapOptionsEnum Options { get{ return (WebRequestWrapOptionsEnum)req.Options; } set{ req.Options=(int)value; } }
// response
public System.Net.HttpStatusCode ResponseStatusCode { get{ return (HttpStatusCode)req.ResponseStatusCode; } private set{ req.ResponseStatusCode=(int)value; } }
public string ResponseType { get{ return req.ResponseType; } private set{ req.ResponseType=value; } }
/// <summary>
/// Only whether this is set travels to the uploader; returned bytes are then written into it at its
/// current position.
/// </summary>
public System.IO.Stream ResponseStream { get; set; }
public string ResponseFilePath { get{ return req.ResponseFilePath; } set{ req.ResponseFilePath=value; } }
public string Response { get{ return req.Response; } set{ req.Response=value; } }
/// <summary>
/// Must be created by the caller to receive anything; reply pairs are added, so a repeated name
/// gains values rather than replacing them.
/// </summary>
public System.Collections.Specialized.NameValueCollection ResponseMetadata { get; set; }
// Errors
public WebRequestWrapErrorEnum Error { get{ return (WebRequestWrapErrorEnum)req.Error; } private set{ req.Error=(int)value; } }
public string ErrorMessage { get{ return req.ErrorMessage; } private set{ req.ErrorMessage=value; } }
public string ErrorInfo { get{ return req.ErrorInfo; } private set{ req.ErrorInfo=value; } }
public System.Net.WebExceptionStatus webExceptionStatus { get{ return (WebExceptionStatus)req.webExceptionStatus; } private set{ req.webExceptionStatus=(int)value; } }
DorviLin.MsgWebRequest req=new DorviLin.MsgWebRequest();
DorviLin.AppViewerMaster master;
public WebRequestWrapUploader(DorviLin.AppViewerMaster master)
{
	this.master=master;
}
public IWebRequestWrap RequestSync()
{
	AutoResetEvent sync=new AutoResetEvent(false);
	RequestAsync(
		(IWebRequestWrap _this)=>{ sync.Set(); }
	);
	sync.WaitOne();
	return this;
}
public void RequestAsync(System.Action<IWebRequestWrap> answer)
{
	System.Action doAnswer=()=>
	{
		if (answer!=null) answer(this);
	};
	// Used on paths that answer before any RPC reply: the callback is queued on
	// vim.MainThreadActions instead of being invoked here.
	System.Action doAsyncAnswer=()=>
	{
		if (answer!=null) vim.MainThreadActions.Add(()=>{ answer(this); });
	};
	master.RequestUploaderStart((DorviLin.AppCommon uploader)=>
	{
		try
		{
			if (uploader==null)
			{
				Error=WebRequestWrapErrorEnum.ServerDown;
				ErrorInfo=ErrorMessage="Service Down";
				doAsyncAnswer();
				return;
			}
			// Checked before the message is built, so a cancelled request never reaches the
			// uploader.
			if (Progress!=null &&
				Progress.isCancelRequest())
			{
				Error=WebRequestWrapErrorEnum.UserCancel;
				ErrorMessage="User Cancel";
				doAsyncAnswer();
				return;
			}
			if (ContentData!=null &&
				ContentData.Count>0)
			{
				// Replaced only when the wrapper list has items; with a null or empty list the
				// message keeps whatever content list it already held.
				req.ContentData=new System.Collections.Generic.List<DorviLin.MsgMultipartFormDataItem>();
				foreach (var s0 in ContentData)
				{
					var d0=new DorviLin.MsgMultipartFormDataItem {
						name=s0.name,
						filename=s0.filename,
						content_type=s0.content_type,
						content_file_path=s0.content_file_path,
					};
					// The content bytes are copied into the message.
					if (s0.content!=null)
					{
						d0.content=new byte[s0.content.Length];
						System.Array.Copy(s0.content,d0.content,d0.content.Length);
					}
					req.ContentData.Add(d0);
				}
			} // if (ContentData!=null &&
			if (ResponseStream!=null)
			{
				req.asResponseStream=true;
			}
			if (Metadata!=null)
			{
				int i0,l0=Metadata.Count;
				req.Metadata=new System.Collections.Generic.List<DorviLin.MsgNameValue>();
				for (i0=0; i0<l0; i0++)
				{
					req.Metadata.Add(new DorviLin.MsgNameValue {
						name=Metadata.GetKey(i0),
						value=Metadata.Get(i0)
					});
				}
			}
			uploader.rpc.task(uploader,"rpcTaskUploaderWebRequest",
				DorviLin.MsgWebRequest.SerializeToBytes(req),
				(DorviLin.RPC.Result rpcRes,byte[] data)=>{
				if (rpcRes==DorviLin.RPC.Result.ok &&
					data!=null)
				{
					try
					{
						DorviLin.MsgWebRequest res=DorviLin.MsgWebRequest.Deserialize(data);
							req.ResponseStatusCode=res.ResponseStatusCode;
							req.ResponseType=res.ResponseType;
							req.Response=res.Response;
							// Bytes are written only when the reply carries a stream and the
							// caller supplied one.
							if (res.ResponseStream!=null && ResponseStream!=null)
							{
								ResponseStream.Write(res.ResponseStream,0,res.ResponseStream.Length);
							}
							if (res.ResponseMetadata!=null && ResponseMetadata!=null)
							{
								foreach (DorviLin.MsgNameValue nv in res.ResponseMetadata)
								{
									ResponseMetadata.Add(nv.name,nv.value);
								}
							}
							// Error fields are copied last; if anything above throws, the catch
							// sets Unexpected instead, while status and body fields already copied
							// remain.
							req.Error=res.Error;
							req.ErrorMessage=res.ErrorMessage;
							req.ErrorInfo=res.ErrorInfo;
							req.webExceptionStatus=res.webExceptionStatus;
					}
					catch (System.Exception ex)
					{
						Log.Write(ex.ToString());
						Error=WebRequestWrapErrorEnum.Unexpected;
						ErrorMessage=ex.Message;
						ErrorInfo=ex.ToString();
					}
					doAnswer();
				}
				else
				{
					Error=WebRequestWrapErrorEnum.ServerDown;
					ErrorMessage="Service Down";
					// Keeps the RPC result name for diagnosis, e.g. "Service Down: " followed by
					// rpcRes's enum name.
					ErrorInfo=string.Format("Service Down: {0}",rpcRes.ToString());
					doAnswer();
				}
			},Progress,null);
		}
		catch (System.Exception ex)
		{
			// Reached by failures while building the message or issuing the task; the reply
			// callback has its own handler.
			Log.Write(ex.ToString());
			Error=WebRequestWrapErrorEnum.Unexpected;
			ErrorMessage=ex.Message;
			ErrorInfo=ex.ToString();
			doAsyncAnswer();
		}
	});
}
}
