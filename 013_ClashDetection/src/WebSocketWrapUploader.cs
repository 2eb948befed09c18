/*
 * Exposes a WebSocket interface whose connection is held by an uploader service, reached through
 * an RPC task and a task pipe. The constructor stores the URL and proxy settings in a connect
 * message. ConnectAsync creates a fresh pipe whose OnGet and OnGetControl receive data and control
 * messages, then starts the task with that message. ReadyState becomes Open on a Connect control,
 * Closing when Close is called, and Closed on a Close control, when the task ends, or when no
 * uploader is available. Send and Close act only while Open, and every ConnectAsync replaces the
 * pipe so callbacks from an older one return without effect.
 */
using System;
using amazon.lib;
using WebSocketWrap=amazon.lib.WebSocketWrap;
using ralveto;

class WebSocketWrapUploader: amazon.lib.WebSocketWrap.IWebSocketWrap
{
	DorviLin.AppViewerMaster master;
	DorviLin.RPC.TaskPipeClient taskPipeClient;
	/// <summary>
	/// Connect message; WaitTime and LogLevel write into it, so they reach the uploader only if set
	/// before ConnectAsync serializes it.
	/// </summary>
	DorviLin.MsgWebSocket msgConnect=new DorviLin.MsgWebSocket();
	ProgressAsyncInterface progress;
public WebSocketWrapUploader(DorviLin.AppViewerMaster master, string url)
{
	this.master=master;
	msgConnect.url=url;
	ralveto.Utils.ProxySetting proxy=amazon.lib.Web.ProxySettings;
	if (proxy.IsValid && proxy.IsOn)
	{
		try
		{
			string scheme="http://";
			string proxyUrl=proxy.host+":"+proxy.port;
			if (!url.StartsWith(scheme,StringComparison.InvariantCultureIgnoreCase)) proxyUrl=scheme+proxyUrl;
			msgConnect.proxy_url=proxyUrl;
			msgConnect.proxy_login=proxy.UserName;
			msgConnect.proxy_pwd=proxy.Password;
		}
		catch (System.Exception ex)
		{
			// A failure here is only logged; the connection goes ahead with whichever proxy fields
			// were already set.
			Log.Write("WebSocketWrapUploader: {0}",ex.ToString());
		}
	}
}
    public event System.Action OnOpen ;
    public event System.Action<byte[]> OnMessage ;
    public event System.Action OnClose ;
    public event System.Action<string> LogOutput ;

    public WebSocketWrap.WebSocketWrapState ReadyState { get; private set; }

    public TimeSpan WaitTime
    {
        // Stored as raw ticks, so 5 seconds is kept as 50,000,000.
        get { return new TimeSpan((long) msgConnect.wait_time); }
        set { msgConnect.wait_time=(ulong) value.Ticks; }
    }

    public WebSocketWrap.WebSocketWrapLogLevel LogLevel
    {
        get { return (WebSocketWrap.WebSocketWrapLogLevel) msgConnect.log_level; }
        set { msgConnect.log_level=(int) value; }
    }

    private void log( WebSocketWrap.WebSocketWrapLogLevel logLevel, string message)
    {
        if (LogOutput==null) return;
        // A message passes only when its level's value is at least LogLevel's value.
        if (logLevel<LogLevel) return;
        LogOutput("WebSocketWrapUploader: "+message);
    }

    public void ConnectAsync()
    {
        // Captured by the callbacks below and compared with the field, which a later ConnectAsync
        // overwrites.
        DorviLin.RPC.TaskPipeClient task=new DorviLin.RPC.TaskPipeClient { OnGet=OnGet, OnGetControl=OnGetControl };
        taskPipeClient=task;
        progress=new ProgressAsyncBase(null,false);
        msgConnect.code=DorviLin.MsgWebSocket.Code.Connect;
        log(WebSocketWrap.WebSocketWrapLogLevel.Trace, "ConnectAsync 0");
        master.RequestUploaderStart((DorviLin.AppCommon uploader)=>{
            if (uploader==null)
            {
                log(WebSocketWrap.WebSocketWrapLogLevel.Error, "ConnectAsync: uploader == null");
                if (task!=taskPipeClient) return; // reconnect
                log(WebSocketWrap.WebSocketWrapLogLevel.Trace, "ConnectAsync end 2");
                // Raises OnClose at most once per transition: if a Close control already set
                // Closed, the task ending adds nothing.
                if (ReadyState!=WebSocketWrap.WebSocketWrapState.Closed)
                {
                    ReadyState=WebSocketWrap.WebSocketWrapState.Closed;
                    if (OnClose!=null)
                    {
                        log(WebSocketWrap.WebSocketWrapLogLevel.Trace, "ConnectAsync OnClose1");
                        OnClose();
                    }
                }
                return;
            }
            log(WebSocketWrap.WebSocketWrapLogLevel.Trace, "ConnectAsync 1");
            uploader.rpc.task(uploader,
                              "rpcTaskUploaderWebSocket",
                              DorviLin.MsgWebSocket.SerializeToBytes(msgConnect),
                (DorviLin.RPC.Result rpcRes,byte[] data)=>{
                    log(WebSocketWrap.WebSocketWrapLogLevel.Trace, "ConnectAsync end 0");
                    if (task!=taskPipeClient) return; // reconnect
                    log(WebSocketWrap.WebSocketWrapLogLevel.Trace, "ConnectAsync end 1");
                    if (ReadyState!=WebSocketWrap.WebSocketWrapState.Closed)
                    {
                        ReadyState=WebSocketWrap.WebSocketWrapState.Closed;
                        if (OnClose!=null)
                        {
                            log(WebSocketWrap.WebSocketWrapLogLevel.Trace, "ConnectAsync OnClose0");
                            OnClose();
                        }
                    }
                },progress,task);
        });
    }

    /// <summary>
    /// Handles control messages from the pipe; Log messages go to LogOutput without the LogLevel
    /// filter, and unknown codes are ignored.
    /// </summary>
    public void OnGetControl(byte[] data)
    {
        DorviLin.MsgWebSocket msg=DorviLin.MsgWebSocket.Deserialize(data);
        switch (msg.code)
        {
            case DorviLin.MsgWebSocket.Code.Connect: ReadyState=WebSocketWrap.WebSocketWrapState.Open;
                                          if (OnOpen!=null)
                                          {
                                              log(WebSocketWrap.WebSocketWrapLogLevel.Trace, "OnGetControl OnOpen");
                                              OnOpen();
                                          }
                                         break;
            case DorviLin.MsgWebSocket.Code.Close: ReadyState=WebSocketWrap.WebSocketWrapState.Closed;
                                          if (OnClose!=null)
                                          {
                                              log(WebSocketWrap.WebSocketWrapLogLevel.Trace, "OnGetControl OnClose");
                                              OnClose();
                                          }
                                         break;
            case DorviLin.MsgWebSocket.Code.Log: if ( LogOutput != null ) LogOutput( msg.log_msg ) ; break;
            default: return;
        }
    }

    private void OnGet(byte[] data)
    {
        if (OnMessage!=null)
        {
            // A null payload is logged as length 0 and still passed to OnMessage.
            log(WebSocketWrap.WebSocketWrapLogLevel.Trace, string.Format("OnGet OnMessage {0}", data==null ? 0:data.Length));
            OnMessage(data);
        }
    }

    public void Send(byte[] data)
    {
        if (taskPipeClient==null) return;
        // Data sent before the Connect control arrives, or after Close, is dropped silently.
        if (ReadyState!=WebSocketWrap.WebSocketWrapState.Open) return;
        log(WebSocketWrap.WebSocketWrapLogLevel.Trace, string.Format("Send {0}", data==null ? 0:data.Length));
        taskPipeClient.Put(data);
    }

    public void Close()
    {
        if (taskPipeClient==null) return;
        if (ReadyState!=WebSocketWrap.WebSocketWrapState.Open) return;
        log(WebSocketWrap.WebSocketWrapLogLevel.Trace, "Close");
        DorviLin.MsgWebSocket msg=new DorviLin.MsgWebSocket();
        msg.code=DorviLin.MsgWebSocket.Code.Close;
        // Closed and OnClose follow later, from the Close control or the end of the task.
        ReadyState=WebSocketWrap.WebSocketWrapState.Closing;
        taskPipeClient.PutControl(DorviLin.MsgWebSocket.SerializeToBytes(msg));
    }
    /// <summary>
    /// No underlying socket object is exposed.
    /// </summary>
    public object InternalImpl { get { return null; } }
}
