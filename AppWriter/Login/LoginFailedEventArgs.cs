/*
 * Carries a failed login's error code, such as BROWSER_LOGIN_TIMEOUT, to LoginFailed handlers.
 */
using System;

namespace AppWriter.Login
{
    public class LoginFailedEventArgs : EventArgs
    {
        public string ErrorCode { get; }

        public LoginFailedEventArgs(string errorCode)
        {
            ErrorCode = errorCode;
        }
    }
}
