/*
 * Checks the audio side with silent 16-bit mono WAV bytes built in memory. Those bytes are played
 * through AudioPlayer to test its length, state and stop events, with or without an output device.
 * They are also written to a temporary file to test that WaveToMp3Converter.CanConvert agrees with
 * whether Convert succeeds. The last test matches the embedded letter sound resources against
 * Globals.ReadLetterLanguages.
 */
using System;
using System.IO;
using System.Linq;

using AppWriter.TTS;
using NAudio.Wave;
using PlaybackState = AppWriter.TTS.PlaybackState;
using Xunit;

namespace AppWriter.Tests
{
    public class AudioTests
    {
        /// <summary>
        /// Each 16-bit mono sample takes 2 bytes, and all-zero bytes are silence.
        /// IgnoreDisposeStream keeps the MemoryStream open when the writer is disposed, and the
        /// writer's disposal fills in the header sizes before ToArray reads them.
        /// </summary>
        private static byte[] Wave(int sampleRate, int samples)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new WaveFileWriter(new NAudio.Utils.IgnoreDisposeStream(stream), new WaveFormat(sampleRate, 16, 1)))
                {
                    writer.Write(new byte[samples * 2], 0, samples * 2);
                }
                return stream.ToArray();
            }
        }

        [Fact]
        public void AudioPlayer_FromWaveStream_ReportsLengthAndState_AndEndsStoppedWithOrWithoutDevice()
        {
            using (var stream = new MemoryStream(Wave(22050, 11025)))
            using (var player = new AudioPlayer(stream, Codec.WAVE))
            {
                // 11025 samples at 22050 Hz is 0.5 s, compared to 3 decimal places.
                Assert.Equal(0.5, player.Length, 3);
                Assert.Equal(0.0, player.CurrentTime);
                Assert.Equal(PlaybackState.Loading, player.State);

                var stopped = 0;
                player.PlaybackStopped += (sender, e) => stopped++;
                // With an output device this plays half a second; without one (here) the device
                // fails. Either way Play must end Stopped and raise PlaybackStopped, which
                // TTSPlayer.ReadSentence waits for.
                Record.Exception(() => player.Play());

                Assert.Equal(PlaybackState.Stopped, player.State);
                Assert.Equal(1, stopped);
            }
        }

        [Fact]
        public void AudioPlayer_StoppedBeforePlay_PlaysNothingAndReportsStopped()
        {
            using (var stream = new MemoryStream(Wave(22050, 11025)))
            using (var player = new AudioPlayer(stream, Codec.WAVE))
            {
                var started = 0;
                var stopped = 0;
                player.PlaybackStarted += (sender, e) => started++;
                player.PlaybackStopped += (sender, e) => stopped++;

                // Stop comes before Play, so Play has to return without starting playback while
                // still raising PlaybackStopped once.
                player.Stop();
                player.Play();

                Assert.True(player.IsCancelled);
                Assert.Equal(PlaybackState.Stopped, player.State);
                Assert.Equal(0, started);
                Assert.Equal(1, stopped);
            }
        }

        [Fact]
        public void WaveToMp3Converter_CanConvert_AnswersWhetherConvertWorks()
        {
            var wavPath = Path.GetTempFileName();
            var mp3Path = Path.ChangeExtension(wavPath, ".mp3");
            try
            {
                // 44100 samples at 44100 Hz is one second of silence.
                File.WriteAllBytes(wavPath, Wave(44100, 44100));
                var canConvert = WaveToMp3Converter.CanConvert(wavPath);
                var error = Record.Exception(() => WaveToMp3Converter.Convert(wavPath, mp3Path, 64000));
                // Either outcome passes; only the agreement between CanConvert and whether Convert
                // throws is tested.
                Assert.Equal(canConvert, error == null);

                // Plain text is no WAV file, so CanConvert must answer false.
                File.WriteAllText(wavPath, "no audio");
                Assert.False(WaveToMp3Converter.CanConvert(wavPath));
            }
            finally
            {
                // File.Delete does not throw for a missing file, so this also works when Convert
                // made no MP3.
                File.Delete(wavPath);
                File.Delete(mp3Path);
            }
        }

        [Fact]
        public void LetterSounds_AreEmbeddedForTheReadLetterVoicesOnly()
        {
            var names = typeof(AudioPlayer).Assembly.GetManifestResourceNames();
            foreach (var voice in Globals.Voices)
            {
                var prefix = "AppWriter.Resources.Sound_files." + voice.Name + ".";
                if (Globals.ReadLetterLanguages.Contains(voice.Locale))
                {
                    // The names TTSPlayer.ReadLetter builds, with the letter lower-cased.
                    foreach (var letter in new[] { "a", "Å" })
                    {
                        Assert.Contains(prefix + "name_" + letter.ToLower() + ".mp3", names);
                        Assert.Contains(prefix + "sound_" + letter.ToLower() + ".mp3", names);
                    }
                }
                else
                {
                    // Voices outside the read-letter languages must have no resource at all under
                    // their prefix.
                    Assert.DoesNotContain(names, name => name.StartsWith(prefix));
                }
            }
        }
    }
}
