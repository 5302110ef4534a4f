/*
 * Event data for a logout, optionally carrying a third-party logout URL.
 */
using System;

namespace AppWriter
{
    public class LoggedOutEventArgs :EventArgs
    {
        public LoggedOutEventArgs() { }
        public string ThirdPartyLogoutUrl { get; set; }

    }
}
