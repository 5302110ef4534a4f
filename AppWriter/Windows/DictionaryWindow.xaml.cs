/*
 * Hosts a WebBrowser that shows dictionary content, either HTML passed in or a URL, in a
 * borderless window that is hidden rather than closed. Each time the window becomes visible it
 * writes the configured machine id into a WinINet cookie for the AppWriter host. After every page
 * load it reads that cookie back and passes any value to the service, so the page can replace it.
 * After each load the window also records its first real size and keeps later sizes between that
 * size and 90% of the primary screen's working height.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using AppWriter.Core;

namespace AppWriter.Windows
{
  public partial class DictionaryWindow
    {
        private readonly AppWriterService _service;
        /// <summary>
        /// Size captured after the first load that has a non-zero ActualHeight; zero means not yet
        /// recorded, and once set it is not reset.
        /// </summary>
        private double _originalHeight;
        private double _originalWidth;

        public DictionaryWindow(AppWriterService service)
        {
            InitializeComponent();
            _service = service;
        }

        [System.Runtime.InteropServices.DllImport("Wininet.dll")]
        public static extern int InternetSetCookieEx(string url, string cookieName, string cookieValue, int flags, int reserved = 0);

        [System.Runtime.InteropServices.DllImport("Wininet.dll")]
        public static extern bool InternetGetCookieEx(string url, string cookieName, StringBuilder cookieValue, ref int size, int flags, int reserved = 0);

        /// <summary>
        /// WinINet flag that lets GetCookie read HttpOnly cookies; it is only passed when GetCookie
        /// is called with httpOnly true.
        /// </summary>
        private int INTERNET_COOKIE_HTTPONLY = 0x00002000;

        private void MouseDownWindow(object sender, MouseButtonEventArgs e)
        {
            if(e.ChangedButton == MouseButton.Left)
                DragMove();
        }
        
        private void ClickClose(object sender, RoutedEventArgs e)
        {
            // Hide keeps the window and its browser alive, so SetHtml and NavigateTo can reuse
            // them the next time.
            Hide();
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if((bool)e.NewValue)
            {
                var hostUrl = string.Format("{0}://{1}", AppWriterService.APPWRITER_SCHEME, AppWriterService.APPWRITER_HOST);

                InternetSetCookieEx(hostUrl, "MID", ConfigurationManager.Configuration.MachineId, 0);
            }
        }

		public void SetHtml(string html)
		{
            Browser.NavigateToString(html);
            Activate();
		}


        public void NavigateTo(string url, bool isOnlineUrl)
        {
            Browser.Navigate(url);
            Browser.Margin = new Thickness(isOnlineUrl ? 0 : 8);
            Activate();
        }

        private void Browser_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            string autoScroll = "document.body.setAttribute('scroll', 'auto');";
            ((System.Windows.Controls.WebBrowser)sender).InvokeScript("execScript", autoScroll, "JavaScript");

            var hostUrl = string.Format("{0}://{1}", AppWriterService.APPWRITER_SCHEME, AppWriterService.APPWRITER_HOST);
            var mid = GetCookie(hostUrl, "MID", false);
            if(!string.IsNullOrEmpty(mid))
            {
                _service.SetMachineId(mid);
            }

            // try to adjust height after AW short dictionary badge has loaded, so we know how big it should be
            if (_originalHeight <= 0)
            {
                // If the window has no layout height yet, the method returns before recording
                // anything so a later load can capture the size; the cookie has already been
                // handled by then.
                if(ActualHeight <= 0)
                {
                    return;
                }

                _originalHeight = ActualHeight;
                _originalWidth = ActualWidth;
            }

            var dpiWidthFactor = 1.0;
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                // Converts pixels to WPF units; at 144 DPI the factor is 96 / 144 ≈ 0.667.
                dpiWidthFactor = 96 / g.DpiX;
            }

            // For example, a 1040-pixel working area at 96 DPI gives 1040 × 1 × 0.9 = 936 units.
            var maxAllowedHeight = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height * dpiWidthFactor * 0.9;
            if (_originalHeight > maxAllowedHeight)
            {
                if(ActualHeight > maxAllowedHeight)
                {
                    // A recorded size taller than the limit is shrunk to 90% of itself, but only
                    // while the current height also exceeds the limit.
                    Height = _originalHeight * 0.9;
                    Width = _originalWidth * 0.9;
                }
            }
            else
            {
                // Otherwise a window that has become smaller than its recorded size is restored to
                // it; larger sizes are left as they are.
                if(ActualHeight < _originalHeight)
                {
                    Height = _originalHeight;
                    Width = _originalWidth;
                }
            }
        }

        private string GetCookie(string url, string cookieName, bool httpOnly)
        {
            var datasize = 0;
            // The first call passes no buffer, so WinINet reports the needed size in datasize; the
            // second call fills a buffer of that size.
            InternetGetCookieEx(url, cookieName, null, ref datasize, httpOnly ? INTERNET_COOKIE_HTTPONLY : 0);
            var cookieData = new StringBuilder(datasize);
            InternetGetCookieEx(url, cookieName, cookieData, ref datasize, httpOnly ? INTERNET_COOKIE_HTTPONLY : 0);

            // The result has the form name=value and the text after the last '=' is returned, so
            // MID=abc gives abc; with no '=' the result is null.
            if(cookieData.ToString().IndexOf('=') != -1)
            {
                return cookieData.ToString().Split('=').Last();
            }

            return null;
        }
	}
}
