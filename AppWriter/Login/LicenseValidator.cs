/*
 * Checks a licence in a fixed order and returns the first failure as a code string, or success
 * with a null ErrorCode. For example, a licence that is both expired and disabled yields
 * LICENSE_EXPIRED, since the expiry test comes first. BrowserLoginManager uses a
 * LicenseValidationException's message as such a code.
 */
using AppWriter.GarveTec_API;

namespace AppWriter.Login
{
    public class LicenseValidationResult
    {
        public bool IsValid { get; set; }
        public string ErrorCode { get; set; }

        public static LicenseValidationResult Success()
        {
            return new LicenseValidationResult
            {
                IsValid = true,
            };
        }

        public static LicenseValidationResult Error(string errorCode)
        {
            return new LicenseValidationResult
            {
                IsValid = false,
                ErrorCode = errorCode
            };
        }
    }

    public class LicenseValidationException : System.Exception
    {
        public LicenseValidationException(string message): base(message)
        {
        }
    }

    public static class LicenseValidator
    {
        public static LicenseValidationResult Validate(LicenseInfo licenseInfo)
        {
            if (licenseInfo == null)
            {
                return LicenseValidationResult.Error("NO_LICENSE");
            }

            if (licenseInfo.Expired)
            {
                return LicenseValidationResult.Error("LICENSE_EXPIRED");
            }

            // The comparison is ordinal and case-sensitive, so a status of Enabled fails with
            // LICENSE_DISABLED.
            if (licenseInfo.Status != "enabled")
            {
                return LicenseValidationResult.Error("LICENSE_DISABLED");
            }

            if (licenseInfo.Settings.Languages.Count == 0)
            {
                return LicenseValidationResult.Error("LICENSE_NO_LANGUAGE");
            }

            return LicenseValidationResult.Success();
        }
    }
}
