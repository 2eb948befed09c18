/*
 * Abstraction over a WebSocket client: callers set WaitTime and LogLevel, subscribe to open,
 * message, close and log events, call ConnectAsync, then Send byte frames and Close.
 */
using System;
using System.Net.WebSockets;


namespace amazon.lib.WebSocketWrap
{
    public enum WebSocketWrapLogLevel
    {
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }

    /// <summary>
    /// ReadyState reports these, matching the four standard WebSocket ready states.
    /// </summary>
    public enum WebSocketWrapState
    {
        Connecting,
        Open,
        Closing,
        Closed
    }

    public interface IWebSocketWrap
    {
        //
        event Action OnOpen;
        event Action<byte[]> OnMessage;
        event Action OnClose;
        event Action<String> LogOutput;

        // in
        TimeSpan WaitTime { get; set; }


        // out
        WebSocketWrapState ReadyState { get; }


        // out for debug only !!!
        object InternalImpl { get; }


        WebSocketWrapLogLevel LogLevel { get; set; }


        //
        void ConnectAsync();
        void Send(byte[] data);
        void Close();
    }
}
