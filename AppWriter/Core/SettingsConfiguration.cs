using AppWriter.Helpers;
using AppWriter.GarveTec_API;
using AppWriter.Properties;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Windows;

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

        /// <summary>
        /// Gets or sets the date before which no update is offered again.
        /// </summary>
        public DateTime UpdateRemindDate
        {
            get => Settings.Default.UpdateRemindDate;
            set
            {
                Settings.Default.UpdateRemindDate = value;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Gets or sets whether the toolbar is docked at a screen edge.
        /// </summary>
        public bool IsToolbarDocked
        {
            get => Settings.Default.IsToolbarDocked;
            set
            {
                Settings.Default.IsToolbarDocked = value;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Gets or sets the location of the undocked toolbar.
        /// </summary>
        public Point ToolbarLocation
        {
            get => string.IsNullOrEmpty(Settings.Default.ToolbarLocation) ? new Point() : Point.Parse(Settings.Default.ToolbarLocation);
            set
            {
                Settings.Default.ToolbarLocation = value.ToString(CultureInfo.InvariantCulture);
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Gets or sets whether the keyboard shortcuts are disabled.
        /// </summary>
        public bool IsShortcutsDisabled
        {
            get => Settings.Default.IsShortcutsDisabled;
            set
            {
                Settings.Default.IsShortcutsDisabled = value;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Gets or sets whether predictions are read aloud.
        /// </summary>
        public bool ReadPredictions
        {
            get => Settings.Default.ReadPredictions;
            set
            {
                Settings.Default.ReadPredictions = value;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Gets or sets whether the predictions follow the caret.
        /// </summary>
        public bool ShowPredictionsAtCaret
        {
            get => Settings.Default.ShowPredictionsAtCaret;
            set
            {
                Settings.Default.ShowPredictionsAtCaret = value;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Gets or sets whether the limited context message has been viewed.
        /// </summary>
        public bool LimitedContextMessageViewed
        {
            get => Settings.Default.LimitedContextMessageViewed;
            set
            {
                Settings.Default.LimitedContextMessageViewed = value;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Gets or sets the location of the predictions window when it does not follow the caret.
        /// </summary>
        public Point PredictionsLocation
        {
            get => string.IsNullOrEmpty(Settings.Default.PredictionsLocation) ? new Point() : Point.Parse(Settings.Default.PredictionsLocation);
            set
            {
                Settings.Default.PredictionsLocation = value.ToString(CultureInfo.InvariantCulture);
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Gets or sets the api key of the activated Solmerix licence.
        /// </summary>
        public string ApiKey
        {
            get => Settings.Default.ApiKey;
            set
            {
                Settings.Default.ApiKey = value;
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
