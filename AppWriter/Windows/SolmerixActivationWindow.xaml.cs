/*
 * Runs licence activation: the user enters a key, activation and login run on a background task,
 * and the result is either shown as an error on the key field or the window is hidden on success.
 * The window keeps its inputs in step with the service's internet status, disabling them and
 * showing an offline message when there is no connection. It re-evaluates that state on every show
 * and every status change. Error codes from the service, passed in through SetErrorMessageFromCode
 * or read from exception messages during activation, are mapped to fixed messages. Closing the
 * window shuts down the whole application.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using AppWriter.Exceptions;
using AppWriter.Helpers;
using Keyboard = System.Windows.Input.Keyboard;
using Key = System.Windows.Input.Key;
using TextChangedEventArgs = System.Windows.Controls.TextChangedEventArgs;

namespace AppWriter.Windows
{
    public partial class SolmerixActivationWindow
    {
        private readonly AppWriterService _service;

        public SolmerixActivationWindow(AppWriterService service)
        {
            this.InitializeComponent();
            _service = service;

            // The subscription lasts for the window's lifetime; the handler re-runs ResetWindow
            // and clears the typed key on each status change.
            _service.InternetConnectionStatusChanged += _service_InternetConnectionStatusChanged;
            Version.Content = Version.Content + " " + AppWriterService.Version;
        }

        private void ResetWindow(bool clearErrorMessage)
        {
            // Inputs follow connectivity only, so the activate button can be enabled here even
            // when the key field is empty.
            LicenseKey.IsEnabled = _service.HasInternetConnection;
            BtnActivate.IsEnabled = _service.HasInternetConnection;

            if (clearErrorMessage)
            {
                LicenseKey.ClearContent();
            }

            if (_service.HasInternetConnection)
            {
                // When online, only the offline message is removed; other errors, such as a
                // rejected key, stay visible.
                if (LicenseKey.ErrorMessage == AppWriter.Resources.Translations.Function_not_available_offline)
                {
                    LicenseKey.HasError = false;
                }

                return;
            }

            LicenseKey.ErrorMessage = AppWriter.Resources.Translations.Function_not_available_offline;
            LicenseKey.HasError = true;
        }

        public void SetErrorMessage(string errorMessage)
        {
            // Invoke lets callers on any thread set the error and blocks until the UI thread has
            // applied it.
            Dispatcher.Invoke(() =>
            {
                LicenseKey.HasError = true;
                LicenseKey.ErrorMessage = errorMessage;
            });
        }

        public void SetErrorMessageFromCode(string errorCode)
        {
            switch (errorCode)
            {
                case "API_KEY_INVALID":
                    // This code gets fixed Danish text instead of a translation resource.
                    SetErrorMessage("Der er sket en opdatering af din licensnøgle. Genstart AppWriter for indtaste din licensnøgle igen.");
                    break;

                case "USER_LICENSE_NOT_ACTIVATED":
                    SetErrorMessage(AppWriter.Resources.Translations.LicenseDisabled);
                    break;

                case "USER_LICENSE_EXPIRED":
                    SetErrorMessage(AppWriter.Resources.Translations.LicenseExpired);
                    break;

                default:
                    // Unknown codes are inserted into the generic message format, so the user
                    // still sees the code.
                    SetErrorMessage(string.Format(AppWriter.Resources.Translations.Unexpected_error_with_code, errorCode));
                    break;
            }
        }

        private void DisableWindow()
        {
            LicenseKey.IsEnabled = false;
            BtnActivate.IsEnabled = false;
        }

        private void SolmerixActivate()
        {
            // Inputs stay disabled for the whole run, so neither Return nor the button can start a
            // second activation while one is in progress.
            DisableWindow();

            LicenseKey.HasError = false;
            // The key is read on the UI thread before the task starts, because the control cannot
            // be accessed from the background thread.
            var licenseKey = LicenseKey.Content;

            Task.Factory.StartNew(() =>
            {
                string errorMessage = null;

                try
                {
                    _service.ActivateSolmerixLicense(licenseKey);
                    _service.SolmerixLogin();
                }
                catch (Exception ex)
                {
                    Logger.LogExeption(ex, ex.Message);

                    // Network failures end the task without touching the UI, so the inputs stay
                    // disabled until ResetWindow runs on the next visibility or connection change.
                    if (ex is NoInternetConnectionException || ex is WebException)
                    {
                        return;
                    }

                   
                    // The service's error code arrives as the exception message, so matching is on
                    // the exact message text.
                    switch (ex.Message)
                    {
                        case "LICENSE_LICENSE_KEY_INVALID":
                        case "LICENSE_APPLICATION_INVALID":
                            errorMessage = "Ugyldig licensnøgle. Kontakt support for hjælp.";
                            break;

                        case "LICENSE_LICENSE_EXPIRED":
                            errorMessage = "Din licensnøgle er udløbet. Kontakt support for hjælp.";
                            break;

                        case "LICENSE_MAX_ACTIVATIONS_REACHED":
                            errorMessage = "Licensnøglen er allerede blevet anvendt. Kontakt support for hjælp.";
                            break;

                        default:
                            // Any unrecognised failure deactivates the licence again. This
                            // includes a failure in SolmerixLogin after activation succeeded.
                            _service.DeactivateSolmerixLicense();
                            errorMessage = AppWriter.Resources.Translations.Unexpected_error;
                            break;
                    }
                }

                // Both outcomes are applied on the UI thread: an error keeps the typed key and
                // re-enables inputs according to connectivity, while success clears the key and
                // hides the window.
                Dispatcher.Invoke(() =>
                {
                    if (errorMessage != null)
                    {
                        LicenseKey.HasError = true;
                        LicenseKey.ErrorMessage = errorMessage;
                        ResetWindow(false);
                    }
                    else
                    {
                        ResetWindow(true);
                        Hide();
                    }
                });
            });
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ResetWindow(false);
        }

        private void Window_OnActivated(object sender, EventArgs e)
        {
            Keyboard.Focus(LicenseKey);
        }

        private void Window_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        void _service_InternetConnectionStatusChanged(object sender, EventArgs e)
        {
            var hasInternetConnection = _service.HasInternetConnection;
            Dispatcher.Invoke(() =>
            {
                // Passing true clears any typed key whenever connectivity changes.
                ResetWindow(true);
            });
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing this window ends the application instead of hiding the window.
            Application.Current.Shutdown();
        }

        private void LicenseKey_ContentChanged(object sender, TextChangedEventArgs e)
        {
            // Typing applies the empty-key rule that ResetWindow does not check.
            BtnActivate.IsEnabled = !LicenseKey.IsContentNullOrEmpty;
        }

        private void LicenseKey_KeyDown(object sender, KeyEventArgs e)
        {
            // Return starts the same activation as the button, without checking that the key is
            // non-empty.
            if (e.Key != Key.Return) { return; }

            SolmerixActivate();
        }

        private void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            SolmerixActivate();
        }
    }
}
