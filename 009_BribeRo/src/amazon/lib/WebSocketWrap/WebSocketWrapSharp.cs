/*
 * Adapts a WebSocketSharp socket to IWebSocketWrap. The constructor creates the socket for a URL,
 * relays its open, binary message, close and log events to this class's own events, and applies
 * the configured proxy when it is valid and switched on. The other members pass straight to the
 * socket, and ReadyState and LogLevel are converted by numeric casts between the two enum types.
 * InternalImpl hands out the underlying socket itself.
 */
using System;
using System.Windows.Threading;
using WebSocketSharp;
using static ralveto.Utils;

namespace amazon.lib.WebSocketWrap
{
	public class WebSocketWrapSharp : IWebSocketWrap
	{
		private WebSocketSharp.WebSocket socket;

		public WebSocketWrapState ReadyState
		{
			get
			{
				return (WebSocketWrapState)socket.ReadyState;
			}
		}

		public WebSocketWrapLogLevel LogLevel
		{
			get
			{
				return (WebSocketWrapLogLevel)socket.Log.Level;
			}
			set
			{
				socket.Log.Level = (WebSocketSharp.LogLevel)value;
			}
		}

		public event Action OnOpen;

		public event Action<byte[]> OnMessage;

		public event Action OnClose;

		public event Action<string> LogOutput;

		public TimeSpan WaitTime
		{
			get
			{
				return socket.WaitTime;
			}
			set
			{
				socket.WaitTime = value;
			}
		}

		public void ConnectAsync()
		{
			socket.ConnectAsync();
		}

		public void Send(byte[] data)
		{
			socket.Send(data);
		}

		public void Close()
		{
			socket.Close();
		}

		public object InternalImpl
		{
			get
			{
				return socket;
			}
		}

        public WebSocketWrapSharp(string url)
        {
            socket = new WebSocketSharp.WebSocket(url);

            socket.OnOpen += (sender, e) =>
            {
                if (OnOpen != null) OnOpen();
            };

            socket.OnMessage += (sender, e) =>
            {
                // Text messages are dropped; only binary frames reach OnMessage, as raw bytes.
                if (OnMessage != null && e.IsBinary) OnMessage(e.RawData);
            };

            socket.OnClose += (sender, e) =>
            {
                if (OnClose != null) OnClose();
            };

            socket.Log.Output += (logData, message) =>
            {
                if (LogOutput != null) LogOutput(logData.Message);
            };

            ProxySetting proxySetting = amazon.lib.Web.ProxySettings;
            if (proxySetting.IsValid && proxySetting.IsOn)
            {
                try
                {
                    string proxyURL = proxySetting.host + ":" + proxySetting.port;
                    if (!proxyURL.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase)) proxyURL = "http://" + proxyURL;
                    socket.SetProxy(proxyURL, proxySetting.UserName, proxySetting.Password);
                }
                catch(Exception ex)
                {
                    // A failure while setting the proxy is logged instead of thrown, so
                    // construction still completes.
                    amazon.lib.Log.Write("WebSocketWrapSharp: {0}", ex.ToString());
                }
            }
        }
    }
}
