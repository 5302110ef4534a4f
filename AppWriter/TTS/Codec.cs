namespace AppWriter.TTS
{
    /// <summary>
    /// Specifies the codec and resulting file format in which to save text-to-speech.
    /// </summary>
    public enum Codec
    {
        /// <summary>
        /// MP3 codec will result in a mpeg3 or mp3 file format.
        /// </summary>
        MP3,

        /// <summary>
        /// WAVE codec will result in a .wav file format.
        /// </summary>
        WAVE
    }
}
