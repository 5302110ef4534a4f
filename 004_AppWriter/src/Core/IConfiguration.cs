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
        /// <summary>Persists the configuration.</summary>
        void Save();
    }
}
