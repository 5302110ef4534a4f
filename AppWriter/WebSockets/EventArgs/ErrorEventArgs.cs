/*
 * Wraps the exception a connection reports; SttManager rethrows it as an inner exception.
 */
using System;

namespace AppWriter.WebSockets.EventArgs
{
    public class ErrorEventArgs
    {
        public Exception Exception;

        public ErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }
    }
}
