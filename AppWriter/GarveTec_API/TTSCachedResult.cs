/*
 * Holds the audio URL of a synthesis together with its voice, prosody rate, replacement
 * categories, text and timing marks.
 */
using System.Collections.Generic;

namespace AppWriter.GarveTec_API
{
    public class TTSCachedResult
    {
        public string Url { get; set; }
        public string Voice { get; set; }
        public int ProsodyRate { get; set; }
        public string ReplacementCategories { get; set; }

        public List<TTSMark> Marks { get; set; }
        public string Text { get; set; }

        /// <summary>
        /// Text is the third parameter but not the third property; the marks list reference is
        /// stored as passed.
        /// </summary>
        public TTSCachedResult(string url, string voice, string text, int prosodyRate, string replacementCategories,
            List<TTSMark> marks)
        {
            Url = url;
            Voice = voice;
            Text = text;
            ProsodyRate = prosodyRate;
            ReplacementCategories = replacementCategories;
            Marks = marks;
        }
    }
}
