using System;
using System.Configuration;
using System.IO;
using System.Net;
using AppWriter.Dictionary;
using AppWriter.Exceptions;
using AppWriter.GarveTec_API;
using AppWriter.Helpers;
using AppWriter.Login;
using AppWriter.NLP;
using AppWriter.OfflineContent;
using AppWriter.STT;
using Texthelp.Components.GoogleAnalytics4;

namespace AppWriter
{
    /// <summary>
    /// The program's core, created by MainWindow after the configuration: it holds the API client, the
    /// language, speech and offline content managers, the signed-in user and the current profile. This
    /// file holds start, sign-in, profiles and settings and the connection; the reading and writing
    /// half is in the other files of this partial class.
    /// </summary>
    public partial class AppWriterService
    {
        /// <summary>The scheme of the services server, from the appSetting AppWriterScheme.</summary>
        public static readonly string APPWRITER_SCHEME = ConfigurationManager.AppSettings["AppWriterScheme"];

        /// <summary>The host of the services server (also the cookie domain), from the appSetting AppWriterHost.</summary>
        public static readonly string APPWRITER_HOST = ConfigurationManager.AppSettings["AppWriterHost"];

        /// <summary>True only when the appSetting IsDevelopment says "true".</summary>
        public static readonly bool IS_DEVELOPMENT = (ConfigurationManager.AppSettings["IsDevelopment"] ?? "").ToLower() == "true";

        /// <summary>The program's version, the one the update check compares.</summary>
        public static string Version { get; } = typeof(AppWriterService).Assembly.GetName().Version.ToString();

        /// <summary>Voices, dictionaries and downloads under DATA_DIRECTORY; one for the program.</summary>
        public static OfflineContentManager OfflineContentManager { get; private set; }

        public bool IS_PORTABLE { get; }
        public bool IS_SOLMERIX { get; }

        /// <summary>The program's data folder: beside the program when portable, else the user's local application data.</summary>
        public string DATA_DIRECTORY { get; }

        public ApiRequests ApiRequests { get; }
        public NlpManager NlpManager { get; }
        public SttManager SttManager { get; }
        public BrowserLoginManager BrowserLoginManager { get; }
        public GoogleAnalyticsHelper GoogleAnalyticsHelper { get; }

        /// <summary>The signed-in user; an EmptyUserInfo while nobody is.</summary>
        public UserInfo UserInfo { get; private set; } = new EmptyUserInfo();
        public bool IsLoggedIn { get; private set; }
        public bool HasInternetConnection { get; private set; }

        /// <summary>The user's profiles by language, kept in the configuration too.</summary>
        public Profiles Profiles { get; private set; }

        /// <summary>The profile of Configuration.ProfileName (a default one until a profile is chosen).</summary>
        public Profile Profile { get; private set; } = new Profile();

        private readonly DictionaryManager _dictionaryManager;

        public event EventHandler<LoggedInEventArgs> LoggedIn;
        public event EventHandler<LoggedOutEventArgs> LoggedOut;
        public event EventHandler<LoginFailedEventArgs> LoginFailed;
        public event EventHandler<EventArgs> InvalidSessionIdError;
        public event EventHandler<EventArgs> InternetConnectionStatusChanged;
        public event EventHandler<EventArgs> ProfileChanged;
        public event EventHandler<EventArgs> ProfileUpdateDone;

        /// <summary>The reading and writing half's set-up: at the end of the constructor.</summary>
        partial void OnCreated();
        /// <summary>The reading and writing half's start: at the end of Initialize.</summary>
        partial void OnInitialized();
        /// <summary>The reading and writing half's end: at the start of Close.</summary>
        partial void OnClosing();
        /// <summary>The profile or one of its read settings changed (voice, speed, math, latin, highlight).</summary>
        partial void OnReadSettingsChanged();

        public AppWriterService(bool isPortable, bool isSolmerix)
        {
            IS_PORTABLE = isPortable;
            IS_SOLMERIX = isSolmerix;
            DATA_DIRECTORY = isPortable ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AppWriter");
            Directory.CreateDirectory(DATA_DIRECTORY);

            ApiRequests = new ApiRequests();
            // A failed request asks whether the server can still be reached; a refused session signs out.
            ApiRequests.OnConnectionError += (sender, e) => Reconnect();
            ApiRequests.OnInvalidSessionIdError += (sender, e) =>
            {
                SignOut(null);
                InvalidSessionIdError?.Invoke(this, EventArgs.Empty);
            };
            NlpManager = new NlpManager(this);
            SttManager = new SttManager(this);
            OfflineContentManager = new OfflineContentManager(this, DATA_DIRECTORY);
            OfflineContentManager.OnConnectionError += (sender, e) => Reconnect();
            // A network coming or going is checked at once, so windows waiting offline hear of it.
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += (sender, e) => Reconnect();
            _dictionaryManager = new DictionaryManager(OfflineContentManager.GeneralDictionariesFolder);
            // The browser sign-in has checked the licence already.
            BrowserLoginManager = new BrowserLoginManager(this);
            BrowserLoginManager.LoginSucceeded += (sender, e) => SignIn(e.UserInfo, true);
            BrowserLoginManager.LoginFailed += (sender, e) => LoginFailed?.Invoke(this, e);
            GoogleAnalyticsHelper = new GoogleAnalyticsHelper(Globals.GoogleAnalyticsTrackingId);

            Profiles = Core.ConfigurationManager.Configuration.Profiles ?? new Profiles();
            HasInternetConnection = CheckInternetConnection();

            OnCreated();
        }

        /// <summary>Called by MainWindow after the windows exist and before the automatic sign-in.</summary>
        public void Initialize()
        {
            // Downloads left in the queue by the last run go on.
            if (HasInternetConnection && OfflineContentManager.DownloadQueue != null)
            {
                OfflineContentManager.StartDownloads();
            }

            OnInitialized();
        }

        public void Close()
        {
            OnClosing();

            BrowserLoginManager.Close();
            _dictionaryManager.Close();
            OfflineContentManager.Close();
            NlpManager.Uninitialize();
        }

        /// <summary>The tray menu's Test item (test accounts only): writes the service's state to the log.</summary>
        public void Test()
        {
            Logger.Log("Test: version " + Version + ", connection " + HasInternetConnection + ", signed in " + IsLoggedIn + " as " + UserInfo.Email
                + ", profile " + Core.ConfigurationManager.Configuration.ProfileName + " of [" + string.Join(", ", Profiles.Keys) + "], offline voices ["
                + string.Join(", ", OfflineContentManager.OfflineVoices) + "], dictionaries [" + string.Join(", ", OfflineContentManager.OfflineDictionaries) + "]");
        }

        #region Connection

        /// <summary>Checks the connection again (ReconnectWindow); InternetConnectionStatusChanged tells a change.</summary>
        public void Reconnect()
        {
            var hasInternetConnection = CheckInternetConnection();
            if (hasInternetConnection != HasInternetConnection)
            {
                HasInternetConnection = hasInternetConnection;
                Logger.Log("Internet connection: " + hasInternetConnection);
                InternetConnectionStatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>The services server can be reached when it answers at all, whatever the status.</summary>
        private static bool CheckInternetConnection()
        {
            try
            {
                var request = WebRequestFactory.CreateWebRequest(APPWRITER_SCHEME + "://services." + APPWRITER_HOST + "/");
                request.Method = "HEAD";
                request.Timeout = 5000;
                using (request.GetResponse())
                {
                    return true;
                }
            }
            catch (WebException e)
            {
                Logger.LogExeption(e, e.Message);
                e.Response?.Close();
                return e.Response != null;
            }
        }

        private void RequireInternetConnection()
        {
            if (!HasInternetConnection)
            {
                throw new NoInternetConnectionException();
            }
        }

        #endregion

        #region Sign-in

        /// <summary>The sign-in at start-up, from the stored session (or the Solmerix api key); false when there is none.</summary>
        public bool AutoLogin()
        {
            var configuration = Core.ConfigurationManager.Configuration;
            if (string.IsNullOrWhiteSpace(IS_SOLMERIX ? configuration.ApiKey : configuration.SessionId))
            {
                return false;
            }
            RequireInternetConnection();
            SignIn(ValidateLicense(IS_SOLMERIX ? ApiRequests.SolmerixLogin(configuration.ApiKey, IS_PORTABLE) : ApiRequests.GetUserInfo()), false);
            return true;
        }

        /// <summary>Signs in with user name and password: LoggedIn, or LoginFailed with the server's or the licence's error code.</summary>
        public void Login(string username, string password)
        {
            RequireInternetConnection();
            UserInfo userInfo;
            try
            {
                userInfo = ValidateLicense(ApiRequests.Login(username, password));
            }
            catch (Exception e) when (!(e is WebException))
            {
                Logger.LogExeption(e, e.Message);
                LoginFailed?.Invoke(this, new LoginFailedEventArgs(e.Message));
                return;
            }
            SignIn(userInfo, true);
        }

        /// <summary>Signs out at the server (when it can be reached) and here; LoggedOut carries the server's logout URL.</summary>
        public void Logout()
        {
            string thirdPartyLogoutUrl = null;
            if (HasInternetConnection)
            {
                try
                {
                    thirdPartyLogoutUrl = ApiRequests.Logout();
                }
                catch (Exception e)
                {
                    Logger.LogExeption(e, e.Message);
                }
            }
            SignOut(thirdPartyLogoutUrl);
        }

        public void ForgotUsernameOrPassword(string email, string cultureName)
        {
            RequireInternetConnection();
            ApiRequests.ForgotUsernameOrPassword(email, cultureName);
        }

        public bool UsernameAvailable(string username)
        {
            return ApiRequests.UsernameAvailable(username);
        }

        /// <summary>Activates a Solmerix licence key; the api key it gives is kept for SolmerixLogin. Throws the server's error code.</summary>
        public void ActivateSolmerixLicense(string licenseKey)
        {
            RequireInternetConnection();
            Core.ConfigurationManager.Configuration.ApiKey = ApiRequests.ActivateSolmerixLicense(licenseKey, IS_PORTABLE);
        }

        /// <summary>Signs in with the kept api key; throws the server's or the licence's error code.</summary>
        public void SolmerixLogin()
        {
            RequireInternetConnection();
            SignIn(ValidateLicense(ApiRequests.SolmerixLogin(Core.ConfigurationManager.Configuration.ApiKey, IS_PORTABLE)), true);
        }

        /// <summary>Forgets the api key, so that the licence must be activated again.</summary>
        public void DeactivateSolmerixLicense()
        {
            Core.ConfigurationManager.Configuration.ApiKey = null;
        }

        /// <summary>A licence that LicenseValidator refuses throws its error code and drops the session.</summary>
        private static UserInfo ValidateLicense(UserInfo userInfo)
        {
            var result = LicenseValidator.Validate(userInfo.AWLicenseInfo);
            if (!result.IsValid)
            {
                Core.ConfigurationManager.Configuration.SessionId = null;
                throw new LicenseValidationException(result.ErrorCode);
            }
            return userInfo;
        }

        private void SignIn(UserInfo userInfo, bool isFreshLogin)
        {
            UserInfo = userInfo;
            userInfo.Save();
            IsLoggedIn = true;
            LoggedIn?.Invoke(this, new LoggedInEventArgs(isFreshLogin));
        }

        private void SignOut(string thirdPartyLogoutUrl)
        {
            Core.ConfigurationManager.Configuration.SessionId = null;
            if (!IsLoggedIn)
            {
                return;
            }
            IsLoggedIn = false;
            UserInfo = new EmptyUserInfo();
            LoggedOut?.Invoke(this, new LoggedOutEventArgs { ThirdPartyLogoutUrl = thirdPartyLogoutUrl });
        }

        #endregion

        #region Profiles and settings

        /// <summary>Fetches the user's profiles from the server.</summary>
        public void UpdateProfiles()
        {
            RequireInternetConnection();
            Profiles = ApiRequests.GetProfiles() ?? throw new Exception(ApiRequests.GetError());
            if (Profiles.TryGetValue(Core.ConfigurationManager.Configuration.ProfileName, out var profile))
            {
                Profile = profile;
            }
            Profiles.Save();
            ProfileUpdateDone?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Makes the server profile of a language (from the server's own for that language) and adds it here.</summary>
        public void CreateProfile(string language)
        {
            RequireInternetConnection();
            if (!ApiRequests.CopyProfile(language, language))
            {
                throw new Exception(ApiRequests.GetError());
            }
            Profiles[language] = ApiRequests.GetProfile(language) ?? throw new Exception(ApiRequests.GetError());
            Profiles.Save();
            ProfileUpdateDone?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Makes the profile of a language the current one.</summary>
        public void ChangeProfile(string culture)
        {
            Profile = Profiles[culture];
            Core.ConfigurationManager.Configuration.ProfileName = culture;
            OnReadSettingsChanged();
            ProfileChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>A profile can be used when it exists and the server can be reached or its language is downloaded.</summary>
        public bool IsProfileAvailable(string profileName)
        {
            return Profiles.ContainsKey(profileName ?? "")
                && (HasInternetConnection || OfflineContentManager.GetLanguageStatus(profileName) == OfflineContentManager.LanguageItemStatus.Offline);
        }

        public void SetProsodyRate(int prosodyRate)
        {
            SaveProfileSetting("prosodyRate", prosodyRate, profile => profile.ProsodyRate = prosodyRate);
            OnReadSettingsChanged();
        }

        public void SetReaderVoice(string voiceName)
        {
            SaveProfileSetting("readerVoice", voiceName, profile => profile.ReaderVoice = voiceName);
            OnReadSettingsChanged();
        }

        public void SetHighlightType(HighlightType highlightType)
        {
            SaveProfileSetting("highlightType", highlightType, profile => profile.HighlightType = highlightType);
            OnReadSettingsChanged();
        }

        public void ToggleReadStopAfterSentence()
        {
            var value = !Profile.ReadStopAfterSentence;
            SaveProfileSetting("readStopAfterSentence", value, profile => profile.ReadStopAfterSentence = value);
        }

        public void ToggleReadMath()
        {
            var value = !Profile.ReadMath;
            SaveProfileSetting("readMath", value, profile => profile.ReadMath = value);
            OnReadSettingsChanged();
        }

        public void ToggleReadLatin()
        {
            var value = !Profile.ReadLatin;
            SaveProfileSetting("readLatin", value, profile => profile.ReadLatin = value);
            OnReadSettingsChanged();
        }

        public void ToggleScreenReader()
        {
            var value = !Profile.ScreenReader;
            SaveProfileSetting("screenReader", value, profile => profile.ScreenReader = value);
        }

        /// <summary>Sets one property of the current profile on the server, then in the local copy.</summary>
        private void SaveProfileSetting(string property, object value, Action<Profile> setLocally)
        {
            RequireInternetConnection();
            if (!ApiRequests.SetProfileSetting(Core.ConfigurationManager.Configuration.ProfileName, "set", property, null, value))
            {
                throw new Exception(ApiRequests.GetError());
            }
            setLocally(Profile);
            Profiles.Save();
            ProfileUpdateDone?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region Services

        /// <summary>Refreshes UserInfo.OCRRequests, the user's used and total OCR pages.</summary>
        public void GetOCRRequests()
        {
            RequireInternetConnection();
            UserInfo.OCRRequests = ApiRequests.GetUserOCRRequests() ?? throw new Exception(ApiRequests.GetError());
        }

        public void OCRForSingleFile(string language, string inputPath, string outputPath, string format, OCRProvider ocrProvider)
        {
            OCRForSingleFile(language, inputPath, null, outputPath, format, ocrProvider);
        }

        /// <summary>Recognises the text of a file into outputPath in the given format (pdf, word or text); throws the server's error code.</summary>
        public void OCRForSingleFile(string language, string inputPath, string password, string outputPath, string format, OCRProvider ocrProvider)
        {
            RequireInternetConnection();
            ApiRequests.OCRForSingleFile(language, inputPath, password, outputPath, format, ocrProvider);
        }

        public void SetMachineId(string mid)
        {
            ApiRequests.SetMachineId(mid);
        }

        #endregion

        /// <summary>Releases the language engine's data, so that its dictionary folders can be removed.</summary>
        public void UninitializeNlpManager()
        {
            NlpManager.Uninitialize();
        }

        /// <summary>The dictionary page of a word in the profile's language: the local dictionary unless online is asked.</summary>
        public Uri DictionaryLookup(string word, bool online)
        {
            return _dictionaryManager.Lookup(Core.ConfigurationManager.Configuration.ProfileName, word, online);
        }
    }
}
