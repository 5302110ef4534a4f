using System;
using System.Collections.Generic;
using System.Linq;

namespace AppWriter.GarveTec_API
{
    /// <summary>
    /// Holds a list of <see cref="PhoneticSpelling"/>.
    /// </summary>
    public class PhoneticSpellings : List<PhoneticSpelling>
    {
        /// <summary>
        /// Gets the phonetic spelling that matchs the specified error and correct substrings.
        /// </summary>
        /// <param name="error">The substring of the original spelling that is incorrect.</param>
        /// <param name="correct">The correct substring to replace the error.</param>
        public PhoneticSpelling GetPhoneticSpelling(String error, String correct)
        {
            // Compares Error and Correct by ordinal string equality and returns the first match,
            // or null if none. Any later duplicate is never returned.
            return this.Where<PhoneticSpelling>(errorType => errorType.Error == error && errorType.Correct == correct).FirstOrDefault();
        }
    }
}
