/*
 * Starts the application and drives its window flow through sign-in, sign-out and shutdown. The
 * constructor starts a separate STA service thread and queues Init on it, so startup work runs off
 * the UI thread. Every window change is sent back to this window's Dispatcher with a synchronous
 * Invoke. Init shows a splash window, optionally checks for updates, creates the login, activation
 * and toolbar windows, and subscribes to the service's login events before it tries an automatic
 * login. The LoggedIn and LoggedOut handlers then switch between the toolbar and the login or
 * activation windows, and Window_Closing tears down threads and windows behind a forced-kill
 * watchdog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AppWriter.Core;
using AppWriter.Exceptions;
using AppWriter.Helpers;
using AppWriter.PDFReader;
using AppWriter.Resources;
using H.NotifyIcon;
using AppWriter.Windows;
using AppWriter.Windows.LoginWindows;
using AppWriter.Xaml.Elements;
using AppWriter.Xaml.Elements.Translation;
using Microsoft.Win32;

namespace AppWriter
{
    public partial class MainWindow : Window
    {
        private AppWriterService _service;
        private SplashWindow _splashWindow;
        /// <summary>
        /// Only shown when IS_SOLMERIX is set. It then takes the place of the login window for
        /// sign-in and for licence error messages.
        /// </summary>
        private SolmerixActivationWindow _solmerixActivationWindow;
        private LoginWindow _loginWindow;
        private SolleriaLoginWindow _solleriaLoginWindow;
        private ToolbarWindow _toolbarWindow;
        private PredictionsWindow _predictionsWindow;
        private ScreenReaderOverlayWindow _screenReaderOverlayWindow;

        /// <summary>
        /// Thread with its own dispatcher that runs Init. The field is kept so that Window_Closing
        /// can shut the thread down.
        /// </summary>
        private Thread _serviceThread;
        private Thread _predictionsWindowThread;

        /// <summary>
        /// A PDF path taken from the command line during Init. It is opened by the LoggedIn handler
        /// after a successful login and cleared as soon as it has been used or the login fails.
        /// </summary>
        private string _pdfToOpen;

        private Dictionary<string, string> _tldCultureCodes = new Dictionary<string, string>()
        {
            { "dk", "da-DK" }, 
            { "de", "de-DE" },
            { "au", "en-AU" },
            { "uk", "en-GB" },
            { "gov", "en-US" },
            { "mil", "en-US" },
            { "us", "en-US" },
            { "es", "es-ES" },
            { "fr", "fr-FR" },
            { "it", "it-IT" },
            { "no", "nb-NO" },
            { "nl", "nl-NL" },
            { "se", "sv-SE" }
        };

        /// <summary>
        /// Sets up the UI and translations, then hands the rest of startup to the service thread.
        /// </summary>
        public MainWindow()
        {
            Logger.Log("Initializing.");

            InitializeComponent();

            TranslationManager.Current.TranslationProvider = new ResxTranslationProvider(Translations.ResourceManager);
            
            _serviceThread = ThreadFactory.StartNewWithDispatcherBackground("AppWriterService", null, ApartmentState.STA);
            // BeginInvoke queues Init and returns at once, so the constructor finishes without
            // waiting for update checks or login.
            Dispatcher.FromThread(_serviceThread).BeginInvoke((Action)Init);
        }

        /// <summary>
        /// Brings the app forward. It shows the toolbar when signed in and the login window
        /// otherwise, and does nothing while the splash window is visible. It uses _splashWindow,
        /// _service and the windows created in Init, so it needs Init to have reached that point.
        /// </summary>
        public void Activate()
        {
            if (_splashWindow.Visibility == Visibility.Visible)
            {
                return;
            }

            if (_service.IsLoggedIn)
            {
                _toolbarWindow.Show();

                _toolbarWindow.Activate();
            }
            else
            {
                _loginWindow.Show();

                _loginWindow.Activate();
            }
        }
        
        /// <summary>
        /// Opens a file handed to the running app. The request is ignored when no user is signed in
        /// or the name is blank, and only names ending in ".pdf" (in any case) reach the PDF
        /// reader.
        /// </summary>
        public void ActivateFilename(string filename)
        {
            if (!_service.IsLoggedIn)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(filename))
            {
                return;
            }

            if (filename.ToLower().EndsWith(".pdf"))
            {
                PDFReaderInstanceManager.OpenDocument(filename, "");
            }
        }

        /// <summary>
        /// Runs on the service thread. Each UI step goes through Dispatcher.Invoke, which blocks
        /// this thread until the UI thread has finished that step, so the steps below happen
        /// strictly in order.
        /// </summary>
        public void Init()
        {
            // A missing appSettings key becomes "", so only a value of "true", in any letter case,
            // turns portable mode or Solmerix mode on.
            var isPortable = (System.Configuration.ConfigurationManager.AppSettings["IsPortable"] ?? "").ToLower() == "true";
            var isSolmerix = (System.Configuration.ConfigurationManager.AppSettings["IsSolmerix"] ?? "").ToLower() == "true";

            // The app's own configuration is loaded here, before anything reads
            // ConfigurationManager.Configuration (the update date check below). It is a different
            // class from System.Configuration.ConfigurationManager used on the lines above.
            ConfigurationManager.InstantiateConfiguration(isPortable ? ConfigurationManager.ConfigurationType.Portable : ConfigurationManager.ConfigurationType.User);
            // Overrides the default for every DependencyObject, so tooltips stay open for
            // Int32.MaxValue milliseconds, about 24.8 days, and in practice until the pointer
            // leaves.
            ToolTipService.ShowDurationProperty.OverrideMetadata(typeof(DependencyObject), new FrameworkPropertyMetadata(Int32.MaxValue));

            Dispatcher.Invoke(new Action(() =>
            {
                // The main window is shown far off screen because WPF throws if a window that has
                // never been shown is set as Owner. The dialogs and windows created below use it
                // as their owner, and it is hidden again once they exist.
                Top = -20000;
                Show();
            }));
            Dispatcher.Invoke(new Action(() =>
            {
                _splashWindow = new SplashWindow();
                _splashWindow.SetMessage(Translations.Starting);
                _splashWindow.Show();
            }));

            Logger.Log("SplashWindow opened.");

            _service = new AppWriterService(isPortable, isSolmerix);
 
            Logger.Log("AppWriterService instantiated.");

            // Registry.GetValue returns null when the key or the value is missing.
            var autoUpdate = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Solleria\AppWriter", "AutoUpdate", null);

            if (_service.HasInternetConnection)
            {
                // Updates are checked when the AutoUpdate value is missing or is a non-zero
                // integer. A value of 0, or a value of any other type such as a string, skips the
                // check.
                if (autoUpdate == null || (autoUpdate is int && (int) autoUpdate != 0))
                {
                    // UpdateRemindDate holds the postpone time chosen earlier in the update
                    // dialog, so the check is skipped until that moment has passed.
                    if (DateTime.Now > ConfigurationManager.Configuration.UpdateRemindDate)
                    {                        
                        SetSplashWindowMessage(Translations.Searching_for_updates);

                        bool isNewVersionAvailable = false;
                        try
                        {
                            // A failed version check is logged and treated as "no update", so
                            // startup goes on.
                            isNewVersionAvailable = VersionControl.IsNewVersionAvailable(AppWriterService.Version);
                        }
                        catch (Exception e)
                        {
                            Logger.LogExeption(e, e.Message);
                        }

                        if (isNewVersionAvailable)
                        {
                            Logger.Log("Update available.");

                            Dispatcher.Invoke(new Action(() =>
                            {
                                _splashWindow.Hide();

                                var updateWindow = new UpdateWindow(_service) {Owner = this};
                                updateWindow.ShowDialog();

                                if (updateWindow.Result == MessageBoxResult.Yes)
                                {
                                    Logger.Log("Update download started.");

                                    if (_service.IS_SOLMERIX)
                                    {
                                        if (_service.IS_PORTABLE)
                                        {
                                            Process.Start(new ProcessStartInfo(Translations.Solmerix_AppWriter_zip_latest_download_link));
                                        }
                                        else
                                        {
                                            Process.Start(new ProcessStartInfo(Translations.Solmerix_AppWriter_latest_download_link));
                                        }
                                    }
                                    else
                                    {
                                        Process.Start(new ProcessStartInfo(Translations.AppWriter_latest_download_link));
                                    }

                                    // Choosing Yes opens the download page that matches the
                                    // Solmerix and portable settings, then exits.
                                    Application.Current.Shutdown();
                                }
                                else if (updateWindow.Result == MessageBoxResult.No)
                                {
                                    Logger.Log("Update postponed.");

                                    // Saves the chosen postpone time, which the date comparison
                                    // above reads on later starts.
                                    ConfigurationManager.Configuration.UpdateRemindDate = updateWindow.PostponeTime;
                                }
                                else
                                {
                                    Logger.Log("Update cancelled.");
                                }
                                
                                // The splash window comes back after any dialog result, because
                                // startup continues on this thread.
                                _splashWindow.Show();
                                updateWindow.Close();
                            }));
                        }
                    }
                }
            }

            Logger.Log("VersionControl done.");

            SetSplashWindowMessage(Translations.Initializing);

            // The PDF reader manager is given the service before any document can be opened,
            // either from the command line or through ActivateFilename.
            PDFReaderInstanceManager.SetAppWriterService(_service);

            Dispatcher.Invoke(new Action(() =>
            {
                _solmerixActivationWindow = new SolmerixActivationWindow(_service);
                _solleriaLoginWindow = new SolleriaLoginWindow(_service) { Owner = this };
                _loginWindow = new LoginWindow(_service, _solleriaLoginWindow) { Owner = this };
                _screenReaderOverlayWindow = new ScreenReaderOverlayWindow(_service, this);
                _toolbarWindow = new ToolbarWindow(_service) { Owner = this };
                // Closing the toolbar closes the whole application.
                _toolbarWindow.Closed += (sender, e) => { Application.Current.Shutdown(); };
            }));

            // The predictions window gets its own STA thread and dispatcher, and the translation
            // provider is set again on that thread before the window is created, in the same way
            // the constructor does for the UI thread.
            _predictionsWindowThread = ThreadFactory.StartNewWithDispatcherBackground("PredictionsWindow", new Action(() =>
            {
                TranslationManager.Current.TranslationProvider = new ResxTranslationProvider(Translations.ResourceManager);
                _predictionsWindow = new PredictionsWindow(_service);
            }), ApartmentState.STA);

            // The handlers are attached before Initialize and AutoLogin run below.
            _service.LoggedIn += _appWriterService_LoggedIn;
            _service.LoggedOut += _appWriterService_LoggedOut;
            _service.InvalidSessionIdError += _service_InvalidSessionIdError;

            // The hidden main window stays alive as the owner of the other windows and holds the
            // Test and Maximize elements.
            Dispatcher.Invoke(Hide);

            if (AppWriterService.OfflineContentManager.DeprecatedLanguages.Count() > 0)
            {
                // Each culture is turned into a resource key by replacing hyphens with
                // underscores; for example, "da-DK" is looked up as "da_DK". A failed lookup is
                // logged and that language is left out of the message.
                var deprecatedLanguageCultures = AppWriterService.OfflineContentManager.DeprecatedLanguages.ToArray();
                
                List<string> languages = new List<string>();

                var resourceManager = new ResourceManager("AppWriter.Resources.Translations", typeof(MainWindow).Assembly);
                foreach (var culture in deprecatedLanguageCultures)
                {
                    try
                    {
                        languages.Add(resourceManager.GetString(culture.Replace("-", "_"))); 
                    }
                    catch (Exception ex)
                    {
                        Logger.LogExeption(ex, ex.Message);
                    }
                }

                Dispatcher.Invoke((Action)(() =>
                {
                    MessageBox.Show(_splashWindow, String.Format(Translations.Languages_deprecated_download_new, String.Join(", ", languages)), Translations.Languages_deprecated, MessageBoxButton.OK);
                }));

                // The deprecated languages are removed only after the user has confirmed the
                // message box.
                AppWriterService.OfflineContentManager.RemoveDeprecatedLanguages();
            }

            _service.Initialize();

            Logger.Log("AppWriterService initialized");

            // args[0] is the executable path, so args[1] is the first real argument. Only a
            // non-blank value ending in ".pdf" is kept.
            var args = Environment.GetCommandLineArgs();

            if (args.Length > 1)
            {
                if (!String.IsNullOrWhiteSpace(args[1]))
                {
                    if (args[1].ToLower().EndsWith(".pdf"))
                    {
                        _pdfToOpen = args[1];
                    }
                }
            }

            SetSplashWindowMessage(Translations.Signing_in);

            var loggedIn = false;
            try
            {
                loggedIn = _service.AutoLogin();
            }
            catch (Exception e)
            {
                Logger.LogExeption(e, e.Message);

                // Network failures leave the licence alone so the next start can retry. Any other
                // failure deactivates the Solmerix licence and passes the exception message to the
                // activation window as an error code.
                if (!(e is NoInternetConnectionException || e is WebException))
                {
                    _service.DeactivateSolmerixLicense();

                    Dispatcher.Invoke(new Action(() =>
                    {
                        _solmerixActivationWindow.SetErrorMessageFromCode(e.Message);
                    }));
                }
            }

            if (!loggedIn)
            {
                Logger.Log("Not logged in - showing login/solmerix activation window.");

                // Drops the startup PDF so that a later manual sign-in, which also goes through
                // the LoggedIn handler, does not open it.
                _pdfToOpen = null;

                HideSplashWindow();

                Dispatcher.Invoke(new Action(() =>
                {
                    if (_service.IS_SOLMERIX)
                    {
                        _solmerixActivationWindow.Show();
                    }
                    else
                    {
                        _loginWindow.Show();
                    }
                }));

                return;
            }

            Dispatcher.Invoke(new Action(() =>
            {
                // The Maximize element is made visible only after a successful automatic login.
                // The LoggedOut handler collapses it again.
                Maximize.Visibility = Visibility.Visible;
            }));
        }

        private void ShowSplashWindow()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                _splashWindow.Show();
            }));
        }

        private void HideSplashWindow()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                _splashWindow.Hide();
            }));
        }

        private void SetSplashWindowMessage(string message)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                _splashWindow.SetMessage(message);
            }));
        }

        /// <summary>
        /// Finishes a sign-in. It sets the culture and flow direction from the user's locale, syncs
        /// profiles, creates a profile for each licensed language that lacks one, picks the active
        /// profile, starts the OCR request fetch and shows the toolbar. Any exception logs the user
        /// out and shows the login or activation window. The exceptions thrown here with an empty
        /// message lead to that window being shown without error text.
        /// </summary>
        private void _appWriterService_LoggedIn(object sender, LoggedInEventArgs e)
        {
            try
            {
                if (_service.UserInfo is GarveTec_API.EmptyUserInfo)
                {
                    // Empty user info counts as a failed login and goes straight to the catch
                    // block below.
                    throw new Exception("");
                }
                
                TranslationManager.CurrentCulture = new CultureInfo(_service.UserInfo.Locale);
                // Right-to-left cultures switch the whole UI to right-to-left flow.
                FlowDirectionManager.FlowDirection = TranslationManager.CurrentCulture.TextInfo.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

                if (e.IsFreshLogin)
                {
                    // For a fresh login the splash window is shown again. An automatic login from
                    // Init arrives while the splash window is still up.
                    ShowSplashWindow();
                }
                
                SetSplashWindowMessage(Translations.Fetching_your_settings);
                
                try
                {
                    // A failure to refresh profiles is only logged. The loop below still creates
                    // any profiles that are missing.
                    _service.UpdateProfiles();
                }
                catch (Exception e2)
                {
                    Logger.LogExeption(e2, e2.Message);
                }

                foreach (var language in _service.UserInfo.AWLicenseInfo.Settings.Languages)
                {
                    if (!_service.Profiles.ContainsKey(language ?? ""))
                    {
                        try
                        {
                            _service.CreateProfile(language);
                        }
                        catch (Exception e2)
                        {
                            Logger.LogExeption(e2, e2.Message);

                            // Creating a missing profile for a licensed language is required. A
                            // failure aborts the whole login through the outer catch block.
                            throw new Exception("");
                        }
                    }
                }

                // Candidates in order of preference: the configured profile, the OS UI culture,
                // the culture from the email domain, "en-GB", then the first licensed language.
                // The first one that is both an existing profile and a licensed language becomes
                // active; if none matches, the profile is left unchanged.
                var profilesToCheck = new List<string>()
                {
                    ConfigurationManager.Configuration.ProfileName,
                    CultureInfo.InstalledUICulture.Name
                };

                // When no domain matches, FirstOrDefault returns a default pair whose Value is
                // null, which the next line turns into "".
                var ccTldCultureCode = _tldCultureCodes.FirstOrDefault((kvp) => { return _service.UserInfo.Email.ToLower().EndsWith("." + kvp.Key); });

                profilesToCheck.Add(ccTldCultureCode.Value ?? "");
                profilesToCheck.Add("en-GB");
                profilesToCheck.Add(_service.UserInfo.AWLicenseInfo.Settings.Languages.FirstOrDefault());
                
                foreach (var culture in profilesToCheck)
                {
                    if (_service.Profiles.ContainsKey(culture) && _service.UserInfo.AWLicenseInfo.Settings.Languages.Contains(culture))
                    {
                        _service.ChangeProfile(culture);
                        break;
                    }
                }

                // OCR requests are fetched in the background, so the login does not wait for them.
                // Failures are only logged.
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        _service.GetOCRRequests();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogExeption(ex, ex.Message);
                    }
                });
                
                Dispatcher.Invoke(new Action(() =>
                {
                    HideSplashWindow();

                    // In compact mode the toolbar is not shown here.
                    if (!_toolbarWindow.IsCompactMode) {
                        _toolbarWindow.Show();
                    }
                }));
                
                // Opens the PDF given on the command line once, after sign-in has finished.
                if (!String.IsNullOrWhiteSpace(_pdfToOpen))
                {
                    PDFReaderInstanceManager.OpenDocument(_pdfToOpen, "");
                    _pdfToOpen = null;
                }
                
                Dispatcher.Invoke(new Action(() =>
                {
                    // The Test element is visible only for two fixed account emails and collapsed
                    // for every other account.
                    Test.Visibility = _service.UserInfo.Email == "debug@team.example" || _service.UserInfo.Email == "tester@team.example" ? Visibility.Visible : Visibility.Collapsed;
                    Maximize.Visibility = Visibility.Visible;
                }));
            }
            catch (Exception ex)
            {
                Logger.LogExeption(ex, ex.Message);
                
                // Logging out undoes the partly finished login before the sign-in window is shown
                // again.
                _service.Logout();

                Dispatcher.Invoke(new Action(() =>
                {
                    HideSplashWindow();

                    if (_service.IS_SOLMERIX)
                    {
                        // The activation window is shown only if the logout above really left the
                        // user signed out.
                        if (!_service.IsLoggedIn)
                        {
                            _solmerixActivationWindow.Show();
                            if (!String.IsNullOrEmpty(ex.Message))
                            {
                                _solmerixActivationWindow.SetErrorMessage(ex.Message);
                            }
                        }
                    }
                    else
                    {
                        _loginWindow.Show();
                        if (!String.IsNullOrEmpty(ex.Message))
                        {
                            _loginWindow.SetErrorMessage(ex.Message);
                        }
                    }
                }));
            }
        }

        /// <summary>
        /// Resets the UI after a logout: it opens any third-party logout URL, closes the PDF
        /// readers, hides the toolbar and Maximize, and shows the login or activation window. All
        /// of this runs on the UI thread.
        /// </summary>
        private void _appWriterService_LoggedOut(object sender, LoggedOutEventArgs e)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                if (_service.IS_SOLMERIX)
                {
                    // In Solmerix mode a logout first tries to sign in again. On success, or on a
                    // network failure, the handler returns and the toolbar stays as it is. Any
                    // other error is shown and falls through to the full logout below.
                    try
                    {
                        _service.SolmerixLogin();
                        return;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogExeption(ex, ex.Message);

                        if (ex is NoInternetConnectionException || ex is WebException)
                        {
                            return;
                        }
                        _solmerixActivationWindow.SetErrorMessageFromCode(ex.Message);
                    }
                }

                if (!string.IsNullOrEmpty(e.ThirdPartyLogoutUrl))
                {
                    // Opening the URL through the shell sends it to the default browser.
                    Process.Start(e.ThirdPartyLogoutUrl);
                }

                PDFReaderInstanceManager.CloseReaders(true);
                _toolbarWindow.Hide();

                Maximize.Visibility = Visibility.Collapsed;

                if (_service.IS_SOLMERIX)
                {
                    _solmerixActivationWindow.Show();
                }
                else
                {
                    _loginWindow.Show();
                }
            }));
        }

        /// <summary>
        /// Only sets the error text on the login window. Showing that window is left to the logout
        /// flow.
        /// </summary>
        private void _service_InvalidSessionIdError(object sender, EventArgs e)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                _loginWindow.SetErrorMessage(Translations.Your_session_has_expired);
            }));
        }

        /// <summary>
        /// Starts the kill timer first, so that if the orderly shutdown below hangs for more than
        /// 5000 ms the process is force-terminated.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            KillApp(5000);

            _splashWindow.Close();
            _loginWindow?.Close();
            _toolbarWindow?.Close();
            _screenReaderOverlayWindow?.Close();

            if (_predictionsWindowThread != null)
            {
                Logger.Log("Closing PredictionsWindow...");
                // The predictions window belongs to its own thread, so it has to be closed through
                // that thread's dispatcher before the thread is shut down.
                Dispatcher.FromThread(_predictionsWindowThread).Invoke(new Action(() =>
                {
                    _predictionsWindow.Close();
                }));
                _predictionsWindowThread.Shutdown();
                Logger.Log("PredictionsWindow closed.");
            }

            PDFReaderInstanceManager.Close();

            // The service is closed before its thread is shut down.
            _service.Close();
            _serviceThread.Shutdown();

            Logger.Log("Shutdown complete.");
        }

        private void Test_Click(object sender, RoutedEventArgs e)
        {
            _service.Test();
        }

        /// <summary>
        /// Works like Activate, except that the toolbar is only shown and not activated.
        /// </summary>
        private void Maximize_Click(object sender, RoutedEventArgs e)
        {
            if (_splashWindow.Visibility == Visibility.Visible)
            {
                return;
            }

            if (_service.IsLoggedIn)
            {
                _toolbarWindow.Show();
            }
            else
            {
                _loginWindow.Show();

                _loginWindow.Activate();
            }
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            // The app shuts down only when CloseReaders returns true. On false the app stays open.
            if (PDFReaderInstanceManager.CloseReaders(true))
            {
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// A background watchdog. After the given delay it runs taskkill with force on the image
        /// name, which is the lowercased assembly name plus ".exe"; for example, an assembly named
        /// "AppWriter" gives "-f -im appwriter.exe". The kill still runs even when a normal exit
        /// has already finished.
        /// </summary>
        private void KillApp(int timeout)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    Thread.Sleep(timeout);
                    
                    // A failure while logging must not stop the kill that follows.
                    try
                    {
                        Logger.Log("Killing application");
                    }
                    catch (Exception e)
                    {
                        Logger.LogExeption(e, e.Message);
                    }

                    Process.Start(new ProcessStartInfo()
                    {
                        FileName = "taskkill",
                        Arguments = "-f -im " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Name.ToLower() + ".exe",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    });
                }
                catch (Exception e)
                {
                    Logger.LogExeption(e, e.Message);
                }
            });
        }
    }
}
