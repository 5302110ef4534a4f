/*
 * Exercises the nivonatts wrapper around the speech engine: instances, voices, the streamer, waves
 * and the voice dictionary. The constructor writes a one-byte voice library and a one-byte vox
 * file into a temporary folder, with the library under an x86-win subfolder, and Dispose deletes
 * that folder. Tests follow the wrapper's order of use: first an NQuarotoInstance, then an
 * NQuarotoVoice loaded over it, then a streamer or dictionary calls on that voice, disposed in
 * reverse order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

using nivonatts;
using Xunit;

namespace AppWriter.Tests
{
    public class NivonattsTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each test class instance gets its
        /// own folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "nivonatts-" + Guid.NewGuid().ToString("N"));
        private readonly string _lib;
        private readonly string _vox;

        public NivonattsTests()
        {
            // A voice as OfflineContentManager lays it out: the voice library and its vox file.
            Directory.CreateDirectory(Path.Combine(_folder, "x86-win"));
            _lib = Path.Combine(_folder, "x86-win", "voice_en_gb_amy.dll");
            _vox = Path.Combine(_folder, "vox_en_gb_amy22i");
            File.WriteAllBytes(_lib, new byte[] { 1 });
            File.WriteAllBytes(_vox, new byte[] { 1 });
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void Instance_WithCertificate_IsRefused()
        {
            // A certificate passed as a byte array and a file path passed in its place are both
            // refused with InvalidCertificateException.
            Assert.Throws<InvalidCertificateException>(() => new NQuarotoInstance(new byte[] { 0 }));
            Assert.Throws<InvalidCertificateException>(() => new NQuarotoInstance(_vox));
        }

        [Fact]
        public void Voice_WithoutCertificate_StreamsSamplesWithWordMarks()
        {
            // As QuarotoApi synthesizes: chunks of a tenth of a second, WORD marks relative to
            // their chunk, text offsets in bytes of the UTF-8 SSML.
            const string ssml = "<speak><prosody rate=\"100%\">Hello café world</prosody></speak>";
            // Mark offsets are byte indices into this UTF-8 array, not char indices. Because
            // "café" takes five bytes, every offset after it is one more than the matching index
            // in the string.
            var bytes = Encoding.UTF8.GetBytes(ssml);
            var words = new List<string>();
            var times = new List<long>();
            // This running count of samples from all earlier chunks turns chunk-relative sample
            // offsets into absolute ones.
            long total = 0;
            using (var instance = new NQuarotoInstance())
            using (var voice = new NQuarotoVoice(instance, _lib, _vox))
            {
                int sampleRate = voice.getSampleRate();
                voice.setIntParam("volume", 99);
                Assert.Equal(22050, sampleRate);
                Assert.Equal(99, voice.getIntParam("volume"));

                var streamer = new NQuarotoStreamer(voice, ssml, -1f);
                NQuarotoWave wave;
                // sampleRate / 10 is 2205 samples at 22050 Hz, a tenth of a second; synth returns
                // null once the text is used up, which ends the loop.
                while ((wave = streamer.synth(sampleRate / 10)) != null)
                {
                    // Every chunk holds at least one sample and at most the number requested.
                    Assert.InRange(wave.getSamples().Length, 1, sampleRate / 10);
                    foreach (var mark in wave.getMarks().Where(m => m.getType() == NQuarotoBoundaryMark.Type.WORD))
                    {
                        // Each word is cut from the UTF-8 bytes between its start and end offsets,
                        // and must equal the name the mark carries.
                        words.Add(Encoding.UTF8.GetString(bytes, mark.getStartTextOffset(), mark.getEndTextOffset() - mark.getStartTextOffset()));
                        Assert.Equal(words.Last(), mark.getName());
                        // For example, if the two earlier chunks were full, a mark 100 samples
                        // into the third chunk lands at 2 × 2205 + 100 = 4510.
                        times.Add(total + mark.getSampleOffset());
                    }
                    total += wave.getSamples().Length;
                }
                // The streamer is disposed inside the using block, before the voice and instance
                // it was built on.
                streamer.Dispose();
            }
            Assert.Equal(new[] { "Hello", "café", "world" }, words);
            // The times must rise strictly: sorting them and removing duplicates has to give back
            // the list exactly as it was recorded.
            Assert.Equal(times.OrderBy(t => t).Distinct(), times);
            // The last word must start after the first sample and before the final one.
            Assert.InRange(times.Last(), 1, total - 1);
        }

        [Fact]
        public void Voice_WithMissingFile_GivesVoiceLoadException()
        {
            using (var instance = new NQuarotoInstance())
            {
                // A missing vox file and a missing library both fail with the same exception type.
                Assert.Throws<VoiceLoadException>(() => new NQuarotoVoice(instance, _lib, _vox + ".missing"));
                Assert.Throws<VoiceLoadException>(() => new NQuarotoVoice(instance, _lib + ".missing", _vox));
            }
        }

        [Fact]
        public void VoiceAndInstance_AfterUnloadOrDispose_HoldNoHandle()
        {
            var instance = new NQuarotoInstance();
            var voice = new NQuarotoVoice(instance, _lib, _vox);
            voice.unload();
            // Unloading clears the voice handle, and calls made after that throw an Exception with
            // the message "voice not loaded".
            Assert.Equal(IntPtr.Zero, voice.getpVoice());
            Assert.Equal("voice not loaded", Assert.Throws<Exception>(() => voice.getSampleRate()).Message);
            voice.Dispose();
            instance.Dispose();
            // After the instance is disposed, loading a voice on it throws NullReferenceException,
            // and a second Dispose call must not throw.
            Assert.Throws<NullReferenceException>(() => new NQuarotoVoice(instance, _lib, _vox));
            instance.Dispose();
        }

        [Fact]
        public void Wave_WithTimeOffsetMarkSentinel_HasNoMarks()
        {
            // The engine's wave struct with its mark count at the all-ones sentinel and no arrays.
            var coreType = typeof(NQuarotoInstance).Assembly.GetType("nivonatts.QUAROTOCoreStructs+tts_wave_core");
            object core = Activator.CreateInstance(coreType);
            // Only num_marks is set, to the all-ones uint sentinel; every other field keeps its
            // default, so the array pointers are zero.
            coreType.GetField("num_marks").SetValue(core, 0xffffffffu);
            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(coreType));
            Marshal.StructureToPtr(core, p, false);
            // PtrToTTSWave has to turn the sentinel count into an empty marks array, not read
            // marks through a zero pointer.
            object wave = typeof(NQuarotoInstance).Assembly.GetType("nivonatts.QUAROTOStructs").GetMethod("PtrToTTSWave").Invoke(null, new object[] { p });
            Marshal.FreeHGlobal(p);
            Assert.Empty((Array)wave.GetType().GetField("marks").GetValue(wave));
        }

        [Fact]
        public void VoiceDictionary_KeepsSavesAndLoadsEntries()
        {
            var file = Path.Combine(_folder, "user.dict");
            using (var instance = new NQuarotoInstance())
            using (var voice = new NQuarotoVoice(instance, _lib, _vox))
            {
                voice.dictInsert("Dr", "Doctor");
                voice.dictInsert(new DictEntry("NASA", "nasa"));
                voice.dictSave(file);
                voice.dictCleanup();
                // After dictCleanup the voice holds no entries at all, and getDictEntries returns
                // null rather than an empty array.
                Assert.Null(voice.getDictEntries());

                // dictLoad returns how many entries it read; both come back in insertion order,
                // each with its pattern and substitution.
                Assert.Equal(2, voice.dictLoad(file));
                var entries = voice.getDictEntries();
                Assert.Equal(new[] { "Dr", "NASA" }, entries.Select(e => e.getPattern()));
                Assert.Equal(new[] { "Doctor", "nasa" }, entries.Select(e => e.getSubstitution()));
            }
        }
    }
}
