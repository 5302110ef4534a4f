/*
 * Wraps the desktop client's calls to the remote service: login and sessions, licence and user
 * data, profile settings, word prediction, text-to-speech, speech-to-text tokens, OCR and usage
 * statistics. Most calls go through SendRequest, which posts the JSON parameters as one form field
 * to services.<host>/<service>/<action>. It shares one cookie jar, copies the MID cookie back into
 * configuration, and tries once to extend an expired session before it retries. Public methods
 * then read the reply's "status" and "data", turning an error status into an exception carrying
 * the stored error code, or into null or false. Abbreviations, phonetic spellings, TTS
 * replacements and synthesized audio URLs are cached in memory per instance, and events report
 * request start and end, connection failures and invalid sessions.
 */
using System;
using System.Net;
using System.IO;
using System.IO.Compression;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using AppWriter.Helpers;
using AppWriter.NLP;
using AppWriter.Exceptions;
using AppWriter.TTS;
using System.Windows.Forms;
using System.ComponentModel;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;
using AppWriter.GarveTec_API.TTS;
using System.Runtime.CompilerServices;

namespace AppWriter.GarveTec_API
{
	/// <summary>
	/// One instance holds the cookie jar, the last server error, all caches and the event handlers,
	/// so every method called on it shares that state. A new instance starts with empty caches and
	/// a freshly seeded MID cookie.
	/// </summary>
	public class ApiRequests
	{
		#region Events
		/// <summary>
		/// Static key objects name each event's delegate chain inside the EventHandlerList. The
		/// keys are shared by all instances, but each instance has its own list, so subscriptions
		/// stay per instance.
		/// </summary>
		private static readonly object EventOnAPIRequestEnd = new object( );
		private static readonly object EventOnAPIRequestStart = new object( );
		private static readonly object EventOnConnectionError = new object( );
		private static readonly object EventOnInvalidSessionIdError = new object( );

		/// <summary>
		/// Custom accessors store handlers in Events under the static key rather than in a delegate
		/// field; the other three events follow the same pattern.
		/// </summary>
		public event EventHandler<EventArgs> OnAPIRequestStart
		{
			add
			{
				Events.AddHandler( EventOnAPIRequestStart, value );
			}
			remove
			{
				Events.RemoveHandler( EventOnAPIRequestStart, value );
			}
		}
		/// <summary>
		/// Raised only by SetProfileSetting, before it builds its request.
		/// </summary>
		private void TriggerAPIRequestStart()
		{
			// Gets the combined delegate for the key and invokes it with this instance as sender
			// and null event args. With no subscribers the lookup returns null and nothing is
			// called.
			EventHandler<EventArgs> onStart = (EventHandler<EventArgs>)Events[EventOnAPIRequestStart];
			if( onStart != null )
			{
				onStart( this, null );
			}
		}

		public event EventHandler<EventArgs> OnAPIRequestEnd
		{
			add
			{
				Events.AddHandler( EventOnAPIRequestEnd, value );
			}
			remove
			{
				Events.RemoveHandler( EventOnAPIRequestEnd, value );
			}
		}
		/// <summary>
		/// Raised only by SetProfileSetting, after its SendRequest call has returned.
		/// </summary>
		private void TriggerAPIRequestEnd()
		{
			EventHandler<EventArgs> onEnd = (EventHandler<EventArgs>)Events[EventOnAPIRequestEnd];
			if( onEnd != null )
			{
				onEnd( this, null );
			}
		}

		public event EventHandler<EventArgs> OnConnectionError
		{
			add
			{
				Events.AddHandler( EventOnConnectionError, value );
			}
			remove
			{
				Events.RemoveHandler( EventOnConnectionError, value );
			}
		}
		/// <summary>
		/// Raised by the WebException handlers of SendRequest, DownloadRequest, GetPredictions and
		/// the OCR upload and download methods, just before the exception is rethrown. The two
		/// stats senders catch WebException but only log it.
		/// </summary>
		private void TriggerConnectionError()
		{
			EventHandler<EventArgs> onError = (EventHandler<EventArgs>)Events[EventOnConnectionError];
			if( onError != null )
			{
				onError( this, null );
			}
		}

		public event EventHandler<EventArgs> OnInvalidSessionIdError
		{
			add
			{
				Events.AddHandler( EventOnInvalidSessionIdError, value );
			}
			remove
			{
				Events.RemoveHandler( EventOnInvalidSessionIdError, value );
			}
		}
		/// <summary>
		/// Raised from SendRequest's InvalidSessionIdException handler, which runs when the server
		/// reports a missing or invalid session ID and extending the session did not recover it.
		/// </summary>
		private void TriggerInvalidSessionIdError()
		{
			EventHandler<EventArgs> onError = (EventHandler<EventArgs>)Events[EventOnInvalidSessionIdError];
			if( onError != null )
			{
				onError( this, null );
			}
		}
		#endregion

		#region Properties

		/// <summary>
		/// Sent as the "product" parameter on profile calls and as the application header on OCR
		/// uploads.
		/// </summary>
		public const string ApplicationName = "appwriter_windows";
		/// <summary>
		/// Chosen once in the constructor and returned by GetThirdPartyLoginUrl without contacting
		/// the server.
		/// </summary>
		private readonly string UNIC_LOGIN_URL;
		/// <summary>
		/// SendRequest adds these as the "version" parameter for the profile, prediction and stt
		/// services, unless the caller's parameters already contain one.
		/// </summary>
		private const int PROFILE_VERSION = 3;
		private const int PREDICTION_VERSION = 7;
		private const int STT_VERSION = 2;
		/// <summary>
		/// Both stats senders post here directly, bypassing SendRequest, so these posts get no
		/// version parameter, no reply parsing and no session retry.
		/// </summary>
		private const string STATS_URL = "https://stats.appwriterlog.example/stats/insert";

		/// <summary>
		/// Last error code and message reported by the server. SendRequest sets them on any error
		/// status, and GetThirdPartyLoginUrl sets them as well. Nothing clears them on success, so
		/// GetError returns the most recent failure, even an old one. Many methods throw new
		/// Exception(_errorCode) right after seeing an error status.
		/// </summary>
		private string _errorCode = null;
		private string _errorMessage = null;

		/// <summary>
		/// Filled by Synthesize and searched linearly on every call; nothing removes entries, so it
		/// grows for the life of the instance.
		/// </summary>
		private List<TTSCachedResult> _ttsCachedResults = new List<TTSCachedResult>( );
		/// <summary>
		/// These three caches are filled only after a successful reply, so a failed lookup is
		/// repeated on the next call. Each returns its cached instance itself, so a caller that
		/// modifies the result changes the cache too.
		/// </summary>
		private Dictionary<string, List<string>> _cachedAbbreviations = new Dictionary<string, List<string>>( );
		private Dictionary<string, PhoneticSpellings> _cachedPhoneticSpellings = new Dictionary<string, PhoneticSpellings>( );
		private Dictionary<string, List<TtsReplacement>> _cachedTtsReplacements = new Dictionary<string, List<TtsReplacement>>( );

		/// <summary>
		/// One jar is shared by every request in this class, so the MID cookie and any server
		/// cookies travel with all calls.
		/// </summary>
		private CookieContainer _cookieJar = new CookieContainer( );
		/// <summary>
		/// Snapshot of the cookies for the last URL called. SendRequest replaces it after each
		/// reply, and GetThirdPartyLoginUrl replaces it again, so GetCookieByName reads only the
		/// latest snapshot.
		/// </summary>
		private CookieCollection _cookieCollection = new CookieCollection( );

		private EventHandlerList Events = new EventHandlerList( );
		#endregion

		/// <summary>
		/// Picks the login URL by build mode and seeds the MID cookie from configuration.
		/// SendRequest later reads that cookie back, and it fails if the cookie is absent.
		/// </summary>
		public ApiRequests( )
		{
			if( AppWriterService.IS_DEVELOPMENT )
			{
				UNIC_LOGIN_URL = "https://sso.emu.dk/unilogin/login.cgi?id=YOUR_UNILOGIN_ID&path=YOUR_DEV_CALLBACK_PATH&auth=YOUR_DEV_UNILOGIN_AUTH";
			}
			else
			{
				UNIC_LOGIN_URL = "https://sso.emu.dk/unilogin/login.cgi?id=YOUR_UNILOGIN_ID&path=YOUR_CALLBACK_PATH&auth=YOUR_UNILOGIN_AUTH";
			}

			// Hack: we need to send MID cookie even on first call
			_cookieJar.Add( new Uri( AppWriterService.APPWRITER_SCHEME + "://" + AppWriterService.APPWRITER_HOST ), new Cookie( "MID", AppWriter.Core.ConfigurationManager.Configuration.MachineId, "/", AppWriterService.APPWRITER_HOST ) );
		}

		/// <summary>
		/// Stores the ID in configuration and adds a new MID cookie for the service host. In a
		/// CookieContainer, a cookie with the same name, path and domain replaces the earlier one,
		/// so the next request sends the new ID.
		/// </summary>
		public void SetMachineId( string MID )
		{
			AppWriter.Core.ConfigurationManager.Configuration.MachineId = MID;
			_cookieJar.Add( new Uri( AppWriterService.APPWRITER_SCHEME + "://" + AppWriterService.APPWRITER_HOST ), new Cookie( "MID", AppWriter.Core.ConfigurationManager.Configuration.MachineId, "/", AppWriterService.APPWRITER_HOST ) );
		}

		/// <summary>
		/// Asks the server where word prediction lives. "wordPrediction" selects
		/// PredictionApi.WordPrediction, and any other value, or a missing one, selects the other
		/// PredictionApi member.
		/// </summary>
		public PredictionEndpoint GetPredictionEndpoint()
		{
			JObject response = SendRequest( "misc", "getServiceEndpoints" );
			if( (string)response["status"] == "error" )
			{
				// _errorCode here was set by SendRequest while it parsed this same error reply.
				throw new Exception( _errorCode );
			}
			return new PredictionEndpoint()
			{
				Url = (string)response["data"]["wordPredictionUrl"],
				Api = (string)response["data"]["wordPredictionApi"] == "wordPrediction" ? PredictionApi.WordPrediction : PredictionApi.GarveTec,
			};
		}

		/// <summary>
		/// Exchanges a licence key for an API key, which the apiKey-based login below then takes. A
		/// non-success status throws with the stored error code.
		/// </summary>
		public string ActivateSolmerixLicense( string licenseKey, bool isPortable )
		{
			JObject parameters = new JObject();
			parameters.Add( "licenseKey", licenseKey );
			parameters.Add( "isPortable", isPortable );

			JObject response = SendRequest("license","activateSolmerixLicense",parameters);
			if( (string)response["status"] == "success" )
			{
				return (string)response["data"]["apiKey"];
			}
			throw new Exception( _errorCode );
		}

		/// <summary>
		/// Returns the server's boolean "data". Any status other than success throws, so false
		/// means the name is taken, not that the call failed.
		/// </summary>
		public bool UsernameAvailable( string username )
		{
			JObject parameters = new JObject();
			parameters.Add( "username", username );

			JObject response = SendRequest("user", "usernameAvailable", parameters );
			if( (string)response["status"] == "success" )
			{
				return (bool)response["data"];
			}
			throw new Exception( _errorCode );
		}

		/// <summary>
		/// The session ID is written to configuration before the user object is parsed.
		/// WebRequestFactory receives it on every later request, and it stays stored even if
		/// UserInfoFromJson then throws.
		/// </summary>
		public UserInfo Login( string username, string password )
		{
			JObject parameters = new JObject( );
			parameters.Add( "username", username );
			parameters.Add( "password", password );

			var response = SendRequest( "user", "login", parameters );
			if( (string)response["status"] == "error" )
			{
				throw new Exception( _errorCode );
			}
			AppWriter.Core.ConfigurationManager.Configuration.SessionId = (string)response["data"]["sessionId"];
			var userInfo = UserInfoFromJson( (JObject)response["data"]["user"] );

			return userInfo;
		}

		/// <summary>
		/// Same flow as Login, but authenticates with an API key plus the portable flag instead of
		/// a username and password.
		/// </summary>
		public UserInfo SolmerixLogin( string apiKey, bool isPortable )
		{
			JObject parameters = new JObject( );
			parameters.Add( "apiKey", apiKey );
			parameters.Add( "isPortable", isPortable );

			var response = SendRequest( "user", "solmerixLogin", parameters );
			if( (string)response["status"] == "error" )
			{
				throw new Exception( _errorCode );
			}
			AppWriter.Core.ConfigurationManager.Configuration.SessionId = (string)response["data"]["sessionId"];
			var userInfo = UserInfoFromJson( (JObject)response["data"]["user"] );

			return userInfo;
		}

		/// <summary>
		/// The SessionId stored in configuration is left untouched here; only the reply's data
		/// string is returned.
		/// </summary>
		public string Logout()
		{
			JObject response = SendRequest("user","logout");
			if( (string)response["status"] == "error" )
			{
				throw new Exception( _errorCode );
			}
			return (string)response["data"];
		}

		/// <summary>
		/// Returns true only when data is an object whose status is "enabled", whose "expired" is
		/// false and whose "expires" date is later than now. The date is parsed in the da-DK
		/// culture, so day comes before month. Any other reply, or an error status, gives false.
		/// </summary>
		public bool AssociateAppWriterCloudLicense()
		{
			bool hasLicense = false;
			JObject parameters = new JObject { { "application", "appwriter_cloud" } };
			JObject response = SendRequest( "user","associateLicenses",parameters );
			if( response != null && (string)response["status"] == "success" )
			{
				hasLicense = response["data"] != null && response["data"].Type == JTokenType.Object
						&& (string)response["data"]["status"] == "enabled"
						&& !(bool)response["data"]["expired"]
						&& Convert.ToDateTime( (string)response["data"]["expires"],new System.Globalization.CultureInfo( "da-DK" ) ) > DateTime.Now;
			}
			return hasLicense;
		}

		public UserInfo GetUserInfo()
		{
			JObject response = SendRequest("user","getUserInfo");
			if( (string)response["status"] == "error" )
			{
				throw new Exception( _errorCode );
			}
			// The user object sits directly under "data" here, while Login puts it under
			// data.user.
			UserInfo userInfo = UserInfoFromJson((JObject)response["data"] );
			return userInfo;
		}

		/// <summary>
		/// Builds the basic user from four string fields, then attaches licence info only when
		/// extraInfo contains appwriterWindowsLicense. Licence fields are read strictly, except for
		/// the optional settings and the cloud-licence flag, which fall back to false or defaults.
		/// </summary>
		public UserInfo UserInfoFromJson( JObject jUserInfo )
		{
			UserInfo userInfo = new UserInfo( (string)jUserInfo["username"],
											  (string)jUserInfo["name"],
											  (string)jUserInfo["email"],
											  (string)jUserInfo["locale"] );

			JObject jLicenseInfo = null;
			bool hasValues = false;
			// Exceptions other than InvalidCastException, whether thrown directly or wrapped as
			// the inner exception, are rethrown. A missing extraInfo key makes the indexer return
			// null, and the resulting exception reaches the caller.
			try
			{ 
				hasValues = jUserInfo["extraInfo"].HasValues;
			}
			catch( Exception e )
			{
				Logger.LogExeption( e,e.Message );
				if( !(e is InvalidCastException || e.InnerException is InvalidCastException) ){ throw; }
			}

			if( hasValues )
			{
				// Indexing a missing key yields null, which the cast keeps as null, so the licence
				// block below is skipped.
				jLicenseInfo = ( JObject )jUserInfo["extraInfo"]["appwriterWindowsLicense"];
			}
			if( jLicenseInfo != null )
			{
				bool hasAppWriterCloudLicense = false;
				// The same three-part test as AssociateAppWriterCloudLicense. Any parse or cast
				// failure is logged and leaves the flag false rather than failing the whole user.
				if( ( ( JObject )jUserInfo["extraInfo"] ).ContainsKey( "appwriterCloudLicense" ) )
				{
					try 
					{ 
						hasAppWriterCloudLicense = (string)jUserInfo["extraInfo"]["appwriterCloudLicense"]["status"] == "enabled"
										&& !(bool)jUserInfo["extraInfo"]["appwriterCloudLicense"]["expired"]
										&& Convert.ToDateTime( (string)jUserInfo["extraInfo"]["appwriterCloudLicense"]["expires"],new System.Globalization.CultureInfo( "da-DK" ) ) > DateTime.Now;
					}
					catch( Exception e )
					{
						Logger.LogExeption( e,e.Message );
					}
				}

				// Missing "expires" converts to DateTime.MinValue, and the date text is read in
				// the da-DK culture like the other licence dates.
				LicenseInfo ail = new LicenseInfo( (string)jLicenseInfo["description"],
											 (string)jLicenseInfo["product"],
											 (string)jLicenseInfo["licenseType"],
											 Convert.ToDateTime( (string)jLicenseInfo["expires"],new System.Globalization.CultureInfo( "da-DK" ) ),
											 (bool)jLicenseInfo["expired"],
											 (string)jLicenseInfo["status"],
											 hasAppWriterCloudLicense );

				// "settings" must be present, because each check below indexes into it. Each
				// optional flag falls back to false when its value cannot be cast to bool.
				if( jLicenseInfo["settings"]["useOrdbogendotcomDictionaries"] != null )
				{
					try
					{
						ail.Settings.UseOrdbogendotcomDictionaries = (bool)jLicenseInfo["settings"]["useOrdbogendotcomDictionaries"];
					}
					catch( Exception e )
					{
						Logger.LogExeption( e,e.Message );
						ail.Settings.UseOrdbogendotcomDictionaries = false;
					}
				}

				if( jLicenseInfo["settings"]["localServicesOnly"] != null )
				{
					try
					{
						ail.Settings.LocalServicesOnly = (bool)jLicenseInfo["settings"]["localServicesOnly"];
					}
					catch( Exception e )
					{
						Logger.LogExeption( e,e.Message );
						ail.Settings.LocalServicesOnly = false;
					}
				}

				if( jLicenseInfo["settings"]["speechToText"] != null )
				{
					// Only "local" and "google" enable speech to text; "disabled", and any unknown
					// text, both map to Disabled.
					switch( ( ( JToken )jLicenseInfo["settings"]["speechToText"] ).ToString() )
					{
						case "local":
							ail.Settings.SpeechToText = SpeechToText.Local;
							break;
						case "google":
							ail.Settings.SpeechToText = SpeechToText.Google;
							break;
						case "disabled":
						default:
							ail.Settings.SpeechToText = SpeechToText.Disabled;
							break;
					}
				}

				if( jLicenseInfo["settings"]["languages"] != null )
				{
					// The server lists Swedish as "se-SE"; it is stored as the culture name
					// "sv-SE", matching the mapping used for profiles.
					foreach( JToken info in jLicenseInfo["settings"]["languages"] )
					{
						var lang = (string)info;
						ail.Settings.Languages.Add( lang == "se-SE" ? "sv-SE" : lang );
					}
				}

				userInfo.AWLicenseInfo = ail;
			}

			return userInfo;
		}

		/// <summary>
		/// Returns the used and total counts, or null on an error status, instead of throwing.
		/// </summary>
		public UserOCRRequests GetUserOCRRequests()
		{
			JObject parameters = new JObject();
			JObject response = SendRequest( "ocr","getOcrRequests",parameters );
			if( response != null && (string)response["status"] == "success" )
			{
				return new UserOCRRequests( (int)response["data"]["used"],(int)response["data"]["total"] );
			}
			return null;
		}

		/// <summary>
		/// The ID to check is passed explicitly in the parameters, while the request itself still
		/// carries the configured session ID through WebRequestFactory.
		/// </summary>
		public bool ValidateSession( string sessionId )
		{
			JObject parameters = new JObject( );
			parameters.Add( "userSessionId",sessionId );
			var response = SendRequest( "user","validateSession",parameters );
			return (response != null) && ((string)response["status"] == "success") && (bool)response["data"];
		}

		/// <summary>
		/// Called with retry=true, so a session error inside this call makes SendRequest throw
		/// instead of trying to extend again. The SendRequest call sits outside the try, so its
		/// exceptions reach the caller; only failures reading the reply are swallowed and return
		/// false.
		/// </summary>
		public bool ExtendSession( string sessionId )
		{
			JObject parameters = new JObject();
			parameters.Add( "sessionId",sessionId );
			var response = SendRequest( "user","extendSession",parameters,true );
			try
			{
				if( response != null && (string)response["status"] == "success" )
				{
					return (bool)response["data"];
				}
			}
			catch( Exception e )
			{
				Logger.LogExeption( e,e.Message );
			}

			return false;
		}

		/// <summary>
		/// Any status other than success throws with the stored error code, including a reply that
		/// carries no status.
		/// </summary>
		public void ForgotUsernameOrPassword( string email,string cultureCode )
		{
			JObject parameters = new JObject();
			parameters.Add( "email",email );
			parameters.Add( "locale",cultureCode );
			var response = SendRequest( "user","forgotUsernameOrPassword",parameters );
			if( (string)response["status"] != "success" )
			{
				throw new Exception( _errorCode );
			}
		}

		/// <summary>
		/// Profile names go to the server in its own form, so "sv-SE" is sent as "se-SE" for both
		/// the new profile and the source. The method returns false on failure instead of throwing.
		/// </summary>
		public bool CopyProfile( string profileName,string sourceProfileName )
		{
			if( profileName == "sv-SE" )
			{
				profileName = "se-SE";
			}
			if( sourceProfileName == "sv-SE" )
			{
				sourceProfileName = "se-SE";
			}
			JObject parameters = new JObject();
			parameters.Add( "name",profileName );
			parameters.Add( "sourceProfile",sourceProfileName );
			parameters.Add( "product",ApplicationName );
			JObject response = SendRequest( "profile","copyProfile",parameters );
			return response != null && (string)response["status"] == "success";
		}

		/// <summary>
		/// Without a "profile" parameter the server returns every profile as properties of "data".
		/// Each one is parsed under its server name and then stored under the client name, for
		/// example "se-SE" becomes "sv-SE".
		/// </summary>
		public Profiles GetProfiles()
		{
			Profiles profiles = new Profiles();
			JObject parameters = new JObject();
			parameters.Add( "product",ApplicationName );
			var response = SendRequest( "profile","getProfileSettings",parameters );
			if( response != null && (string)response["status"] == "success" )
			{
				foreach( JToken o in response["data"] )
				{
					JProperty p = (JProperty)o;
					var profileName = p.Name;
					// ParseJsonProfile receives the server-form name, which its voice lookup and
					// language fallback rely on.
					var profile = ParseJsonProfile( profileName,(JObject)p.Value );
					if( profileName == "se-SE" )
					{
						profileName = "sv-SE";
					}
					// This catches the fallback path too: when the JSON lacks a language,
					// ParseJsonProfile fills it with the server-form profile name.
					if( profile.WordPredictionsLanguage == "se-SE" ) {
						profile.WordPredictionsLanguage = "sv-SE";
					}
					profiles.Add( profileName,profile );
				}
				return profiles;
			}
			return null;
		}

		/// <summary>
		/// Same server-name mapping as GetProfiles, but for one profile. The data object is the
		/// profile itself, not a map of profiles.
		/// </summary>
		public Profile GetProfile( string profileName )
		{
			if( profileName == "sv-SE" )
			{
				profileName = "se-SE";
			}
			JObject parameters = new JObject();
			parameters.Add( "product",ApplicationName );
			parameters.Add( "profile",profileName );
			var response = SendRequest( "profile","getProfileSettings",parameters );
			if( response != null && (string)response["status"] == "success" )
			{
				// The language is fixed in the JSON before parsing, and again on the parsed
				// profile below, because ParseJsonProfile's fallback can reintroduce "se-SE".
				if( (string)response["data"]["wordPredictionsLanguage"] == "se-SE" ) {
					response["data"]["wordPredictionsLanguage"] = "sv-SE";
				}
				var profile = ParseJsonProfile( profileName,(JObject)response["data"] );
				if( profile.WordPredictionsLanguage == "se-SE" ) {
					profile.WordPredictionsLanguage = "sv-SE";
				}
				return profile;
			}
			return null;
		}

		/// <summary>
		/// Reads each setting in its own try, so one bad or missing field falls back to a default
		/// without losing the rest. The defaults are: predictions on, language = profile name,
		/// highlight Word, letters Off, rate 100, the other flags false, and the first voice for
		/// the locale. The outer try returns whatever was filled so far if anything else throws.
		/// </summary>
		private Profile ParseJsonProfile( string profileName,JObject JsonProfile )
		{
			Profile profile = new Profile();
			try
			{
				try
				{
					profile.WordPredictions = (bool)JsonProfile["wordPredictions"];
				}
				catch( Exception e )
				{
					Logger.LogExeption( e,e.Message );
					profile.WordPredictions = true;
				}
				try
				{
					// The explicit throw sends a missing key to the catch below; a plain cast of
					// null to string would succeed and leave the language null.
					if( JsonProfile["wordPredictionsLanguage"] == null )
					{
						throw new NullReferenceException();
					}
					profile.WordPredictionsLanguage = (string)JsonProfile["wordPredictionsLanguage"];
				}
				catch( Exception e )
				{
					Logger.LogExeption( e,e.Message );
					// The fallback language uses the server form, so "sv-SE" becomes "se-SE";
					// GetProfiles and GetProfile map it back afterwards.
					profile.WordPredictionsLanguage = profileName == "sv-SE" ? "se-SE" : profileName;
				}
				try
				{
					profile.WordPredictionsContextIndependent = (bool)JsonProfile["wordPredictionsContextIndependent"];
				}
				catch( Exception e )
				{
					Logger.LogExeption( e,e.Message );
					profile.WordPredictionsContextIndependent = false;
				}
				try
				{
					profile.GlossaryPredictions = (bool)JsonProfile["glossaryPredictions"];
				}
				catch( Exception e )
				{
					Logger.LogExeption( e,e.Message );
					profile.GlossaryPredictions = false;
				}
				// Voice lookup needs the culture name, so the server-form "se-SE" is mapped back
				// to "sv-SE" here.
				List<Voice> voices = Globals.GetVoicesByLocale( profileName == "se-SE" ? "sv-SE" : profileName );
				try
				{
					var resVoice = (string)JsonProfile["readerVoice"];
					// The stored voice is replaced by the locale's first voice, or "" when the
					// locale has none, if the value is missing, unknown for the locale, or
					// contains "vox_".
					if( JsonProfile["readerVoice"] == null || !voices.Any( voice => voice.Name == resVoice ) || resVoice.Contains( "vox_" ) )
					{
						profile.ReaderVoice = voices.FirstOrDefault()?.Name ?? "";
					}
					else
					{
						profile.ReaderVoice = resVoice;
					}
				}
				catch( Exception e )
				{
					Logger.LogExeption( e,e.Message );
					profile.ReaderVoice = voices.FirstOrDefault()?.Name ?? "";
				}
				try
				{
					// Only "none", "word" and "sentence" are accepted. A missing key and any other
					// text both land in the catch and become Word.
					if( JsonProfile["highlightType"] == null )
					{
						throw new NullReferenceException();
					}
					if( (string)JsonProfile["highlightType"] == "none" )
					{
						profile.HighlightType = HighlightType.None;
					}
					else if( (string)JsonProfile["highlightType"] == "word" )
					{
						profile.HighlightType = HighlightType.Word;
					}
					else if( (string)JsonProfile["highlightType"] == "sentence" )
					{
						profile.HighlightType = HighlightType.Sentence;
					}
					else
					{
						throw new ArgumentOutOfRangeException();
					}
				}
				catch( Exception e )
				{
					Logger.LogExeption( e,e.Message );
					profile.HighlightType = HighlightType.Word;
				}
				try
				{
					// Same scheme as highlightType: "off", "name" or "sound" are accepted, and
					// anything else becomes Off.
					if( JsonProfile["readLetters"] == null )
					{
						throw new NullReferenceException();
					}
					if( (string)JsonProfile["readLetters"] == "off" )
					{
						profile.ReadLetters = ReadLettersType.Off;
					}
					else if( (string)JsonProfile["readLetters"] == "name" )
					{
						profile.ReadLetters = ReadLettersType.Name;
					}
					else if( (string)JsonProfile["readLetters"] == "sound" )
					{
						profile.ReadLetters = ReadLettersType.Sound;
					}
					else
					{
						throw new ArgumentOutOfRangeException();
					}
				}
				catch( Exception e )
				{
					Logger.LogExeption( e,e.Message );
					profile.ReadLetters = ReadLettersType.Off;
				}
				try
				{
					profile.ReadWords = (bool)JsonProfile["readWords"];
				}
				catch( Exception e )
				{
					Logger.LogExeption( e,e.Message );
					profile.ReadWords = false;
				}
				try
				{
					profile.ReadSentences = (bool)JsonProfile["readSentences"];
				}
				catch( Exception e )
				{
					Logger.LogExeption( e,e.Message );
					profile.ReadSentences = false;
				}
				try
				{
					profile.ReadStopAfterSentence = (bool)JsonProfile["readStopAfterSentence"];
				}
				catch( Exception e )
				{
					Logger.LogExeption( e,e.Message );
					profile.ReadStopAfterSentence = false;
				}
				try
				{
					profile.ReadMath = (bool)JsonProfile["readMath"];
				}
				catch( Exception e )
				{
					Logger.LogExeption( e,e.Message );
					profile.ReadMath = false;
				}
				try
				{
					profile.ReadLatin = (bool)JsonProfile["readLatin"];
				}
				catch( Exception e )
				{
					Logger.LogExeption( e,e.Message );
					profile.ReadLatin = false;
				}
				try
				{
					profile.ScreenReader = (bool)JsonProfile["screenReader"];
				}
				catch( Exception e )
				{
					Logger.LogExeption( e,e.Message );
					profile.ScreenReader = false;
				}
				try
				{
					// Non-integer or missing rate falls back to 100.
					profile.ProsodyRate = (int)JsonProfile["prosodyRate"];
				}
				catch( Exception e )
				{
					Logger.LogExeption( e,e.Message );
					profile.ProsodyRate = 100;
				}

				// This may call the server, and the result is cached. If it throws, the outer
				// catch returns the profile without error types or glossaries.
				PhoneticSpellings phoneticSpellings = GetPhoneticSpellings( profile.WordPredictionsLanguage );
				try
				{
					// Keys have the form "error:correct" and values are the enabled flag. A key
					// without a colon throws IndexOutOfRange on errType[1], and only that entry is
					// skipped.
					foreach( JToken o in JsonProfile["defaultErrorTypes"] )
					{
						JProperty p = (JProperty)o;
						try
						{
							var errType = p.Name.Split( ':' );
							// For the key "a:b" with value true, the new ErrorType gets error "a",
							// correct "b", the word-start flag of the matching phonetic spelling
							// (true when none matches) and enabled true.
							var phoneticSpelling = phoneticSpellings.GetPhoneticSpelling( errType[0],errType[1] );
							profile.DefaultErrorTypes.Add( new ErrorType( errType[0],errType[1],phoneticSpelling?.WordStart ?? true,(bool)p.Value ) );
						}
						catch( Exception e )
						{
							Logger.LogExeption( e,e.Message );
						}
					}
				}
				catch( Exception e )
				{
					Logger.LogExeption( e,e.Message );
				}
				try
				{
					// Custom error types use the same key format but always set the word-start
					// flag to true.
					foreach( JToken o in JsonProfile["customErrorTypes"] )
					{
						JProperty p = (JProperty)o;
						try
						{
							var errType = p.Name.Split( ':' );
							profile.CustomErrorTypes.Add( new ErrorType( errType[0],errType[1],true,(bool)p.Value ) );
						}
						catch( Exception e )
						{
							Logger.LogExeption( e,e.Message );
						}
					}
				}
				catch( Exception e )
				{
					Logger.LogExeption( e,e.Message );
				}
				try
				{
					// Each property is one glossary, keyed by its id. Enabled starts true, so a
					// glossary is kept enabled if the "enabled" cast fails.
					foreach( JToken o in JsonProfile["dictionaries"] )
					{
						JProperty p = (JProperty)o;
						Glossary pglossary = new Glossary( p.Name );
						pglossary.Enabled = true;
						try
						{
							// If either read fails, the name becomes "Parse failed", even when
							// "enabled" was read successfully before the failure.
							pglossary.Enabled = (bool)p.Value["enabled"];
							pglossary.Name = (string)p.Value["name"];
						}
						catch( Exception e )
						{
							Logger.LogExeption( e,e.Message );
							pglossary.Name = "Parse failed";
						}
						try
						{
							// A missing or non-array "entries" throws here, and the whole glossary
							// is dropped, because the Add below is skipped.
							foreach( JToken jt in (JArray)p.Value["entries"] )
							{
								var entry = (string)jt;
								try
								{
									pglossary.Entries.Add( entry );
								}
								catch( Exception e )
								{
									Logger.LogExeption( e,e.Message );
								}
							}

							profile.Glossaries.Add( pglossary );
						}
						catch( Exception e )
						{
							Logger.LogExeption( e,e.Message );
						}
					}
				}
				catch( Exception e )
				{
					Logger.LogExeption( e,e.Message );
				}
			}
			catch( Exception e )
			{
				Logger.LogExeption( e,e.Message );
			}
			return profile;
		}

		/// <summary>
		/// Sends one setting change in a one-element "settings" array. Profile names and enum
		/// values are converted to the server's text forms first, the same strings ParseJsonProfile
		/// reads back.
		/// </summary>
		public bool SetProfileSetting( string profile,string action,string property,string prototype,object value = null )
		{
			if( profile == "sv-SE" )
			{
				profile = "se-SE";
			}
			// For example, ReadLettersType.Sound is sent as the string "sound". Other value types
			// pass through unchanged to JToken.FromObject.
			if( value is ReadLettersType )
			{
				switch( (ReadLettersType)value )
				{
					case ReadLettersType.Off:
						value = "off";
						break;
					case ReadLettersType.Name:
						value = "name";
						break;
					case ReadLettersType.Sound:
						value = "sound";
						break;
				}
			}
			if( value is HighlightType )
			{
				switch( (HighlightType)value )
				{
					case HighlightType.None:
						value = "none";
						break;
					case HighlightType.Word:
						value = "word";
						break;
					case HighlightType.Sentence:
						value = "sentence";
						break;
				}
			}

			// Start and end events surround only this method's request, so subscribers can show
			// progress for setting saves.
			TriggerAPIRequestStart();
			var parameters = new JObject();
			var settings = new JArray();
			var setting = new JObject();
			setting.Add( "profile",profile );
			setting.Add( "action",action );
			setting.Add( "prototype",prototype );
			setting.Add( "property",property );
			setting.Add( "value",value != null ? JToken.FromObject( value ) : null );
			settings.Add( setting );
			parameters.Add( "product",ApplicationName );
			parameters.Add( "settings",settings );
			var response = SendRequest( "profile","setProfileSettings",parameters );
			TriggerAPIRequestEnd();
			return response != null && (string)response["status"] == "success";
		}

		/// <summary>
		/// Returns the server's data string, or null on an error status.
		/// </summary>
		public string DictionaryLookup( string language,string word )
		{
			var parameters = new JObject();
			parameters.Add( "language",language );
			parameters.Add( "word",word );

			var response = SendRequest( "dictionary","lookup",parameters );
			if( response != null && (string)response["status"] == "success" )
			{
				return (string)response["data"];
			}
			return null;
		}

		/// <summary>
		/// Cached per language string. A failed reply returns an empty list and is not cached, so
		/// the next call asks again.
		/// </summary>
		public List<string> GetAbbreviations( string language )
		{
			if( _cachedAbbreviations.ContainsKey( language ?? "" ) )
			{
				return _cachedAbbreviations[language];
			}

			JObject parameters = new JObject();
			parameters.Add( "language",language );

			var response = SendRequest( "prediction","getAbbreviations",parameters );
			List<string> res = new List<string>();

			if( response != null && (string)response["status"] == "success" )
			{
				res = response["data"].ToObject<List<string>>();
				_cachedAbbreviations.Add( language,res );
			}

			return res;
		}

		/// <summary>
		/// The cache key is the server form, so "sv-SE" and "se-SE" share one entry.
		/// </summary>
		public PhoneticSpellings GetPhoneticSpellings( string language )
		{
			if( language == "sv-SE" ) {
				language = "se-SE";
			}
			if( _cachedPhoneticSpellings.ContainsKey( language ?? "" ) )
			{
				return _cachedPhoneticSpellings[language];
			}

			JObject parameters = new JObject();
			parameters.Add( "language",language );

			var response = SendRequest( "prediction","getPhoneticSpellings",parameters );
			PhoneticSpellings res = new PhoneticSpellings();

			if( response != null && (string)response["status"] == "success" )
			{
				// Each element needs from, to, wordStart and category. A missing wordStart makes
				// the bool cast throw, and then nothing is cached.
				foreach( JObject ps in (JArray)response["data"] )
				{
					res.Add( new PhoneticSpelling( (string)ps["from"],(string)ps["to"],(bool)ps["wordStart"],(string)ps["category"] ) );
				}
				_cachedPhoneticSpellings.Add( language,res );
			}

			return res;
		}

		/// <summary>
		/// Calls the GET-based prediction API directly, not through SendRequest. The URL is
		/// serviceUrl without a trailing slash, plus /getPredictions/&lt;escaped language&gt;, with
		/// text and error types in the query string; for example, "base/" and "da-DK" give
		/// "base/getPredictions/da-DK?text=…". The reply has top-level "glossary" and "speechModel"
		/// arrays with no status wrapper.
		/// </summary>
		public PredictionResult GetPredictions( string serviceUrl,string text,string language,ErrorTypes errorTypes )
		{
			serviceUrl = serviceUrl.TrimEnd( '/' ) + "/getPredictions/" + UriHelper.EscapeDataString( language );
			// Sends every supplied error type, enabled or not, unlike GetPredictionsGarveTec,
			// which sends only the enabled ones.
			string types = string.Join( ",",errorTypes.Select( et => et.ToString() ) );
			serviceUrl = serviceUrl + "?text=" + UriHelper.EscapeDataString( text ) + "&phoneticSpellings=" + UriHelper.EscapeDataString( types );
			try
			{
				HttpWebRequest request = WebRequestFactory.CreateWebRequest( serviceUrl,AppWriter.Core.ConfigurationManager.Configuration.SessionId );
				request.Method = "GET";
				// HttpWebRequest.Timeout is in milliseconds, so this waits 10 seconds.
				request.Timeout = 10000;
				request.CookieContainer = this._cookieJar;

				var resString = "";
				using( var resp = (HttpWebResponse)request.GetResponse() )
				using( var resStream = resp.GetResponseStream() )
				using( var readingStream = new StreamReader( resStream,Encoding.UTF8 ) )
				{
					resString = readingStream.ReadToEnd();
				}

				// A reply missing either array fails the casts or loops below; the general catch
				// logs it and rethrows.
				var response = JObject.Parse( resString );

				PredictionResult res = new PredictionResult( text );
				var glossary = (JArray)response["glossary"];
				var speechModel = (JArray)response["speechModel"];

				foreach( JToken jt in glossary )
				{
					res.GlossaryPredictions.Add( (string)jt );
				}

				foreach( JObject jo in speechModel )
				{
					// The parameter is reused as a fresh collection per prediction, so the
					// caller's ErrorTypes object is not modified. Each transform "x:y" becomes an
					// enabled ErrorType with no word-start value.
					errorTypes = new ErrorTypes();
					var transforms = (JArray)jo["transforms"];
					foreach( JToken jt in transforms )
					{
						var err = (string)jt;
						var errType = err.Split( ':' );
						errorTypes.Add( new ErrorType( errType[0],errType[1],null,true ) );
					}
					res.SpeechModelPredictions.Add( new Prediction( (string)jo["word"],errorTypes,(bool)jo["isPermutation"] ) );
				}

				return res;
			}
			catch( WebException e )
			{
				Logger.LogExeption( e,e.Message );
				TriggerConnectionError();
				throw;
			}
			catch( Exception e )
			{
				Logger.LogExeption( e,e.Message );
				Logger.Log( "APIRequest error:" + e.ToString() );
				throw;
			}
		}

		/// <summary>
		/// Posts through SendRequest, so the prediction version is added and session retry applies.
		/// Only enabled error types are sent as transforms, and a null collection sends an empty
		/// array. The method returns null on an error status; results sit under "data", and the
		/// flag is read from "isSpellCorrected".
		/// </summary>
		public PredictionResult GetPredictionsGarveTec( string serviceUrl, string text, string language, ErrorTypes errorTypes )
		{
			if( language == "sv-SE" )
			{
				language = "se-SE";
			}

			// With an empty serviceUrl, SendRequest builds its default services URL, which ends in
			// the same prediction/getPredictions path.
			if( !String.IsNullOrEmpty(serviceUrl) )
				serviceUrl = serviceUrl.TrimEnd('/') + "/prediction/getPredictions";

			var transforms = new JArray();

			if( errorTypes != null )
			{
				foreach( ErrorType et in errorTypes )
				{
					if( et.Enabled )
					{
						string type = et.ToString();
						transforms.Add( type );
					}
				}
			}

			JObject parameters = new JObject();
			parameters.Add( "language",language );
			parameters.Add( "text",text );
			parameters.Add( "useCustomTransforms",true );
			parameters.Add( "transforms",transforms );

			var response = SendRequest( "prediction","getPredictions",parameters,false,serviceUrl );
			if( response == null || (string)response["status"] != "success" )
			{
				return null;
			}
			PredictionResult res = new PredictionResult( text );
			var glossary = (JArray)response["data"]["glossary"];
			var speechModel = (JArray)response["data"]["speechModel"];

			foreach( JToken jt in glossary )
			{
				res.GlossaryPredictions.Add( (string)jt );
			}

			foreach( JObject jo in speechModel )
			{
				errorTypes = new ErrorTypes();
				var ets = (JArray)jo["transforms"];
				foreach( JToken jt in ets )
				{
					var err = (string)jt;
					var errType = err.Split( ':' );
					errorTypes.Add( new ErrorType( errType[0],errType[1],null,true ) );
				}
				res.SpeechModelPredictions.Add( new Prediction( (string)jo["word"],errorTypes,(bool)jo["isSpellCorrected"] ) );
			}

			return res;
		}

		/// <summary>
		/// The same caching rule as GetAbbreviations, keyed by the language string as given.
		/// </summary>
		public List<TtsReplacement> GetTtsReplacements( string language )
		{
			if( _cachedTtsReplacements.ContainsKey( language ?? "" ) )
			{
				return _cachedTtsReplacements[language];
			}

			JObject parameters = new JObject();
			parameters.Add( "language",language );

			var response = SendRequest( "tts","getTtsReplacements",parameters );
			List<TtsReplacement> res = new List<TtsReplacement>();

			if( response != null && (string)response["status"] == "success" )
			{

				foreach( JObject repl in (JArray)response["data"] )
				{
					// An entry with a missing field or an unknown type name (Enum.Parse is
					// case-sensitive here) is logged and skipped, and the others are kept.
					try
					{
						res.Add( new TtsReplacement
						{
							LocaleOrVoice = (string)repl["localeOrVoice"],
							Category = (string)repl["category"],
							SearchText = (string)repl["searchText"],
							Replacement = (string)repl["replacement"],
							Type = (TtsReplacementType)Enum.Parse( typeof( TtsReplacementType ),(string)repl["type"] ),
							IsCaseSensitive = (bool)repl["isCaseSensitive"],
							PrependSpace = (bool)repl["prependSpace"],
							AppendSpace = (bool)repl["appendSpace"]
						} );
					}catch( Exception e )
					{
						Logger.LogExeption( e,e.Message );
					}
				}
				_cachedTtsReplacements.Add( language,res );
			}

			return res;
		}

		/// <summary>
		/// Returns a cached MP3 URL result when voice, text, rate and the comma-joined categories
		/// all match. When marks are requested, the cached entry must also hold at least one mark.
		/// replacementCategories must not be null, because string.Join is called on it before any
		/// request.
		/// </summary>
		public TTSResult Synthesize( string voice,string text,int prosodyRate,ICollection<string> replacementCategories,bool getMarks )
		{
			if(text == null) text = "";
			// Category order matters: {"a","b"} joins to "a,b" and never matches a cached "b,a".
			// An entry with zero marks never satisfies a marks request, so that text is
			// synthesized again.
			var cachedResult = _ttsCachedResults.FirstOrDefault( t => t.Voice == voice
					&& t.Text == text
					&& t.ProsodyRate == prosodyRate
					&& t.ReplacementCategories == string.Join(",",replacementCategories)
					&& ( !getMarks || t.Marks.Count > 0 ) );
			if( cachedResult != null )
			{
				return new UriTTSResult( cachedResult.Text,cachedResult.Marks,Codec.MP3,new Uri( cachedResult.Url ) );
			}

			var parameters = new JObject();
			parameters.Add( "voice",voice );
			parameters.Add( "text",text );
			parameters.Add( "marks",getMarks ? "1" : "0" );
			parameters.Add( "prosodyRate",prosodyRate );
			parameters.Add( "replace", new JArray(replacementCategories) );

			var response = SendRequest( "tts","synthesize",parameters );
			// Session errors have already been thrown inside SendRequest. Any other error becomes
			// a TTS exception carrying the server's code, with a dedicated type for an over-long
			// text.
			if( (string)response["status"] == "error" )
			{
				if( (string)response["errorCode"] == "TTS_TEXT_LENGTH_EXCEEDED" )
				{
					throw new TextLengthExceededTTSException( (string)response["errorCode"] );
				}
				throw new TTSException( (string)response["errorCode"] );
			}

			var marks = new List<TTSMark>();
			if( getMarks )
			{
				var mks = (JArray)response["data"]["marks"];
				foreach( JObject mk in mks )
				{
					TTSMark mark = new TTSMark();
					mark.TextIndex = (int)mk["textIndex"];
					mark.TextLength = (int)mk["textLength"];
					mark.AudioTime = (float)mk["audioTime"];
					mark.AudioDuration = (float)mk["audioDuration"];
					marks.Add( mark );
				}
			}


			// Cached even when marks were not requested. Such an entry then serves only later
			// calls that also skip marks.
			_ttsCachedResults.Add( new TTSCachedResult( (string)response["data"]["url"],voice,text,prosodyRate,string.Join( ",", replacementCategories ),marks ) );

			return new UriTTSResult(text,marks,Codec.MP3,new Uri( (string)response["data"]["url"] ));
		}

		/// <summary>
		/// Starts server-side synthesis and returns the job key and download URL. GetTtsJobStatus
		/// polls with that key, and the download URL is used afterwards.
		/// </summary>
		public TtsJob StartTtsJob( string voice,string text,int prosodyRate,ICollection<string> replacementCategories )
		{
			if( text == null ) text = "";
			JObject parameters = new JObject();
			parameters.Add( "voice",voice );
			parameters.Add( "text",text );
			parameters.Add( "prosodyRate",prosodyRate );
			parameters.Add( "replace",new JArray( replacementCategories ) );

			var response = SendRequest( "tts","startJob",parameters );
			if( (string)response["status"] == "error" )
			{
				if( (string)response["errorCode"] == "TTS_TEXT_LENGTH_EXCEEDED" )
				{
					throw new TextLengthExceededTTSException( (string)response["errorCode"] );
				}
				throw new TTSException( (string)response["errorCode"] );
			}
			return new TtsJob
			{
				JobKey = (string)response["data"]["jobKey"],
				DownloadUrl = (string)response["data"]["downloadUrl"],
			};
		}

		public TtsJobStatus GetTtsJobStatus( string jobKey )
		{
			JObject parameters = new JObject();
			parameters.Add( "jobKey",jobKey );

			var response = SendRequest( "tts","getJobStatus",parameters );
			if( (string)response["status"] == "error" )
			{
				throw new TTSException( (string)response["errorCode"] );
			}
			// The status text must match a TtsJobStatus member name exactly, or Enum.Parse throws
			// ArgumentException.
			return (TtsJobStatus)Enum.Parse( typeof( TtsJobStatus ),(string)response["data"]["status"] );
		}

		/// <summary>
		/// The stt service gets the speech-to-text version added in SendRequest. An error status
		/// throws TTSException with the server's code.
		/// </summary>
		public string GetSttToken()
		{
			JObject parameters = new JObject();

			var response = SendRequest( "stt","getToken",parameters );
			if( (string)response["status"] == "error" )
			{
				throw new TTSException( (string)response["errorCode"] );
			}
			return (string)response["data"];
		}

		/// <summary>
		/// Sends key-press times as offsets from the first one. For [1000, 1150, 1400], start is
		/// 1000 and keypresses is [0, 150, 400]. An empty list throws before the try, so that error
		/// reaches the caller, while network failures are only logged.
		/// </summary>
		public void SendKeyPressStats( List<long> keypressTimes )
		{
			long start = keypressTimes[0];
			JArray diffTimes = new JArray();

			foreach (long time in keypressTimes) {
				diffTimes.Add(time-start);
			}
			JObject data = new JObject();
			data.Add("start",start);
			data.Add("keypresses",diffTimes);
			JObject pkg = new JObject();
			pkg.Add("event","keypress");
			pkg.Add("data",data);
			// Unix epoch milliseconds in UTC, computed from DateTime.UtcNow.
			pkg.Add("time",(long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds);

			try {
				// Package up for HTTP-request
				HttpWebRequest request = WebRequestFactory.CreateWebRequest( STATS_URL, AppWriter.Core.ConfigurationManager.Configuration.SessionId );
				request.Method = "POST";
				request.CookieContainer = this._cookieJar;
				request.ContentType = "application/x-www-form-urlencoded";
				// The whole JSON package goes in a single form field named "data", escaped, then
				// encoded as UTF-8 so ContentLength matches the bytes written.
				string parameters = "data=" + UriHelper.EscapeDataString(pkg.ToString(Newtonsoft.Json.Formatting.None));
				byte[] parameterBytes = Encoding.UTF8.GetBytes(parameters);
				request.ContentLength = parameterBytes.Length;
				// The response is read and closed, so the connection is given back; failures are
				// logged and never reach the caller.
				using( var reqStream = request.GetRequestStream() )
				{
					reqStream.Write( parameterBytes,0,parameterBytes.Length );
				}
				using( var resp = (HttpWebResponse)request.GetResponse() )
				using( var resStream = resp.GetResponseStream() )
				using( var readingStream = new StreamReader( resStream,Encoding.UTF8 ) )
				{
					readingStream.ReadToEnd();
				}
			}
			catch( WebException e )
			{
				Logger.LogExeption( e,e.Message );
			}
			catch( Exception e )
			{
				Logger.LogExeption( e,e.Message );
			}
		}

		/// <summary>
		/// Reports which prediction was inserted, with the last three words of the current sentence
		/// and the shown list. When hideData is true, language, text, words and types are replaced
		/// by asterisks, but the index and the number of predictions still go out.
		/// </summary>
		public void SendWordPredictionStats( string textBeforePrediction, string language, PredictionResult predictionResult, PredictionType type, int index, bool hideData )
		{
			JObject data = new JObject();
			data.Add("language",(!hideData ? language : "*****"));
			data.Add("index",index);
			if (!hideData) {
				// '?' is removed from the separator set, so a question mark does not start a new
				// sentence here.
				var lastSentence = textBeforePrediction.Split(Separators.SentenceSeparators.Where(s => s != '?').ToArray()).LastOrDefault();
				// Splits on every character other than word characters, dashes, apostrophes, '*',
				// '?' and '#'. Empty pieces are kept: "to the " gives ["to","the",""].
				var lastWords = Regex.Split(lastSentence ?? "", @"[^\w\p{Pd}\'*?#]").ToList();
				// Keeps the last three pieces. "we went to the" becomes "went to the", and "to the
				// " stays as "to the " because the trailing empty piece counts.
				while (lastWords.Count() > 3) { lastWords.RemoveAt(0); }
				data.Add("text",String.Join(" ", lastWords));
			}else{
				data.Add("text","************");
			}
			JArray predictions = new JArray();

			if ( type == PredictionType.SpeechModel )
			{
				foreach (var pred in predictionResult.SpeechModelPredictions) {
					JObject p = new JObject();
					p.Add("word",!hideData ? pred.Word : "******");
					if (!hideData) {
						// "s" marks a spell-corrected speech-model word and "n" a plain one;
						// glossary words below use "d".
						p.Add("type",pred.IsSpellCorrected ? "s" : "n");
					} else {
						p.Add("type","*");
					}
					if (pred.IsSpellCorrected && !hideData) {
						// Only visible spell-corrected predictions carry their transforms, written
						// as "error:correct".
						JArray phoneticSpellings = new JArray();

						foreach( ErrorType errorType in pred.ErrorTypes )
						{
							phoneticSpellings.Add(errorType.Error + ":" + errorType.Correct);
						}

						p.Add("phoneticSpelling",phoneticSpellings);
					}
					predictions.Add(p);
				}
			}
			else
			{
				foreach (var pred in predictionResult.GlossaryPredictions) {
					JObject p = new JObject();
					p.Add("word",!hideData ? pred : "******");
					p.Add("type", !hideData ? "d" : "*");
					predictions.Add(p);
				}
			}

			data.Add("predictions",predictions);

			JObject pkg = new JObject();
			pkg.Add("event","insertPrediction");
			pkg.Add("data",data);
			pkg.Add("time",(long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds);

			try
			{
				// Package up for HTTP-request
				HttpWebRequest request = WebRequestFactory.CreateWebRequest( STATS_URL, AppWriter.Core.ConfigurationManager.Configuration.SessionId );
				request.Method = "POST";
				request.CookieContainer = this._cookieJar;
				request.ContentType = "application/x-www-form-urlencoded";
				if( pkg != null )
				{
					string parameters = "data=" + UriHelper.EscapeDataString( pkg.ToString( Newtonsoft.Json.Formatting.None ) );
					byte[] parameterBytes = Encoding.UTF8.GetBytes( parameters );
					request.ContentLength = parameterBytes.Length;
					using( var reqStream = request.GetRequestStream() )
					{
						reqStream.Write( parameterBytes,0,parameterBytes.Length );
					}
				}
				using( var resp = (HttpWebResponse)request.GetResponse() )
				using( var resStream = resp.GetResponseStream() )
				using( var readingStream = new StreamReader( resStream,Encoding.UTF8 ) )
				{
					readingStream.ReadToEnd();
				}
			}
			catch( WebException e )
			{
				Logger.LogExeption( e,e.Message );
			}
			catch( Exception e )
			{
				Logger.LogExeption( e,e.Message );
			}

		}

		/// <summary>
		/// The overload for files without a password.
		/// </summary>
		public void OCRForSingleFile( string locale,string filePath,string outputfile,string exportFormat, OCRProvider ocrProvider )
		{
			OCRForSingleFile( locale,filePath,null,outputfile,exportFormat,ocrProvider );
		}

		/// <summary>
		/// Uploads the file as a multipart form, reads back a file id, downloads the result to
		/// outputfile, then asks the server to remove the file. The removal is sent only after the
		/// download returns. Only WebException raises the connection event; an error status throws
		/// a plain Exception with the server's code.
		/// </summary>
		public void OCRForSingleFile( string locale,string filePath,string password,string outputfile,string exportFormat, OCRProvider ocrProvider )
		{
			try
			{
				string serviceUrl = ( AppWriterService.APPWRITER_SCHEME + "://services." + AppWriterService.APPWRITER_HOST + "/ocr/ocrFile" );

				HttpFormUpload request = new HttpFormUpload( serviceUrl );
				string fileId = "";
				request.CookieContainer = this._cookieJar;
				// The multipart request does not go through WebRequestFactory, so the application
				// name and session ID are set as headers here.
				request.Headers.Add( "GarveTec-Application",ApplicationName );
				request.Headers.Add( "GarveTec-User-Session-ID",AppWriter.Core.ConfigurationManager.Configuration.SessionId );

				JObject parameters = new JObject();
				var languages = new JArray();
				languages.Add( locale );
				parameters.Add( "languages",languages );
				parameters.Add( "exportFormat",exportFormat );
				// Any value other than OCRProvider.ABBYY is sent as the second provider name.
				parameters.Add( "provider",(ocrProvider==OCRProvider.ABBYY? "ABBYY" : "Google") );
				if( password != null )
				{
					parameters.Add( "password",password );
				}

				request.SetValue( "parameters",parameters.ToString(Newtonsoft.Json.Formatting.None) );
				request.AttachFile( "file",filePath );

				var resString = "";
				using( var resp = request.Submit() )
				using( var resStream = resp.GetResponseStream() )
				using( var readingStream = new StreamReader( resStream,Encoding.UTF8 ) )
				{
					resString = readingStream.ReadToEnd();
				}

				var response = JObject.Parse( resString );
				if( (string)response["status"] == "error" )
				{
					throw new Exception( (string)response["errorCode"] );
				}
				// The id is used both to fetch the result and to remove the file from the server.
				fileId = (string)response["data"];

				parameters = new JObject();
				parameters.Add( "fileId",fileId );

				SendOCRGetFileRequest( outputfile,parameters );

				SendRequest( "ocr","removeFile",parameters );
			}
			catch( WebException e )
			{
				Logger.LogExeption( e,e.Message );
				TriggerConnectionError();
				throw;
			}
		}

		/// <summary>
		/// Writes the response body to outputFilePath in 8 KB chunks, creating or overwriting the
		/// file. The body is written as it arrives, without checking for a JSON error reply, so the
		/// method either returns true or throws.
		/// </summary>
		private bool SendOCRGetFileRequest( string outputFilePath,JObject parameters = null )
		{
			string serviceUrl = ( AppWriterService.APPWRITER_SCHEME + "://services." + AppWriterService.APPWRITER_HOST + "/ocr/getFile" );

			try
			{
				HttpWebRequest request = WebRequestFactory.CreateWebRequest( serviceUrl,AppWriter.Core.ConfigurationManager.Configuration.SessionId );
				request.Method = "POST";
				request.CookieContainer = this._cookieJar;
				request.ContentType = "application/x-www-form-urlencoded";

				if( parameters != null )
				{
					string parameterString = "parameters=" + UriHelper.EscapeDataString( parameters.ToString( Newtonsoft.Json.Formatting.None ) );
					byte[] parameterBytes = Encoding.UTF8.GetBytes( parameterString );
					request.ContentLength = parameterBytes.Length;
					using( var reqStream = request.GetRequestStream() )
					{
						reqStream.Write( parameterBytes,0,parameterBytes.Length );
					}
				}

				using( var resp = (HttpWebResponse)request.GetResponse() )
				using( var resStream = resp.GetResponseStream() )
				using( var streamOut = File.Create( outputFilePath ) )
				{
					var buffer = new byte[1024 * 8];
					int count;
					while( ( count = resStream.Read( buffer,0,buffer.Length ) ) > 0 )
					{
						streamOut.Write( buffer,0,count );
					}
				}
				return true;
			}
			catch( WebException e )
			{
				Logger.LogExeption( e,e.Message );
				TriggerConnectionError();
				throw;
			}
		}

		/// <summary>
		/// One provider returns the fixed login URL from the constructor. The others ask the
		/// server, return "" on an error status, and on success keep that endpoint's cookies so
		/// GetCookieByName can read them.
		/// </summary>
		public string GetThirdPartyLoginUrl( ThirdPartyLoginProvider thirdPartyLoginProvider )
		{

			if( thirdPartyLoginProvider == ThirdPartyLoginProvider.TextHelpUniLogin )
			{
				return UNIC_LOGIN_URL;
			}
			else
			{
				var parameters = new JObject { { "provider",thirdPartyLoginProvider.ToString() } };
				var response = SendRequest( "user","getOpenIdLoginUrl",parameters );
				if( (string)response["status"] == "error" )
				{
					_errorCode = (string)response["errorCode"];
					_errorMessage = (string)response["errorMessage"];
				}
				else
				{
					_cookieCollection = _cookieJar.GetCookies( new Uri( AppWriterService.APPWRITER_SCHEME + "://services." + AppWriterService.APPWRITER_HOST + "/user/getOpenIdLoginUrl" ) );
				}
				return (string)response["status"] == "success" ? (string)response["data"] : "";
			}
		}

		/// <summary>
		/// Returns null when the last cookie snapshot has no cookie by that name. Any request made
		/// after the snapshot replaces it.
		/// </summary>
		public string GetCookieByName( string cookie )
		{
			return _cookieCollection[cookie]?.Value;
		}

		/// <summary>
		/// The overload for unprotected PDFs.
		/// </summary>
		public string StartOcrPdf(string filePath,string locale,List<int> pages)
		{
			return StartOcrPdf(filePath,null,locale,pages);
		}

		/// <summary>
		/// Uploads a PDF with the pages to process and returns the server's data string.
		/// GetOcrPdfStatus, CancelOcrPdf, GetOcrPdf and RemoveOcrPdf take that string as their
		/// fileId. A null pages list throws outside the WebException path, so no connection event
		/// is raised.
		/// </summary>
		public string StartOcrPdf(string filePath,string password,string locale,List<int> pages)
		{
			try
			{
				string serviceUrl = ( AppWriterService.APPWRITER_SCHEME + "://services." + AppWriterService.APPWRITER_HOST + "/ocr/ocrPdf" );

				HttpFormUpload request = new HttpFormUpload( serviceUrl );
				request.CookieContainer = this._cookieJar;
				request.Headers.Add( "GarveTec-Application",ApplicationName );
				request.Headers.Add( "GarveTec-User-Session-ID",AppWriter.Core.ConfigurationManager.Configuration.SessionId );

				JObject parameters = new JObject();
				var languages = new JArray();
				languages.Add( locale );
				parameters.Add( "languages",languages );

				JArray pageArray = new JArray();
				foreach( var page in pages )
				{
					pageArray.Add( page );
				}
				parameters.Add( "pages",pageArray );

				if( password != null )
				{
					parameters.Add( "password",password );
				}

				request.SetValue( "parameters",parameters.ToString( Newtonsoft.Json.Formatting.None ) );
				request.AttachFile( "file",filePath );

				var resString = "";
				using( var resp = request.Submit() )
				using( var resStream = resp.GetResponseStream() )
				using( var readingStream = new StreamReader( resStream,Encoding.UTF8 ) )
				{
					resString = readingStream.ReadToEnd();
				}

				var response = JObject.Parse( resString );
				if( (string)response["status"] == "error" )
				{
					throw new Exception( (string)response["errorCode"] );
				}
				return (string)response["data"];
			}
			catch( WebException e )
			{
				Logger.LogExeption( e,e.Message );
				TriggerConnectionError();
				throw;
			}
		}

		public string GetOcrPdfStatus( string fileId )
		{
			var parameters = new JObject { { "fileId", fileId } };
			var response = SendRequest( "ocr","getOcrPdfStatus",parameters );
			if( (string)response["status"] == "error" )
			{
				throw new Exception( (string)response["errorCode"] );
			}
			return (string)response["data"];
		}

		public void CancelOcrPdf( string fileId )
		{
			var parameters = new JObject { { "fileId",fileId } };
			var response = SendRequest( "ocr","cancelOcrPdf",parameters );
			if( (string)response["status"] == "error" )
			{
				throw new Exception( (string)response["errorCode"] );
			}
		}

		/// <summary>
		/// Downloads the OCR result to the file. If the first chunk does not start with "%PDF-",
		/// the saved file is parsed as JSON, and an error status throws with its code. That file
		/// stays at outputFilePath either way.
		/// </summary>
		public void GetOcrPdf(string fileId, string outputFilePath)
		{
			string serviceUrl = ( AppWriterService.APPWRITER_SCHEME + "://services." + AppWriterService.APPWRITER_HOST + "/ocr/getOcrPdf" );

			try
			{
				HttpWebRequest request = WebRequestFactory.CreateWebRequest( serviceUrl,AppWriter.Core.ConfigurationManager.Configuration.SessionId );
				request.Method = "POST";
				request.CookieContainer = this._cookieJar;
				request.ContentType = "application/x-www-form-urlencoded";

				JObject parameters = new JObject();
				parameters.Add("fileId", fileId);
				string parameterString = "parameters=" + UriHelper.EscapeDataString( parameters.ToString( Newtonsoft.Json.Formatting.None ) );
				byte[] parameterBytes = Encoding.UTF8.GetBytes( parameterString );
				request.ContentLength = parameterBytes.Length;
				using( var reqStream = request.GetRequestStream() )
				{
					reqStream.Write( parameterBytes,0,parameterBytes.Length );
				}

				var count = 0;
				var isPdfByMagicNumber = false;

				using( var resp = (HttpWebResponse)request.GetResponse() )
				using( var resStream = resp.GetResponseStream() )
				using( var streamOut = File.Create( outputFilePath ) )
				{
					var buffer = new byte[1024 * 8];
					int bufferCount;
					while( ( bufferCount = resStream.Read( buffer,0,buffer.Length ) ) > 0 )
					{
						// Only the first chunk is checked, and it is decoded as ASCII just to
						// compare the five magic bytes.
						if (count == 0)
						{
							var text = System.Text.Encoding.ASCII.GetString(buffer);
							isPdfByMagicNumber = text.StartsWith("%PDF-");
						}
						streamOut.Write( buffer,0,bufferCount );
						count += bufferCount;
					}
				}

				if( !isPdfByMagicNumber )
				{
					var text = File.ReadAllText(outputFilePath);
					var json = JObject.Parse(text);
					if( (string)json["status"] == "error" )
					{
						throw new Exception( (string)json["errorCode"] );
					}
				}
			}
			catch( WebException e )
			{
				Logger.LogExeption( e,e.Message );
				TriggerConnectionError();
				throw;
			}
		}

		public void RemoveOcrPdf( string fileId )
		{
			var parameters = new JObject { {"fileId",fileId} };
			var response = SendRequest("ocr","removeOcrPdf",parameters);
			if( (string)response["status"] == "error" )
			{
				throw new Exception( (string)response["errorCode"] );
			}
		}

		/// <summary>
		/// Common path for most calls. Parameters are serialised compactly into one form field
		/// named "parameters". After a reply, the cookie snapshot and MachineId are updated, and an
		/// error status stores the code and message. A missing or invalid session triggers one
		/// ExtendSession attempt and one retry with retry=true; if that fails,
		/// InvalidSessionIdException is thrown and its event raised. Other error replies are
		/// returned to the caller to inspect.
		/// </summary>
		private JObject SendRequest( string service,string action,JObject parameters = null,bool retry = false,string serviceUrl = null )
		{
			try
			{
				// Create HTTP-request
				if( string.IsNullOrEmpty( serviceUrl ) )
				{
					serviceUrl = ( AppWriterService.APPWRITER_SCHEME + "://services." + AppWriterService.APPWRITER_HOST + "/" + service + "/" + action );
				}

				// A null parameter object is created for these services so the version can always
				// be attached. A caller-supplied "version" is kept.
				if( service == "profile" || service == "prediction" || service == "stt" )
				{
					if( parameters == null )
					{
						parameters = new JObject();
					}
					if( parameters["version"] == null )
					{
						if( service == "profile" )
						{
							parameters.Add( "version",PROFILE_VERSION );
						}
						if( service == "prediction" )
						{
							parameters.Add( "version",PREDICTION_VERSION );
						}
						if( service == "stt" )
						{
							parameters.Add( "version",STT_VERSION );
						}
					}
				}

				HttpWebRequest request = WebRequestFactory.CreateWebRequest( serviceUrl,AppWriter.Core.ConfigurationManager.Configuration.SessionId );
				request.Method = "POST";
				// Text-to-speech gets 60 seconds and everything else 10, since Timeout is in
				// milliseconds.
				request.Timeout = service == "tts" ? 60000 : 10000;
				request.CookieContainer = this._cookieJar;
				request.ContentType = "application/x-www-form-urlencoded";

				// Add parameters
				if( parameters != null )
				{
					string parameterString = "parameters=" + UriHelper.EscapeDataString( parameters.ToString( Newtonsoft.Json.Formatting.None ) );
					byte[] parameterBytes = Encoding.UTF8.GetBytes( parameterString );
					request.ContentLength = parameterBytes.Length;
					using( var reqStream = request.GetRequestStream() )
					{
						reqStream.Write( parameterBytes,0,parameterBytes.Length );
					}
				}

				// send package and wait for the response
				var resString = "";
				using( var resp = (HttpWebResponse)request.GetResponse() )
				using( var resStream = resp.GetResponseStream() )
				using( var readingStream = new StreamReader( resStream,Encoding.UTF8 ) )
				{
					resString = readingStream.ReadToEnd();
				}
				// Replaced after every successful reply, including error statuses, so
				// GetCookieByName reflects the last URL called.
				_cookieCollection = request.CookieContainer.GetCookies( new Uri( serviceUrl ) );
				// Copies the MID cookie for the service host back into configuration so a
				// server-assigned ID persists. If the jar has no MID cookie, indexing returns null
				// and the general catch logs and rethrows.
				AppWriter.Core.ConfigurationManager.Configuration.MachineId = request.CookieContainer.GetCookies( new Uri( AppWriterService.APPWRITER_SCHEME + "://" + AppWriterService.APPWRITER_HOST ) )["MID"].Value;

				// convert response string to JSON
				var response = JObject.Parse( resString );
				if( (string)response["status"] == "error" )
				{
					_errorCode = (string)response["errorCode"];
					_errorMessage = (string)response["errorMessage"];
					// Only these two codes trigger the extend-and-retry path; every other error
					// reply is returned unchanged.
					if( _errorCode == "USER_SID_NOT_SET" || _errorCode == "USER_SID_INVALID" )
					{
						// Extension is tried only on the first attempt and only when a session ID
						// is stored that is not empty or all whitespace.
						if( !retry && AppWriter.Core.ConfigurationManager.Configuration.SessionId != null && !( new System.Text.RegularExpressions.Regex( "^\\s*$" ) ).Match( AppWriter.Core.ConfigurationManager.Configuration.SessionId ).Success )
						{
							// ExtendSession itself goes through SendRequest with retry=true; if
							// extending also reports an invalid session, that inner call throws
							// instead of extending again.
							if( ExtendSession( AppWriter.Core.ConfigurationManager.Configuration.SessionId ) )
							{
								return SendRequest( service,action,parameters,true,serviceUrl );
							}
						}
						// Thrown inside the try, so the InvalidSessionIdException handler below
						// logs it and raises the event before rethrowing.
						throw new InvalidSessionIdException();
					}
				}

				return response;
			}
			catch( WebException e )
			{
				Logger.LogExeption( e,e.Message );
				TriggerConnectionError();
				throw;
			}
			catch( InvalidSessionIdException e )
			{
				Logger.LogExeption( e,e.Message );
				TriggerInvalidSessionIdError();
				throw;
			}
			catch( Exception e )
			{
				Logger.LogExeption( e,e.Message );
				Logger.Log( "APIRequest error:" + e.ToString() );
				throw;
			}
		}


		/// <summary>
		/// Reads the whole GET response into memory and returns its bytes, with the session ID and
		/// shared cookies sent like every other request.
		/// </summary>
		public byte[] DownloadRequest( Uri uri )
		{
			try
			{
				HttpWebRequest request = WebRequestFactory.CreateWebRequest(uri, AppWriter.Core.ConfigurationManager.Configuration.SessionId );
				request.Method = "GET";
				request.Timeout = 10000;
				request.CookieContainer = this._cookieJar;
				request.ContentType = "application/x-www-form-urlencoded";

				// receive file in bytes
				byte[] bytes;
				using( var resp = (HttpWebResponse)request.GetResponse() )
				using( var resStream = resp.GetResponseStream() )
				using( var ms = new MemoryStream() )
				{
					resStream.CopyTo( ms );
					bytes = ms.ToArray();
				}
				return bytes;
			}
			catch( WebException e )
			{
				Logger.LogExeption( e,e.Message );
				TriggerConnectionError();
				throw;
			}
			catch( Exception e )
			{
				Logger.LogExeption( e,e.Message );
				Logger.Log( "APIRequest DownloadRequest error:" + e.ToString() );
				throw;
			}
		}

		/// <summary>
		/// Returns the last stored server error code, which may come from an earlier call, since
		/// success never clears it.
		/// </summary>
		public string GetError()
		{
			return _errorCode;
		}

		public string GetErrorMessage()
		{
			return _errorMessage;
		}
	}
}
