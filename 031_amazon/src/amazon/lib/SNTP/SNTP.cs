/*
 * Result types for a server time query. ErrorData starts out not in error and is marked as failed
 * when built from a message or from an exception, whose message becomes its text.
 * QueryServerCompletedEventArgs carries the returned data, a success flag and an ErrorData that is
 * non-null from construction.
 */
using System;
using System.Net.Sockets;

namespace amazon.lib.SNTP
{
    public class ErrorData
    {
        public bool Error { get; private set; }
        public string ErrorText { get; private set; }

        public System.Exception Exception { get; private set; }

        internal ErrorData( string errorText )
        {
            ErrorText = errorText;
            Error = true;
        }

        internal ErrorData( System.Exception exception )
        {
            ErrorText = exception.Message;
            Exception = exception;
            Error = true;
        }

        internal ErrorData()
        {
        }
    }

    public class QueryServerCompletedEventArgs : EventArgs
    {
        public SNTPData Data { get; internal set; }

        public ErrorData ErrorData { get; internal set; }

        public bool Succeeded { get; internal set; }

        internal QueryServerCompletedEventArgs()
        {
            // Create an error object, but until we have an error state, it will be in error state = false.
            ErrorData = new ErrorData();
        }
    }
}
