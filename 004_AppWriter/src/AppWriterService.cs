using System;
using System.Configuration;
using System.IO;
using AppWriter.Dictionary;
using AppWriter.GarveTec_API;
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

        /// <summary>Part 2's start: at the end of the constructor.</summary>
        partial void OnCreated();
        /// <summary>Part 2's start: at the end of Initialize.</summary>
        partial void OnInitialized();
        /// <summary>Part 2's end: at the start of Close.</summary>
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
            NlpManager = new NlpManager(this);
            SttManager = new SttManager(this);
            OfflineContentManager = new OfflineContentManager(this, DATA_DIRECTORY);
            _dictionaryManager = new DictionaryManager(OfflineContentManager.GeneralDictionariesFolder);
            BrowserLoginManager = new BrowserLoginManager(this);
            GoogleAnalyticsHelper = new GoogleAnalyticsHelper(Globals.GoogleAnalyticsTrackingId);

            Profiles = Core.ConfigurationManager.Configuration.Profiles ?? new Profiles();

            OnCreated();
        }

        /// <summary>Called by MainWindow after the windows exist and before the automatic sign-in.</summary>
        public void Initialize()
        {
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
