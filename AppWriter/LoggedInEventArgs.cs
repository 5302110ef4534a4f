using System;

namespace AppWriter
{
    /// <summary>
    /// Raised after a sign-in; IsFreshLogin is false only for the automatic sign-in at start-up.
    /// </summary>
    public class LoggedInEventArgs : EventArgs
    {
        public LoggedInEventArgs(bool isFreshLogin)
        {
            IsFreshLogin = isFreshLogin;
        }

        public bool IsFreshLogin { get; }
    }
}
