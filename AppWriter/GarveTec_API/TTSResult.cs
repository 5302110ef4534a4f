using System;
using System.Collections.Generic;
using AppWriter.TTS;

namespace AppWriter.GarveTec_API
{
    /// <summary>
    /// Represents the result of a synthesis
    /// </summary>
    public abstract class TTSResult : IDisposable
    {
        /// <summary>
        /// Indicates whether <see cref="Dispose()"/> has been called.
        /// </summary>
        protected bool _disposed;

        /// <summary>
        /// The original input text.
        /// </summary>
        public string Text;

        /// <summary>
        /// Marks for the synthesized text.
        /// </summary>
        public ICollection<TTSMark> Marks;

        /// <summary>
        /// The codec also defines the audio format of the stream.
        /// </summary>
        public Codec SoundCodec;

        public TTSResult(string text, ICollection<TTSMark> marks, Codec soundCodec)
        {
            this.Text = text;
            this.Marks = marks;
            this.SoundCodec = soundCodec;
        }

        /// <summary>
        /// The base holds no resources, so it only records disposal. Overrides release their own
        /// resources and set _disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                this._disposed = true;
            }
        }

        /// <summary>
        /// There is no finalizer, so Dispose(false) is never reached here. Calls after the first do
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }
    }
}
