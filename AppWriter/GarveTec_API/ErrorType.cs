/*
 * Describes an error string paired with its correction, an enabled flag and an optional word-start
 * setting, plus a list type that finds an entry by exact pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AppWriter.GarveTec_API
{
    [Serializable]
    public class ErrorType
    {
        public string Error { get; set; }
        public string Correct { get; set; }
        public bool? WordStart { get; set; }
        public bool Enabled { get; set; }
        
        public ErrorType(string error, string correct, bool? wordStart, bool enabled)

        {
            Error = error;
            Correct = correct;
            WordStart = wordStart;
            Enabled = enabled;
        }

        public override string ToString()

        {
            return Error + ":" + Correct;
        }

        public string ToString(bool withWordStart)

        {
            string s = Error + ":" + Correct;

            if (withWordStart)
            {
                // Only WordStart false gives 0; true and null both give 1, e.g. error ab, correct
                // cd, WordStart false yields ab:cd:0.
                s += ":" + (WordStart == false ? "0" : "1");
            }
            return s;
        }
    }

    [Serializable]
    public class ErrorTypes : List<ErrorType>
    {

        public ErrorType GetErrorType(string error, string correct)

        {

            // Both strings must match exactly; with duplicates the first entry wins, and null
            // comes back when none match.
            return this.Where(errorType => errorType.Error == error && errorType.Correct == correct).FirstOrDefault();
        }

    }
}
