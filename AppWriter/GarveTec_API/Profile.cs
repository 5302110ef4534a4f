using System;

namespace AppWriter.GarveTec_API
{
    /// <summary>
    /// Defines a user profile.
    /// </summary>
    [Serializable]
    public class Profile
    {
        /// <summary>
        /// Specifies whether to extract predictions from a pre-defined glossary.
        /// </summary>
        public Boolean GlossaryPredictions;

        /// <summary>
        /// Specifies whether to extract predictions by using a phonetic algorithm (context dependend prediction).
        /// </summary>
        public Boolean WordPredictions = true;

        /// <summary>
        /// Specifies whether the prediction are context independent.
        /// </summary>
        public Boolean WordPredictionsContextIndependent;

        /// <summary>
        /// Specifies which locale should be used for WordPredictions.
        /// </summary>
        public string WordPredictionsLanguage = "en-GB"; // Default

        /// <summary>
        /// Gets or sets a voice name.
        /// </summary>
        public string ReaderVoice = "en_gb_amy"; // Default

        /// <summary>
        /// Gets or sets whether and how to read letters.
        /// </summary>
        public ReadLettersType ReadLetters;

        /// <summary>
        /// Gets or sets a value indicating whether words should be read when pressing space.
        /// </summary>
        public Boolean ReadWords;

        /// <summary>
        /// Gets or sets a value indicating whether sentences should be read when pressing space/punctuation.
        /// </summary>
        public Boolean ReadSentences;

        /// <summary>
        /// Gets or sets a value indicating whether to stop reading after a sentence has been read.
        /// </summary>
        public Boolean ReadStopAfterSentence;

        /// <summary>
        /// Gets or sets a value indicating whether mathematical expressions should be read when pressing space/punctuation.
        /// </summary>
        public Boolean ReadMath;

        /// <summary>
        /// Specifies how to highlight. None, Word or Sentence.
        /// </summary>
        public HighlightType HighlightType = HighlightType.Word;

        /// <summary>
        /// Gets or sets a value indicating whether to read latin.
        /// </summary>
        public Boolean ReadLatin;

        /// <summary>
        /// Gets or sets a value indicating whether screen reader is active.
        /// </summary>
        public Boolean ScreenReader;

        /// <summary>
        /// Gets or sets spell check error types.
        /// </summary>
        public ErrorTypes DefaultErrorTypes;

        /// <summary>
        /// Gets or sets spell check error types.
        /// </summary>
        public ErrorTypes CustomErrorTypes;

        /// <summary>
        /// Gets or sets a set of glossaries.
        /// </summary>
        public Glossaries Glossaries;

        /// <summary>
        /// Gets or sets the speed of the speech.
        /// </summary>
        public int ProsodyRate = 100;

        /// <summary>
        /// Initializes a new instance of the <see cref="Profile"/> class.
        /// </summary>
        public Profile()
        {
            // Created here so a new profile never holds null error types or glossaries. Field
            // initializers set the other defaults: word predictions on, "en-GB", "en_gb_amy", word
            // highlighting and a prosody rate of 100.
            DefaultErrorTypes = new ErrorTypes();
            CustomErrorTypes = new ErrorTypes();
            // ProsodyRate has no enforced range. Nothing in this class keeps it positive or bounds
            // the glossaries.
            Glossaries = new Glossaries();
        }
    }
}
