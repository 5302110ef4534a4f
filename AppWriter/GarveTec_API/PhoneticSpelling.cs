using System;

namespace AppWriter.GarveTec_API
{
    /// <summary>
    /// Holds an instance of a spell-checker error type.
    /// </summary>
    public class PhoneticSpelling
    {
        /// <summary>
        /// Gets or sets the substring of the original spelling that is incorrect.
        /// In case of - could be "-".
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// Gets or sets the correct substring to replace the error.
        /// In case of - could be "-".
        /// </summary>
        public string Correct { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the error and the correction 
        /// has to be at the beginning of a word.
        /// </summary>
        public bool WordStart { get; set; }

        /// <summary>
        /// Gets or sets the category that the phonetic spelling represents.
        /// E.g. "silent H".
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PhoneticSpelling"/> class.
        /// </summary>
        /// <param name="error">A substring of the original spelling that is incorrect.</param>
        /// <param name="correct">A correct substring to replace the error.</param>
        /// <param name="wordStart">
        /// True if the error and the correction has to be at the beginning of a word
        /// ,false if it can be anywhere in the word.
        /// </param>
        /// <param name="category">The category that the phonetic spelling represents.</param>
        public PhoneticSpelling(String error, String correct, Boolean wordStart, String category)
        {
            // Values are stored unchecked. WordStart and Category take no part in ToString or in
            // PhoneticSpellings lookup.
            Error = error;
            Correct = correct;
            WordStart = wordStart;
            Category = category;
        }

        /// <summary>
        /// Produces "error:correct", for example "ph:f". Category and WordStart are left out, so
        /// entries differing only in those render the same. A null part concatenates as empty.
        /// </summary>
        public override string ToString()
        {
            return Error + ":" + Correct;
        }
    }
}
