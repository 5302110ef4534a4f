namespace AppWriter.GarveTec_API
{
    /// <summary>
    /// Specifies a prediction type.
    /// </summary>
    public enum PredictionType
    {
        /// <summary>
        /// SpeechModel.
        /// </summary>
        SpeechModel,
        /// <summary>
        /// Glossary.
        /// </summary>
        Glossary
    }
}
