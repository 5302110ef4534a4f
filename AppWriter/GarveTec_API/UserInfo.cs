using System;
using System.Threading;

namespace AppWriter.GarveTec_API
{
    /// <summary>
    /// Defines the user information.
    /// </summary>
    [Serializable]
    public class UserInfo
    {
        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Gets the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets the email.
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Gets the locale.
        /// </summary>
        public string Locale { get; set; }

        /// <summary>
        /// Gets the number of OCRRequests left.
        /// </summary>
        public UserOCRRequests OCRRequests { get; set; }

        /// <summary>
        /// Gets the user's AppWriter license info.
        /// </summary>
        public LicenseInfo AWLicenseInfo { get; set; }

        /// <summary>
        /// Initializes a new instance of the UserInfo class.
        /// </summary>
        public UserInfo()
        {
        }

        /// <summary>
        /// Initializes a new instance of the UserInfo class
        /// </summary>
        /// <param name="username">A username.</param>
        /// <param name="name">A name.</param>
        /// <param name="email">An email.</param>
        /// <param name="locale">A locale.</param>
        public UserInfo(string username, string name, string email, string locale)
        {
            // This constructor leaves AWLicenseInfo null, so it must be set before licence fields
            // are read. OCR requests start at 0 used of 0.
            this.Username = username;
            this.Name = name;
            this.Email = email;
            this.Locale = locale;
            this.OCRRequests = new UserOCRRequests(0, 0);
        }

        /// <summary>
        /// Saves the user info object.
        /// </summary>
        public void Save()
        {
            // Only the reference is assigned, so later edits to this object show through
            // Configuration.UserInfo.
            AppWriter.Core.ConfigurationManager.Configuration.UserInfo = this;
        }
    }

    /// <summary>
    /// Defines the information of an 'empty' AppWriter user.
    /// </summary>
    public class EmptyUserInfo : UserInfo
    {
        /// <summary>
        /// Initializes a new instance of the EmptyUserInfo class.
        /// </summary>
        public EmptyUserInfo()
        {
            this.Username = "";
            this.Name = "";
            this.Email = "";
            // The locale follows the calling thread's UI culture, for example "da-DK", so the
            // result depends on the thread that constructs it.
            this.Locale = Thread.CurrentThread.CurrentUICulture.Name;
            this.OCRRequests = new UserOCRRequests(0, 0);
            // The placeholder licence is expired, has status "expired" and has no cloud access.
            // Its expiry is the moment of creation.
            this.AWLicenseInfo = new LicenseInfo("", "", "", DateTime.Now, true, "expired", false);
        }
    }
}
