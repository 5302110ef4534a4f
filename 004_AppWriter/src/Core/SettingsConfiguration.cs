using AppWriter.Helpers;
using AppWriter.GarveTec_API;
using AppWriter.Properties;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.IO;

namespace AppWriter.Core
{
    public class SettingsConfiguration : IConfiguration
    {
        /// <summary>
        /// Gets or sets the session id.
        /// </summary>
        public string SessionId
        {
            get => Settings.Default.SessionId;
            set
            {
                Settings.Default.SessionId = value;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Gets or sets the machine id.
        /// </summary>
        public string MachineId
        {
            get => Settings.Default.MachineId;
            set
            {
                Settings.Default.MachineId = value;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Gets or sets the name of the profile.
        /// </summary>
        public string ProfileName
        {
            get => Settings.Default.ProfileName ?? "";
            set
            {
                Settings.Default.ProfileName = value;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Gets or sets the pofiles.
        /// </summary>
        public Profiles Profiles
        {
            get
            {
                if(string.IsNullOrEmpty(Settings.Default.Profiles))
                {
                    return new Profiles();
                }
                try
                {
                    return JsonConvert.DeserializeObject<Profiles>(Settings.Default.Profiles);
                }
                catch(Exception exception)
                {
                    Logger.LogExeption(exception, exception.Message);
                    return new Profiles();
                }
            }
            set
            {
                if (value == null)
                {
                    Settings.Default.Profiles = null;
                }
                else
                {
                    Settings.Default.Profiles = JsonConvert.SerializeObject(value);
                }
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Gets or sets the user information.
        /// </summary>
        public UserInfo UserInfo
        {
            get
            {
                if (string.IsNullOrEmpty(Settings.Default.UserInfo))
                {
                    return null;
                }
                try
                {
                    return JsonConvert.DeserializeObject<UserInfo>(Settings.Default.UserInfo);
                }
                catch (Exception exception)
                {
                    Logger.LogExeption(exception, exception.Message);
                    return null;
                }
            }
            set
            {
                if (value == null)
                {
                    Settings.Default.UserInfo = null;
                }
                else
                {
                    Settings.Default.UserInfo = JsonConvert.SerializeObject(value);
                }
                Settings.Default.Save();
            }
        }

        public SettingsConfiguration()
        {
            try
            {
                System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            }
            catch(ConfigurationErrorsException exception)
            {
                Logger.LogExeption(exception, exception.Message);
                // Remove corrupted configuration file
                if (File.Exists(exception.Filename))
                {
                    File.Delete(exception.Filename);
                }
            }
        }

        public void Save()
        {
            Settings.Default.Save();
        }
    }
}
