/*
 * Toggles or sets three write settings of the current profile: each takes the new value from the
 * local profile, and SaveProfileSetting sends it to the server before setting the local copy.
 */
using AppWriter.GarveTec_API;

namespace AppWriter
{
    /// <summary>
    /// The profile's write settings, saved to the server profile and the local copy.
    /// </summary>
    public partial class AppWriterService
    {
        public void ToggleWordPredictions()
        {
            // When offline or when the server refuses, SaveProfileSetting throws before the local
            // copy changes, so the setting stays as it was.
            var value = !Profile.WordPredictions;
            SaveProfileSetting("wordPredictions", value, profile => profile.WordPredictions = value);
        }

        public void ToggleGlossaryPredictions()
        {
            var value = !Profile.GlossaryPredictions;
            SaveProfileSetting("glossaryPredictions", value, profile => profile.GlossaryPredictions = value);
        }

        public void SetReadLetters(ReadLettersType readLetters)
        {
            SaveProfileSetting("readLetters", readLetters, profile => profile.ReadLetters = readLetters);
        }
    }
}
