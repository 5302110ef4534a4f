using System;
using System.Windows;
using AppWriter.GarveTec_API;

namespace AppWriter.Core
{
    /// <summary>
    /// Interface for Configuration.
    /// </summary>
    public interface IConfiguration
    {
        /// <summary>Gets or sets the machine idnentifier.</summary>
        string MachineId { get; set; }
        /// <summary>Gets or sets the profile name.</summary>
        string ProfileName { get; set; }
        /// <summary>Gets or sets the profiles.</summary>
        Profiles Profiles { get; set; }
        /// <summary>Gets or sets the session identifier.</summary>
        string SessionId { get; set; }
        /// <summary>Gets or sets the user info.</summary>
        UserInfo UserInfo { get; set; }
        /// <summary>Gets or sets the date before which no update is offered again.</summary>
        DateTime UpdateRemindDate { get; set; }
        /// <summary>Gets or sets whether the toolbar is docked at a screen edge.</summary>
        bool IsToolbarDocked { get; set; }
        /// <summary>Gets or sets the location of the undocked toolbar.</summary>
        Point ToolbarLocation { get; set; }
        /// <summary>Gets or sets whether the keyboard shortcuts are disabled.</summary>
        bool IsShortcutsDisabled { get; set; }
        /// <summary>Gets or sets whether predictions are read aloud.</summary>
        bool ReadPredictions { get; set; }
        /// <summary>Gets or sets whether the predictions follow the caret.</summary>
        bool ShowPredictionsAtCaret { get; set; }
        /// <summary>Gets or sets whether the limited context message has been viewed.</summary>
        bool LimitedContextMessageViewed { get; set; }
        /// <summary>Gets or sets the location of the predictions window when it does not follow the caret.</summary>
        Point PredictionsLocation { get; set; }
        /// <summary>Gets or sets the api key of the activated Solmerix licence.</summary>
        string ApiKey { get; set; }
        /// <summary>Persists the configuration.</summary>
        void Save();
    }
}
