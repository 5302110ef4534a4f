/*
 * Persists application settings in a settings.json file instead of the platform settings store.
 * The constructor reads the file once into private fields and falls back field by field when an
 * entry is missing or unreadable; Load deletes a file that cannot be read or parsed. Every
 * property setter updates its field and calls Save. Save reloads the file, overwrites each key
 * this class knows from the fields and writes the whole object back, so keys it does not know
 * survive. Profiles and UserInfo are stored as JSON text inside string values, not as nested
 * objects.
 */
using System;
using System.IO;
using System.Windows;
using AppWriter.Helpers;
using AppWriter.GarveTec_API;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AppWriter.Core
{
    public class PortableConfiguration : IConfiguration
    {
        /// <summary>
        /// Full path of settings.json, fixed by the constructor and used by every Load and Save.
        /// </summary>
        private string _filePath;
        private string _sessionId = "";
        private string _machineId = "";
        private string _profileName = "";
        /// <summary>
        /// Starts as an empty Profiles, which is kept when the file cannot be loaded or its
        /// profiles entry fails to parse.
        /// </summary>
        private Profiles _profiles = new Profiles() { };
        private UserInfo _userInfo = null;
        /// <summary>
        /// Stays DateTime.MinValue unless the file supplies a date.
        /// </summary>
        private DateTime _updateRemindDate;
        private bool _isToolbarDocked;
        private Point _toolbarLocation;
        private bool _isShortcutsDisabled;
        private bool _readPredictions;
        private bool _showPredictionsAtCaret;
        private bool _limitedContextMessageViewed;
        private Point _predictionsLocation;
        private string _apiKey;

        /// <summary>
        /// Gets or sets the session id.
        /// </summary>
        /// <value>The session id.</value>
        public string SessionId
        {
            get=>_sessionId;
            set
            {
                _sessionId = value;
                // Each set reads and rewrites the whole file, so setting several properties in a
                // row costs one read and one write per property.
                Save();
            }
        }

        /// <summary>
        /// Gets or sets the machine id.
        /// </summary>
        /// <value>The machine id.</value>
        public string MachineId
        {
            get => _machineId;
            set
            {
                _machineId = value;
                Save();
            }
        }

        /// <summary>
        /// Gets or sets the name of the profile.
        /// </summary>
        /// <value>The name of the profile.</value>
        public string ProfileName
        {
            // The constructor leaves _profileName null when the key is missing; this getter turns
            // that into an empty string, while SessionId and MachineId return the null as is.
            get => _profileName ?? "";
            set
            {
                _profileName = value;
                Save();
            }
        }

        /// <summary>
        /// Gets or sets the pofiles.
        /// </summary>
        /// <value>The pofiles.</value>
        public Profiles Profiles
        {
            get => _profiles;
            set
            {
                _profiles = value;
                Save();
            }
        }

        /// <summary>
        /// Gets or sets the user information.
        /// </summary>
        /// <value>The user information.</value>
        public UserInfo UserInfo
        {
            get => _userInfo;
            set
            {
                _userInfo = value;
                Save();
            }
        }

        /// <summary>
        /// Gets or sets the date before which no update is offered again.
        /// </summary>
        public DateTime UpdateRemindDate
        {
            get => _updateRemindDate;
            set
            {
                _updateRemindDate = value;
                Save();
            }
        }

        /// <summary>
        /// Gets or sets whether the toolbar is docked at a screen edge.
        /// </summary>
        public bool IsToolbarDocked
        {
            get => _isToolbarDocked;
            set
            {
                _isToolbarDocked = value;
                Save();
            }
        }

        /// <summary>
        /// Gets or sets the location of the undocked toolbar.
        /// </summary>
        public Point ToolbarLocation
        {
            get => _toolbarLocation;
            set
            {
                _toolbarLocation = value;
                Save();
            }
        }

        /// <summary>
        /// Gets or sets whether the keyboard shortcuts are disabled.
        /// </summary>
        public bool IsShortcutsDisabled
        {
            get => _isShortcutsDisabled;
            set
            {
                _isShortcutsDisabled = value;
                Save();
            }
        }

        /// <summary>
        /// Gets or sets whether predictions are read aloud.
        /// </summary>
        public bool ReadPredictions
        {
            get => _readPredictions;
            set
            {
                _readPredictions = value;
                Save();
            }
        }

        /// <summary>
        /// Gets or sets whether the predictions follow the caret.
        /// </summary>
        public bool ShowPredictionsAtCaret
        {
            get => _showPredictionsAtCaret;
            set
            {
                _showPredictionsAtCaret = value;
                Save();
            }
        }

        /// <summary>
        /// Gets or sets whether the limited context message has been viewed.
        /// </summary>
        public bool LimitedContextMessageViewed
        {
            get => _limitedContextMessageViewed;
            set
            {
                _limitedContextMessageViewed = value;
                Save();
            }
        }

        /// <summary>
        /// Gets or sets the location of the predictions window when it does not follow the caret.
        /// </summary>
        public Point PredictionsLocation
        {
            get => _predictionsLocation;
            set
            {
                _predictionsLocation = value;
                Save();
            }
        }

        /// <summary>
        /// Gets or sets the api key of the activated Solmerix licence.
        /// </summary>
        public string ApiKey
        {
            get => _apiKey;
            set
            {
                _apiKey = value;
                Save();
            }
        }

        /// <summary>
        /// A null, empty or whitespace path selects the application base directory; otherwise the
        /// file sits in the given folder, e.g. D:\Data gives D:\Data\settings.json.
        /// </summary>
        public PortableConfiguration(string path = null)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                _filePath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "settings.json");
            }
            else
            {
                _filePath = Path.Combine(path, "settings.json");
            }

            JObject jObject;
            try
            {
                jObject = Load();
            }
            catch(Exception exception)
            {
                Logger.LogExeption(exception, exception.Message);
                // Without a readable file every field keeps its initial value, and the first Save
                // writes a new file starting from an empty object.
                return;
            }
            try
            {
                // An explicit string cast of a missing key yields null, so an absent id loads as
                // null rather than throwing.
                _sessionId = (string)jObject["sessionId"];
            }
            catch (Exception exception)
            {
                Logger.LogExeption(exception, exception.Message);
            }
            try
            {
                _machineId = (string) jObject["machineId"];
            }
            catch (Exception exception)
            {
                Logger.LogExeption(exception, exception.Message);
            }
            try
            {
                _profileName = (string)jObject["profileName"];
            }
            catch (Exception exception)
            {
                Logger.LogExeption(exception, exception.Message);
            }
            try
            {
                // The stored value is a string holding JSON, parsed a second time here; a failure
                // is logged and leaves the empty Profiles in place.
                _profiles = JsonConvert.DeserializeObject<Profiles>((string)jObject["profiles"]);
            }
            catch (Exception exception)
            {
                Logger.LogExeption(exception, exception.Message);
            }
            try
            {
                // UserInfo stays null when this entry is missing or cannot be parsed.
                _userInfo = JsonConvert.DeserializeObject<UserInfo>((string)jObject["userInfo"]);
            }
            catch (Exception exception)
            {
                Logger.LogExeption(exception, exception.Message);
            }
            // From here each field goes through Read with its current value as the fallback.
            _updateRemindDate = Read(jObject, "updateRemindDate", _updateRemindDate);
            _isToolbarDocked = Read(jObject, "isToolbarDocked", _isToolbarDocked);
            _toolbarLocation = Read(jObject, "toolbarLocation", _toolbarLocation);
            _isShortcutsDisabled = Read(jObject, "isShortcutsDisabled", _isShortcutsDisabled);
            _readPredictions = Read(jObject, "readPredictions", _readPredictions);
            _showPredictionsAtCaret = Read(jObject, "showPredictionsAtCaret", _showPredictionsAtCaret);
            _limitedContextMessageViewed = Read(jObject, "limitedContextMessageViewed", _limitedContextMessageViewed);
            _predictionsLocation = Read(jObject, "predictionsLocation", _predictionsLocation);
            _apiKey = Read(jObject, "apiKey", _apiKey);
        }

        private static T Read<T>(JObject jObject, string name, T value)
        {
            try
            {
                // A missing key returns the fallback; a value that ToObject cannot convert to T
                // throws, and the catch below returns the fallback too, e.g. isToolbarDocked
                // stored as "yes" keeps false.
                return jObject[name] == null ? value : jObject[name].ToObject<T>();
            }
            catch (Exception exception)
            {
                Logger.LogExeption(exception, exception.Message);
                return value;
            }
        }
        /// <summary>
        /// Returns the parsed file or throws after logging; the rethrow lets the constructor keep
        /// defaults and lets Save start from an empty object.
        /// </summary>
        private JObject Load()
        {
            try
            {
                var json = File.ReadAllText(_filePath);
                return JObject.Parse(json);
            }
            catch (Exception exception)
            {
                Logger.LogExeption(exception, exception.Message);

                // Remove corrupted configuration file
                if (File.Exists(_filePath))
                {
                    // After deletion the next Save rebuilds the file with only the keys this class
                    // writes.
                    File.Delete(_filePath);
                }

                throw exception;
            }
        }

        /// <summary>
        /// Saves the settings to json settings file.
        /// </summary>
        public void Save()
        {
            JObject jObject;
            try
            {
                // Reading first preserves keys written by other code; when it fails, the keys
                // below make up the whole file.
                jObject = Load();
            }
            catch(Exception exception)
            {
                Logger.LogExeption(exception, exception.Message);
                jObject = new JObject();
            }
            jObject["sessionId"] = _sessionId;
            jObject["machineId"] = _machineId;
            jObject["profileName"] = _profileName;
            // Serialized to a string, so the file holds JSON text inside a string value that the
            // constructor parses again with DeserializeObject.
            jObject["profiles"] = JsonConvert.SerializeObject(_profiles);
            jObject["userInfo"] = JsonConvert.SerializeObject(_userInfo);
            jObject["updateRemindDate"] = JToken.FromObject(_updateRemindDate);
            jObject["isToolbarDocked"] = JToken.FromObject(_isToolbarDocked);
            jObject["toolbarLocation"] = JToken.FromObject(_toolbarLocation);
            jObject["isShortcutsDisabled"] = JToken.FromObject(_isShortcutsDisabled);
            jObject["readPredictions"] = JToken.FromObject(_readPredictions);
            jObject["showPredictionsAtCaret"] = JToken.FromObject(_showPredictionsAtCaret);
            jObject["limitedContextMessageViewed"] = JToken.FromObject(_limitedContextMessageViewed);
            jObject["predictionsLocation"] = JToken.FromObject(_predictionsLocation);
            jObject["apiKey"] = _apiKey;
            // The file is fully replaced in compact form; an I/O exception here is not caught and
            // reaches the caller of the property setter.
            File.WriteAllText(_filePath, JsonConvert.SerializeObject(jObject));
        }
    }

}
