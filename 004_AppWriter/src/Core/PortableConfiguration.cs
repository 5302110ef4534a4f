using System;
using System.IO;
using AppWriter.Helpers;
using AppWriter.GarveTec_API;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AppWriter.Core
{
    public class PortableConfiguration : IConfiguration
    {
        private string _filePath;
        private string _sessionId = "";
        private string _machineId = "";
        private string _profileName = "";
        private Profiles _profiles = new Profiles() { };
        private UserInfo _userInfo = null;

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
                return;
            }
            try
            {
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
                _profiles = JsonConvert.DeserializeObject<Profiles>((string)jObject["profiles"]);
            }
            catch (Exception exception)
            {
                Logger.LogExeption(exception, exception.Message);
            }
            try
            {
                _userInfo = JsonConvert.DeserializeObject<UserInfo>((string)jObject["userInfo"]);
            }
            catch (Exception exception)
            {
                Logger.LogExeption(exception, exception.Message);
            }
        }
        private JObject Load()
        {
            try
            {
                var json = File.ReadAllText(_filePath);
                var jObject = JObject.Parse(json);
                return jObject;
            }
            catch (Exception exception)
            {
                Logger.LogExeption(exception, exception.Message);

                // Remove corrupted configuration file
                if (File.Exists(_filePath))
                {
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
            jObject["profiles"] = JsonConvert.SerializeObject(_profiles);
            jObject["userInfo"] = JsonConvert.SerializeObject(_userInfo);
            File.WriteAllText(_filePath, JsonConvert.SerializeObject(jObject));
        }
    }

}
