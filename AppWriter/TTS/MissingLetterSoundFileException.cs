using System;

namespace AppWriter.TTS
{
    /// <summary>
    /// The voice has no embedded sound for the letter.
    /// </summary>
    public class MissingLetterSoundFileException : Exception
    {
    }
}
