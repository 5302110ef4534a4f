using System;

namespace AppWriter.GarveTec_API
{
    /// <summary>
    /// Defines the license information for an AppWriter user.
    /// </summary>
    [Serializable]
    public class LicenseInfo
    {
        /// <summary>
        /// Gets a license description.
        /// </summary>
        public string Description;

        /// <summary>
        /// Gets a product.
        /// </summary>
        public string Product;

        /// <summary>
        /// Gets an expiry date.
        /// </summary>
        public DateTime Expires;

        /// <summary>
        /// Gets a license type.
        /// </summary>
        public string LicenseType;

        /// <summary>
        /// Gets a value indicating whether expired
        /// </summary>
        public bool Expired;

        /// <summary>
        /// Gets the status.
        /// </summary>
        public string Status;

        /// <summary>
        /// Gets a value indicating whether the user has AppWriter Cloud access.
        /// </summary>
        public bool HasAppWriterCloudAccess;

        /// <summary>
        /// Gets the the license setting
        /// </summary>
        public LicenseSettings Settings;

        /// <summary>
        /// Initialises a new instance of the <see cref="LicenseInfo"/> class
        /// </summary>
        /// <param name="description">A license description.</param>
        /// <param name="product">A product.</param>
        /// <param name="licenseType">A license type.</param>
        /// <param name="expires">An expiry date.</param>
        /// <param name="expired">A value indicating whether the license is expired.</param>
        /// <param name="status">The status.</param>
        /// <param name="hasAppWriterCloudAccess">A value indicating whether the user has AppWriter Cloud access.</param>
        public LicenseInfo(string description, string product, string licenseType, DateTime expires, bool expired, string status, bool hasAppWriterCloudAccess)
        {
            // Expired is stored as given and is not derived from Expires, so the two can disagree;
            // EmptyUserInfo passes DateTime.Now together with expired = true.
            Description = description;
            Product = product;
            LicenseType = licenseType;
            Expires = expires;
            Expired = expired;
            Status = status;
            HasAppWriterCloudAccess = hasAppWriterCloudAccess;
            // Settings is not a constructor parameter. It always starts as a fresh default (no
            // languages, speech-to-text disabled), so callers must fill or replace it after
            // construction.
            Settings = new LicenseSettings();
        }
    }
}
