namespace AppWriter.GarveTec_API
{
    /// <summary>
    /// Describes which SpeechToText functionality that's available to the user
    /// </summary>
    public enum SpeechToText
    {
        /// <summary>
        /// No SpeechToText
        /// </summary>
        Disabled,

        /// <summary>
        /// Only SpeechToText on windows 10
        /// </summary>
        Local,

        /// <summary>
        /// Local and Google SpeechToText using AppWriter Online services
        /// </summary>
        Google
    }
}
