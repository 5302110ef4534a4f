namespace AppWriter.GarveTec_API
{
    /// <summary>
    /// Specifies an API.
    /// </summary>
    public enum PredictionApi
    {
        /// <summary>
        /// GarveTec.
        /// </summary>
        GarveTec,
        /// <summary>
        /// WordPrediction.
        /// </summary>
        WordPrediction
    }
}
