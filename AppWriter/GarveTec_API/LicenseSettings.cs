using System;
using System.Collections.Generic;

namespace AppWriter.GarveTec_API
{
    /// <summary>
    /// Specifies additional settings applied to a license
    /// </summary>
    [Serializable]
    public class LicenseSettings
    {
        /// <summary>
        /// Gets or sets the list of languages available in voices and reading settings
        /// </summary>
        public List<string> Languages;

        /// <summary>
        /// Gets or sets a value indicating whether use of the Den Store Dansk Ordbog and Bokmålsordboka dictionaries are allowed
        /// </summary>
        public bool UseOrdbogendotcomDictionaries;

        /// <summary>
        /// Gets or sets a value indicating whether only local services can be used
        /// </summary>
        public bool LocalServicesOnly;

        /// <summary>
        /// Gets or sets the level of speech-to-text functionality available
        /// </summary>
        public SpeechToText SpeechToText;

        /// <summary>
        /// Initializes a new instance of the LicenseSettings class
        /// </summary>
        public LicenseSettings()
        {
            // Starts empty rather than null, so callers can enumerate or add languages without a
            // null check.
            Languages = new List<string>();
            // Disabled is the enum's first member, so this equals the value the field would get
            // anyway.
            SpeechToText = SpeechToText.Disabled;
        }
    }
}
