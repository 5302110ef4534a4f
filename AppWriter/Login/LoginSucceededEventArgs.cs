using System;
using AppWriter.GarveTec_API;

namespace AppWriter.Login
{
    /// <summary>
    /// Carries the user info read after a login that passed the license check.
    /// </summary>
    public class LoginSucceededEventArgs : EventArgs
    {
        public UserInfo UserInfo { get; }

        public LoginSucceededEventArgs(UserInfo userInfo)
        {
            UserInfo = userInfo;
        }
    }
}
