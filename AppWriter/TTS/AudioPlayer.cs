using System;
using System.IO;
using System.Threading;

using NAudio.Utils;
using NAudio.Wave;

namespace AppWriter.TTS
{
    /// <summary>
    /// Plays one piece of audio, an MP3 or WAVE stream or an MP3 streamed from a URL, on the
    /// default output device. Play blocks until the audio has ended or Stop is called.
    /// </summary>
    public class AudioPlayer : IDisposable
    {
        private readonly WaveStream _reader;

        private readonly object _outputLock = new object();
        private WaveOutEvent _output;
        private volatile PlaybackState _state = PlaybackState.Loading;

        public AudioPlayer(Stream stream, Codec codec)
        {
            // MP3 frames are decoded by the ACM codec of Windows, as NAudio's Mp3FileReader does.
            _reader = codec == Codec.MP3
                ? (WaveStream)new Mp3FileReaderBase(stream, waveFormat => new AcmMp3FrameDecompressor(waveFormat))
                : new WaveFileReader(stream);
        }

        public AudioPlayer(Uri uri)
        {
            // Media Foundation reads the URL while it downloads, so playback starts before the
            // whole file has arrived.
            _reader = new MediaFoundationReader(uri.AbsoluteUri);
        }

        /// <summary>
        /// Set by Stop, and by a device that fails to play.
        /// </summary>
        public bool IsCancelled { get; private set; }

        /// <summary>
        /// Loading until Play starts the device, Playing until PlaybackStopped has been raised,
        /// then Stopped: a caller that waits for the end (TTSPlayer's highlighting) still holds
        /// this player while its PlaybackStopped handler runs.
        /// </summary>
        public PlaybackState State => _state;

        /// <summary>
        /// Seconds played. While the device plays this is its position, which the decoder runs
        /// ahead of by the device's buffers.
        /// </summary>
        public double CurrentTime
        {
            get
            {
                lock (_outputLock)
                {
                    return _output != null ? _output.GetPositionTimeSpan().TotalSeconds : _reader.CurrentTime.TotalSeconds;
                }
            }
        }

        /// <summary>
        /// Length of the audio in seconds.
        /// </summary>
        public double Length => _reader.TotalTime.TotalSeconds;

        public event EventHandler<EventArgs> PlaybackStarted;

        /// <summary>
        /// Raised when Play ends, also when the device fails, so a caller waiting for the start
        /// is released.
        /// </summary>
        public event EventHandler<EventArgs> PlaybackStopped;

        public void Play()
        {
            try
            {
                if (!IsCancelled)
                {
                    using (var output = new WaveOutEvent())
                    {
                        output.Init(_reader);
                        PlayOn(output);
                    }
                }
            }
            catch
            {
                IsCancelled = true;
                throw;
            }
            finally
            {
                try
                {
                    PlaybackStopped?.Invoke(this, EventArgs.Empty);
                }
                finally
                {
                    _state = PlaybackState.Stopped;
                }
            }
        }

        private void PlayOn(WaveOutEvent output)
        {
            try
            {
                output.Play();
                lock (_outputLock)
                {
                    _output = output;
                }
                _state = PlaybackState.Playing;
                PlaybackStarted?.Invoke(this, EventArgs.Empty);

                // The device's own stopped event is posted to the creating thread's
                // synchronization context, so its state is polled instead.
                while (!IsCancelled && output.PlaybackState != NAudio.Wave.PlaybackState.Stopped)
                {
                    Thread.Sleep(50);
                }
            }
            finally
            {
                // Cleared before the device is disposed, so CurrentTime never asks a closed device.
                lock (_outputLock)
                {
                    _output = null;
                }
            }
        }

        public void Stop()
        {
            IsCancelled = true;
            lock (_outputLock)
            {
                _output?.Stop();
            }
        }

        public void Dispose()
        {
            _reader.Dispose();
        }
    }
}
