namespace AppWriter.NLP
{
    /// <summary>
    /// Specifies replacement type.
    /// </summary>
    public enum TtsReplacementType
    {
        /// <summary>
        /// Pure text replacements.
        /// </summary>
        Text,
        /// <summary>
        /// Phonetic transcription.
        /// </summary>
        PhoneticTranscription
    }
}
