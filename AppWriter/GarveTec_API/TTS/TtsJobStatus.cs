namespace AppWriter.GarveTec_API.TTS
{
    /// <summary>
    /// Different job states
    /// </summary>
    public enum TtsJobStatus
    {
        /// <summary>
        /// A job has been created but not yet started
        /// </summary>
        Created,

        /// <summary>
        /// A job is chunking the input
        /// </summary>
        Chunking,

        /// <summary>
        /// A job is synthesizing individual chunks
        /// </summary>
        Synthesizing,

        /// <summary>
        /// A job is joining the synthesized chunks together
        /// </summary>
        Joining,

        /// <summary>
        /// A job is done, download the result
        /// </summary>
        Done,

        /// <summary>
        /// A job has encountered some kind of error
        /// </summary>
        Error
    }
}
