/*
 * Offers two ways to sign in: the separate user name window, or a browser sign-in with a provider
 * named in a button's Tag. The service's LoggedIn and LoginFailed events arrive off the UI thread
 * and are run on it with Dispatcher.Invoke. _browserLoginRunning tells LoginFailed which failures
 * belong to this window. Success hides both windows. As IHtmlResponse, the window also builds the
 * small page the browser shows after a browser sign-in.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AppWriter.GarveTec_API;
using AppWriter.Helpers;
using AppWriter.Login;
using AppWriter.Resources;

namespace AppWriter.Windows.LoginWindows
{
    /// <summary>
    /// The choice of how to sign in: with user name and password (SolleriaLoginWindow) or in the
    /// browser with one of the providers. It also answers the browser after a browser sign-in.
    /// </summary>
    public partial class LoginWindow : Window, IHtmlResponse
    {
        // How long the browser sign-in may take, in milliseconds.
        private const double BrowserLoginTimeout = 5 * 60 * 1000;

        private readonly AppWriterService _service;
        private readonly SolleriaLoginWindow _solleriaLoginWindow;
        /// <summary>
        /// True from a successful start of a browser sign-in until ResetWindow runs.
        /// </summary>
        private bool _browserLoginRunning;

        public LoginWindow(AppWriterService service, SolleriaLoginWindow solleriaLoginWindow)
        {
            InitializeComponent();

            _service = service;
            _solleriaLoginWindow = solleriaLoginWindow;
            // Raised off the UI thread.
            _service.LoggedIn += _service_LoggedIn;
            _service.LoginFailed += _service_LoginFailed;
            // Enables or disables the buttons and shows or clears the offline message.
            _service.InternetConnectionStatusChanged += (sender, e) => Dispatcher.BeginInvoke(new Action(ResetWindow));
        }

        /// <summary>
        /// Dispatcher.Invoke lets any thread call this; on the UI thread it runs at once.
        /// </summary>
        public void SetErrorMessage(string errorMessage)
        {
            Dispatcher.Invoke(() =>
            {
                ErrorMessage.Text = errorMessage;
                ErrorMessage.Visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// Used both for the window's message and for the browser's failure page; an unknown code
        /// such as "X" is placed into the Unexpected_error_with_code text.
        /// </summary>
        private static string GetErrorMessageFromCode(string errorCode)
        {
            switch (errorCode)
            {
                case LoginErrorCodes.LicenseDisabled:
                    return Translations.LicenseDisabled;
                case LoginErrorCodes.LicenseExpired:
                    return Translations.LicenseExpired;
                default:
                    return string.Format(Translations.Unexpected_error_with_code, errorCode);
            }
        }

        /// <summary>
        /// Only the offline message is cleared here when back online, so other errors remain
        /// visible after a reset.
        /// </summary>
        private void ResetWindow()
        {
            _browserLoginRunning = false;
            IconLoading.Visibility = Visibility.Collapsed;
            LoginButtons.IsEnabled = _service.HasInternetConnection;
            if (!_service.HasInternetConnection)
            {
                SetErrorMessage(Translations.Function_not_available_offline);
            }
            else if (ErrorMessage.Text == Translations.Function_not_available_offline)
            {
                ErrorMessage.Visibility = Visibility.Collapsed;
            }
        }

        private void _service_LoggedIn(object sender, LoggedInEventArgs e)
        {
            // Invoke blocks the raising thread until the windows are hidden.
            Dispatcher.Invoke(() =>
            {
                ErrorMessage.Visibility = Visibility.Collapsed;
                ResetWindow();
                _solleriaLoginWindow.Hide();
                Hide();
            });
        }

        private void _service_LoginFailed(object sender, LoginFailedEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                // The user name window marks a wrong name or password itself; a licence refused
                // there is shown here, as is every failure of the browser sign-in.
                if (!_browserLoginRunning && (e.ErrorCode == "USER_LOGIN_FAILED" || !_solleriaLoginWindow.IsVisible))
                    return;

                // For example, with a user name sign-in and the user name window visible,
                // LicenseExpired reaches this point, but USER_LOGIN_FAILED returns above.
                ResetWindow();
                // Hides the user name window so that this window's message can be seen.
                _solleriaLoginWindow.Hide();
                SetErrorMessage(GetErrorMessageFromCode(e.ErrorCode));
            });
        }

        private void UsernameLogin_Click(object sender, RoutedEventArgs e)
        {
            // This window stays behind, so closing the user name window comes back to it.
            _solleriaLoginWindow.Show();
            _solleriaLoginWindow.Activate();
        }

        private void ProviderLogin_Click(object sender, RoutedEventArgs e)
        {
            // The Tag must be an exact ThirdPartyLoginProvider member name; this parse happens
            // outside the try.
            var provider = (ThirdPartyLoginProvider)Enum.Parse(typeof(ThirdPartyLoginProvider), (string)((Button)sender).Tag);
            ErrorMessage.Visibility = Visibility.Collapsed;
            try
            {
                // The browser opens; the answer comes through LoggedIn or LoginFailed.
                _service.BrowserLoginManager.Login(provider, this, BrowserLoginTimeout);
                // Set only after Login returns without throwing; on an exception the buttons stay
                // enabled and a general error is shown.
                _browserLoginRunning = true;
                LoginButtons.IsEnabled = false;
                IconLoading.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                Logger.LogExeption(ex, ex.Message);
                SetErrorMessage(Translations.Unexpected_error);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Ends the whole application rather than hiding the window.
            Application.Current.Shutdown();
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Each show starts from a clean state that matches the current connection.
            if ((bool)e.NewValue)
                ResetWindow();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Lets a left-button press on the window drag it.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        /// <summary>
        /// cultureName is not used, so the page is always in English.
        /// </summary>
        public string GetLoginSuccessHtml(string cultureName)
        {
            return Html("You are signed in to AppWriter. You can close this page.");
        }

        public string GetLoginFailureHtml(string cultureName, string errorCode)
        {
            return Html(GetErrorMessageFromCode(errorCode));
        }

        private static string Html(string message)
        {
            // Encoding keeps the message text from being read as markup; for example, "<" becomes
            // "&lt;".
            return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>AppWriter</title></head><body><p>" + WebUtility.HtmlEncode(message) + "</p></body></html>";
        }
    }
}
