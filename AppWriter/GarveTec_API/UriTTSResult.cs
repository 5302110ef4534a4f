using System;
using System.Collections.Generic;
using AppWriter.TTS;

namespace AppWriter.GarveTec_API
{
    /// <summary>
    /// Represents the result of a synthesis. Audio is held by a URI.
    /// </summary>
    public class UriTTSResult : TTSResult
    {
        /// <summary>
        /// The uri pointing to the audio.
        /// </summary>
        public readonly Uri Uri;

        /// <summary>
        /// Holds only a reference to the audio, so disposal releases nothing. The uri is not
        /// checked for null.
        /// </summary>
        public UriTTSResult(string text, ICollection<TTSMark> marks, Codec soundCodec, Uri uri) : base(text, marks, soundCodec)
        {
            this.Uri = uri;
        }
    }
}
