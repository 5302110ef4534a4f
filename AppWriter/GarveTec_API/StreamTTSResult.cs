using System;
using System.Collections.Generic;
using System.IO;
using AppWriter.TTS;

namespace AppWriter.GarveTec_API
{
    /// <summary>
    /// Represents the result of a synthesis. Audio is held in a stream.
    /// </summary>
    public class StreamTTSResult : TTSResult
    {
        /// <summary>
        /// The stream containing the audio.
        /// </summary>
        public readonly Stream Stream;

        public StreamTTSResult(string text, ICollection<TTSMark> marks, Codec soundCodec, Stream stream) : base(text, marks, soundCodec)
        {
            // Only seekable streams are accepted. A null stream throws NullReferenceException
            // here, not ArgumentException.
            if (!stream.CanSeek)
            {
                throw new ArgumentException("Stream is not seekable.");
            }

            this.Stream = stream;
        }

        /// <summary>
        /// The stream is closed only on an explicit Dispose, so disposing the result also closes
        /// the stream passed in. Base Dispose(bool) is not called, so _disposed is set here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                if(disposing)
                {
                    this.Stream.Close();
                }

                this._disposed = true;
            }
        }
    }
}
