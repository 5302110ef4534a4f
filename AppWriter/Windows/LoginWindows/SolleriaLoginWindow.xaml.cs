/*
 * A login window that collects a username and password, runs login and forgotten-credential
 * requests on background tasks, and updates its controls from the service's events. Login only
 * disables the inputs and starts the call. The result comes back through the LoggedIn and
 * LoginFailed events, which return to the UI thread and call ResetWindow to enable controls again
 * based on connectivity. The forgot flow switches between LoginTab, ForgotTab and LoadingTab and
 * turns service error codes into translated messages. Showing or hiding the window resets the tabs
 * and clears the inputs.
 */
namespace AppWriter.Windows.LoginWindows
{
    using System;
    using System.Net;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Input;
    using AppWriter.Exceptions;
    using AppWriter.Helpers;
    using AppWriter.Login;
    using AppWriter.Resources;
    using AppWriter.Xaml.Elements.Translation;

    public partial class SolleriaLoginWindow
    {
        /// <summary>
        /// Performs the login and reset requests and reports login results through events; its
        /// HasInternetConnection flag decides which controls ResetWindow enables.
        /// </summary>
        private readonly AppWriterService _service;

        public SolleriaLoginWindow(AppWriterService service)
        {
            this.InitializeComponent();

            this._service = service;
            // These handlers may be called off the UI thread, so they use Dispatcher.Invoke before
            // touching controls.
            this._service.LoggedIn += this._service_LoggedIn;
            this._service.LoginFailed += this._service_LoginFailed;
        }
        
        private void SolleriaLoginWindow_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                // WPF's DragMove throws unless the left button is down, so the check must come
                // first.
                this.DragMove();
            }
        }

        private void ClickClose(object sender, MouseButtonEventArgs e)
        {
            // Closing only hides the window, so the same instance and its event subscriptions are
            // reused when it is shown again.
            this.Hide();
        }

        /// <summary>
        /// Enables inputs only when online; the login button also needs both fields filled. For
        /// example, online with username "a" and an empty password leaves BtnLogin disabled.
        /// Passing true also clears both fields and their error flags.
        /// </summary>
        private void ResetWindow(bool clearUsernamePasswordErrorMessage)
        {
            this.Username.IsEnabled = this._service.HasInternetConnection;
            this.Password.IsEnabled = this._service.HasInternetConnection;
            this.BtnForgot.IsEnabled = this._service.HasInternetConnection;
            this.BtnLogin.IsEnabled = this._service.HasInternetConnection &&
                                      !this.Password.IsPasswordNullOrEmpty &&
                                      !this.Username.IsContentNullOrEmpty;

            //forgot page
            this.BtnForgotOk.IsEnabled = this._service.HasInternetConnection;
            this.ForgotEmailText.IsEnabled = this._service.HasInternetConnection;
            if (clearUsernamePasswordErrorMessage)
            {
                this.Username.HasError = false;
                this.Password.HasError = false;
                this.Username.ClearContent();
                this.Password.ClearContent();
            }

            if (this._service.HasInternetConnection)
            {
                // Hides the message only when it is the offline notice, so a forgot-flow error
                // stays visible after the connection returns.
                if (this.ForgotMessage.Text == Translations.Function_not_available_offline)
                {
                    this.ForgotMessage.Visibility = Visibility.Hidden;
                }
            }
            else if (!this._service.HasInternetConnection && this.Visibility == Visibility.Visible)
            {
                // The offline notice is set only while the window is visible.
                this.ForgotMessage.Text = Translations.Function_not_available_offline;
                this.ForgotMessage.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Only the login tab's controls are disabled; the forgot tab is left unchanged.
        /// </summary>
        private void DisableWindow()
        {
            this.Username.IsEnabled = false;
            this.Password.IsEnabled = false;
            this.BtnLogin.IsEnabled = false;
            this.BtnForgot.IsEnabled = false;
        }

        private void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            this.Login();
        }

        private void Login()
        {
            // Values are read on the UI thread because the background task cannot access the
            // controls.
            var username = this.Username.Content;
            var password = this.Password.Password;
            this.Username.HasError = false;
            this.Password.HasError = false;
            
            // Nothing here enables the controls again; that happens when the service raises
            // LoggedIn or LoginFailed and the handler calls ResetWindow. If the call throws, the
            // window is hidden instead.
            this.DisableWindow();
            Task.Factory.StartNew(() =>
            {
                try
                {
                    this._service.Login(username, password);
                }
                catch (Exception ex)
                {
                    Logger.LogExeption(ex, ex.Message);
                    // Hide must run on the UI thread, so it is sent through the dispatcher.
                    this.Dispatcher.Invoke(this.Hide);
                }
            });
        }

        private void ForgotUsernameOrPassword()
        {
            var email = this.ForgotEmailText.Content;
            this.ForgotTab.Visibility = Visibility.Hidden;
            this.ForgotMessage.Visibility = Visibility.Hidden;
            // The loading tab covers the request until one of the dispatcher callbacks below hides
            // it.
            this.LoadingTab.Visibility = Visibility.Visible;
            Task.Factory.StartNew(() =>
            {
                try
                {
                    this._service.ForgotUsernameOrPassword(email, TranslationManager.CurrentCulture.Name);

                    this.Dispatcher.Invoke(() =>
                    {
                        this.LoadingTab.Visibility = Visibility.Hidden;
                        this.ForgotTab.Visibility = Visibility.Visible;
                        // The message box is modal and blocks this dispatcher callback until
                        // dismissed, so the forgot tab stays visible behind it and is swapped for
                        // the login tab only afterwards.
                        MessageBox.Show(this, Translations.ForgottenEmailText, Translations.Email_sent);
                        this.ForgotEmailText.ClearContent();
                        // Show login part
                        this.ForgotTab.Visibility = Visibility.Hidden;
                        this.LoginTab.Visibility = Visibility.Visible;
                    });
                }
                catch (Exception ex)
                {
                    Logger.LogExeption(ex, ex.Message);

                    this.Dispatcher.Invoke(() =>
                    {
                        this.LoadingTab.Visibility = Visibility.Hidden;
                        
                        // Connection failures return to the login tab. ResetWindow(true) clears
                        // the fields and, if the service reports it is offline, shows the offline
                        // notice.
                        if (ex is NoInternetConnectionException || ex is WebException)
                        {
                            this.ForgotTab.Visibility = Visibility.Hidden;
                            this.LoginTab.Visibility = Visibility.Visible;
                            this.ForgotEmailText.ClearContent();
                            this.ResetWindow(true);
                        }
                        else
                        {
                            this.ForgotTab.Visibility = Visibility.Visible;
                            this.ForgotMessage.Visibility = Visibility.Visible;

                            // Other failures keep the forgot tab open and match the exception
                            // message against service error codes; any other message shows the
                            // generic error text.
                            if (ex.Message == "USER_EMAIL_NOT_SET")
                            {
                                this.ForgotMessage.Text = Translations.You_must_enter_an_email_address;
                            }
                            else if (ex.Message == "USER_EMAIL_INVALID")
                            {
                                this.ForgotMessage.Text = Translations.The_email_address_is_invalid;
                            }
                            else if (ex.Message == "USER_EMAIL_UNKNOWN")
                            {
                                this.ForgotMessage.Text = Translations.The_email_does_not_exist_in_the_system;
                            }
                            else
                            {
                                this.ForgotMessage.Text = Translations.Unexpected_error;
                            }
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Runs on both show and hide, so the form is always back on a cleared login tab; focus is
        /// set only when the window becomes visible.
        /// </summary>
        private void SolleriaLoginWindow_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            this.ForgotEmailText.ClearContent();
            this.ForgotTab.Visibility = Visibility.Hidden;
            this.LoginTab.Visibility = Visibility.Visible;
            this.ResetWindow(true);

            if ((bool)e.NewValue)
            {
                Keyboard.Focus(this.Username);
            }
        }

        private void SolleriaLoginWindow_OnActivated(object sender, EventArgs e)
        {
            // Focus moves only when both fields are empty, so activating a partly filled form
            // leaves the caret alone.
            if (this.Username.IsContentNullOrEmpty && this.Password.IsPasswordNullOrEmpty)
            {
                Keyboard.Focus(this.Username);
            }
        }

        private void Username_ContentChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Same filled-fields rule as ResetWindow, without the connectivity check.
            this.BtnLogin.IsEnabled = !this.Username.IsContentNullOrEmpty && !this.Password.IsPasswordNullOrEmpty;
        }

        private void Username_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
            {
                return;
            }

            // Enter in the username field moves to an empty password field; otherwise it starts
            // the login.
            if (this.Password.IsPasswordNullOrEmpty)
            {
                Keyboard.Focus(this.Password);
            }
            else
            {
                this.Login();
            }
        }

        private void Password_ContentChanged(object sender, RoutedEventArgs e)
        {
            this.BtnLogin.IsEnabled = !this.Password.IsPasswordNullOrEmpty && !this.Username.IsContentNullOrEmpty;
        }

        private void Password_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter logs in only when the button is enabled, so the same conditions apply to
            // keyboard and mouse.
            if (e.Key == Key.Return && this.BtnLogin.IsEnabled)
            {
                this.Login();
            }
        }

        private void ForgotEmailText_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                this.ForgotUsernameOrPassword();
            }
        }

        private void ForgotOk_Click(object sender, RoutedEventArgs e)
        {
            this.ForgotUsernameOrPassword();
        }

        private void ForgotCancel_Click(object sender, RoutedEventArgs e)
        {
            this.ForgotEmailText.ClearContent();
            this.ForgotTab.Visibility = Visibility.Hidden;
            this.LoginTab.Visibility = Visibility.Visible;
        }

        private void BtnForgot_Click(object sender, MouseButtonEventArgs e)
        {
            // Typed credentials are cleared when the forgot page opens.
            this.Username.ClearContent();
            this.Password.ClearContent();
            this.LoginTab.Visibility = Visibility.Hidden;
            this.ForgotTab.Visibility = Visibility.Visible;
            this.ForgotMessage.Visibility = Visibility.Hidden;
        }

        private void _service_LoggedIn(object sender, LoggedInEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                // Events for a hidden window are ignored; the visibility handler resets the form
                // when it is shown again.
                if (!this.IsVisible)
                {
                    return;
                }

                // Passing false keeps what the user typed while enabling the controls again.
                this.ResetWindow(false);
            });
        }

        private void _service_LoginFailed(object sender, LoginFailedEventArgs e)
        {
            // Only the USER_LOGIN_FAILED code is handled here.
            if (e.ErrorCode == "USER_LOGIN_FAILED")
            {
                this.Dispatcher.Invoke(() =>
                {
                    // When UsernameAvailable returns true for the typed name, the username field
                    // is marked as wrong; otherwise the password field is.
                    if (this._service.UsernameAvailable(this.Username.Content))
                    {
                        this.Username.HasError = true;
                    }
                    else
                    {
                        this.Password.HasError = true;
                    }

                    // Enables the controls that Login disabled while keeping the typed values, so
                    // the user can correct the marked field.
                    this.ResetWindow(false);
                });
            }
        }
    }
}
