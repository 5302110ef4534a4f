namespace AppWriter.TTS
{
    /// <summary>
    /// Represents the current playback state
    /// </summary>
    public enum PlaybackState
    {
        /// <summary>
        /// As the first member, Loading is the value of any unset PlaybackState.
        /// </summary>
        Loading,
        Playing,
        Stopped
    }
}
