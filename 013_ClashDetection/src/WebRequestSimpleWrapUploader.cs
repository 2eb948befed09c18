/*
 * Sends a simple web request through an uploader service by RPC instead of performing it here.
 * Every property reads and writes one message object, which RequestAsync serializes as the call's
 * payload. The reply's response bytes and exception message are copied back into that same object.
 * RequestSync wraps RequestAsync and blocks on an event until the answer callback runs.
 */
using IO=System.IO;
using ralveto;

class WebRequestSimpleWrapUploader: IWebRequestSimpleWrap
{
public string Url { get{ return req.Url; } set{ req.Url=value; } }
public bool KeepAlive { get{ return req.KeepAlive; } set{ req.KeepAlive=value; } }
public int Timeout { get{ return req.Timeout; } set{ req.Timeout=value; } }
public string UserAgent { get{ return req.UserAgent; } set{ req.UserAgent=value; } }
public string ContentType { get{ return req.ContentType; } set{ req.ContentType=value; } }
public byte[] ContentData { get{ return req.ContentData; } set{ req.ContentData=value; } }
// Response
public byte[] ResponceData { get{ return req.ResponceData; } set{ req.ResponceData=value; } }
public string ExceptionMessage { get{ return req.ExceptionMessage; } set{ req.ExceptionMessage=value; } }
// Impl.
DorviLin.MsgWebRequestSimple req=new DorviLin.MsgWebRequestSimple();
DorviLin.AppViewerMaster master;
public WebRequestSimpleWrapUploader(DorviLin.AppViewerMaster master)
{
	this.master=master;
}
public IWebRequestSimpleWrap RequestSync()
{
	// The answer callback signals this event, so WaitOne returns only after RequestAsync reports,
	// on whichever thread the reply arrives.
	System.Threading.AutoResetEvent sync=new System.Threading.AutoResetEvent(false);
	RequestAsync(
		(IWebRequestSimpleWrap _this)=>{ sync.Set(); }
	);
	sync.WaitOne();
	return this;
}
public void RequestAsync(System.Action<IWebRequestSimpleWrap> answer)
{
	System.Action doAnswer=()=>
	{
		if (answer!=null) answer(this);
	};
	master.RequestUploaderStart((DorviLin.AppCommon uploader)=>
	{
		if (uploader==null)
		{
			ExceptionMessage="Service Down";
			doAnswer();
			return;
		}
		uploader.rpc.request(uploader,"rpcRequestUploaderWebRequestSimple",DorviLin.MsgWebRequestSimple.SerializeToBytes(req),
			(DorviLin.RPC.Result rpcRes,byte[] data)=>
		{
			if (rpcRes==DorviLin.RPC.Result.ok &&
				data!=null)
			{
				DorviLin.MsgWebRequestSimple res=DorviLin.MsgWebRequestSimple.Deserialize(data);
				// Only the two response fields come from the reply; request fields stay as the
				// caller set them.
				this.req.ResponceData=res.ResponceData;
				this.req.ExceptionMessage=res.ExceptionMessage;
				doAnswer();
			}
			else
			{
				ExceptionMessage="Service Down";
				doAnswer();
			}
		});
	});
}
}
