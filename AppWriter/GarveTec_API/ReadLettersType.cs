namespace AppWriter.GarveTec_API
{
    /// <summary>
    /// Specifies how to read letters.
    /// </summary>
    public enum ReadLettersType
    {
        /// <summary>
        /// Do not read at all.
        /// </summary>
        Off,

        /// <summary>
        /// Read the names of the letters.
        /// </summary>
        Name,

        /// <summary>
        /// Read the sounds of the letters.
        /// </summary>
        Sound
    }
}
