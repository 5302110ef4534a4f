using System;

using NAudio.MediaFoundation;
using NAudio.Wave;

namespace AppWriter.TTS
{
    /// <summary>
    /// Converts a WAVE file to MP3 with the Media Foundation MP3 encoder of Windows.
    /// </summary>
    public static class WaveToMp3Converter
    {
        /// <summary>
        /// Whether the file is WAVE audio that an MP3 encoder of this machine takes, with its
        /// sample rate and channels. False where Media Foundation or an MP3 encoder is missing.
        /// </summary>
        public static bool CanConvert(string wavPath)
        {
            try
            {
                using (var reader = new WaveFileReader(wavPath))
                {
                    return MediaFoundationEncoder.SelectMediaType(AudioSubtypes.MFAudioFormat_MP3, reader.WaveFormat, 0) != null;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void Convert(string wavPath, string mp3Path, int bitRate)
        {
            using (var reader = new WaveFileReader(wavPath))
            {
                MediaFoundationEncoder.EncodeToMp3(reader, mp3Path, bitRate);
            }
        }
    }
}
