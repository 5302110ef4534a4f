namespace AppWriter.Login
{
    /// <summary>
    /// Specifies codes returned in login results.
    /// </summary>
    public static class LoginErrorCodes
    {
        /// <summary>
        /// The user had to provide username and credentials, but they were expired.
        /// </summary>
        public const string PasswordExpired = "USER_LOGIN_PASSWORD_EXPIRED";

        /// <summary>
        /// The user had to provide username and credentials, but an unexpected soap error was thrown.
        /// </summary>
        public const string UnicSoapError = "USER_UNIC_SOAP_ERROR";

        /// <summary>
        /// The user had to provide username and credentials, but there was no institution information present.
        /// </summary>
        public const string UnicNoInstitution = "USER_UNIC_NO_INSTITUTION";

        /// <summary>
        /// The user cancelled the OpenID approval.
        /// </summary>
        public const string OpenIdCancelled = "USER_OPENID_APPROVE_CANCELLED";

        /// <summary>
        /// A feide organization was missing from user info, although it was expected
        /// </summary>
        public const string FeideOrganizationUnexpected = "USER_FEIDE_ORGANIZATION_ERROR";

        /// <summary>
        /// The login attempt exceeded the time limit.
        /// </summary>
        public const string BrowserLoginTimeout = "BROWSER_LOGIN_TIMEOUT";

        /// <summary>
        /// The login failed for an unexpected reason.
        /// </summary>
        public const string BrowserLoginUnexpected = "BROWSER_LOGIN_UNEXPECTED";

        /// <summary>
        /// The user had no license.
        /// </summary>
        public const string LicenseNone = "NO_LICENSE";

        /// <summary>
        /// No license available in general.
        /// </summary>
        public const string LicenseNoneAvailable = "LICENSE_NO_LICENSE_AVAILABLE";

        /// <summary>
        /// No license available for the given domain
        /// </summary>
        public const string LicenseNoneForDomain = "LICENSE_NO_LICENSE_FOR_DOMAIN";

        /// <summary>
        /// No license available for the given Feide organization
        /// </summary>
        public const string LicenseNoneForFeideOrganization = "LICENSE_NO_LICENSE_FOR_FEIDE_ORGANIZATION";

        /// <summary>
        /// No license available for the given KMD Nexus account
        /// </summary>
        public const string LicenseNoneForKmdNexus = "LICENSE_NO_LICENSE_FOR_KMD_NEXUS";

        /// <summary>
        /// The user was not registered, but no seats were available.
        /// </summary>
        public const string LicenseNoSeats = "LICENSE_MAX_USERS_REACHED";

        /// <summary>
        /// The license had expired.
        /// </summary>
        public const string LicenseExpired = "LICENSE_EXPIRED";

        /// <summary>
        /// The license has not been activated.
        /// </summary>
        public const string LicenseDisabled = "LICENSE_DISABLED";

        /// <summary>
        /// No languages were set
        /// </summary>
        public const string LicenseNoLanguage = "LICENSE_NO_LANGUAGE";
    }
}
