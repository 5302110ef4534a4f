namespace AppWriter.GarveTec_API
{
    /// <summary>
    /// Specifies how to highlight.
    /// </summary>
    public enum HighlightType
    {
        /// <summary>
        /// Disable highlight.
        /// </summary>
        None = 0,

        /// <summary>
        /// Highlight words.
        /// </summary>
        Word,

        /// <summary>
        /// Highlight sentences.
        /// </summary>
        Sentence
    }
}
