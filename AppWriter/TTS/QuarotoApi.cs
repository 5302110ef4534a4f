/*
 * Turns SSML into mono 16-bit PCM WAVE audio with word timing marks, using the NQuaroto engine
 * classes. Both public entry points pass into the private stream-based Synthesize. That method
 * queues each request behind the previous one on a shared task chain, so only one synthesis runs
 * at a time, and blocks the caller until its own job ends. Each job builds engine objects from a
 * certificate decrypted once in the constructor, writes a WAVE header with RiffInit, then patches
 * the header with RiffAppend after every chunk. CancelSynthesises flags the jobs registered at
 * that moment, and a flagged job yields null.
 */
using AppWriter.Helpers;
using AppWriter.GarveTec_API;
using AppWriter.NLP;
using nivonatts;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace AppWriter.TTS
{
    public class QuarotoApi
    {
        private static QuarotoApi _instance;

        /// <summary>
        /// Creates the singleton lazily on first access; Initialize does the same eagerly, so the
        /// certificate decryption cost is paid up front.
        /// </summary>
        public static QuarotoApi Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new QuarotoApi();
                }

                return _instance;
            }
        }

        // RIFF_FORMAT_PCM (1) is for uncompressed digital audio, i.e. plain - old WAVE audio.
        private const short RIFF_FORMAT_PCM = 1;
        /// <summary>
        /// Mono output; RiffInit's byte rate (rate * 2) and block align (2) assume one 16-bit
        /// channel.
        /// </summary>
        private const short NUM_CHANNELS = 1;

        private const string _certificatePassword = "YOUR_CERTIFICATE_PASSWORD";

        private readonly byte[] _byteCertificate;

        private readonly object _lock = new object();

        /// <summary>
        /// Tail of the job chain; every new job is attached with ContinueWith to this task, which
        /// starts as an already completed task so the first job runs at once.
        /// </summary>
        private Task<StreamTTSResult> _lastTask = Task.FromResult<StreamTTSResult>(null);

        /// <summary>
        /// Cancellation flags of jobs that are queued or running, keyed by a per-call Guid so each
        /// call can remove only its own entry.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, CancelState> _cancelStates = new ConcurrentDictionary<Guid, CancelState>();

        private class CancelState
        {
            public bool IsCancelled = false;
        }

        private QuarotoApi()
        {
            string certificateValue = DecryptBytes(_byteCertificateEncrypted, _certificatePassword);
            // Appends a terminator so the buffer handed to NQuarotoInstance ends with a zero byte;
            // if DecryptBytes fails and returns null, C# concatenation yields just the terminator.
            _byteCertificate = Encoding.UTF8.GetBytes(certificateValue + "\0");
        }

        public static void Initialize()
        {
            if (_instance == null) {
                _instance = new QuarotoApi();
            }
        }

        /// <summary>
        /// Synthesizes into a new temp file and returns its path with the marks. On cancellation
        /// (null result) or on an exception the temp file is deleted, so the caller owns the file
        /// only when a result is returned.
        /// </summary>
        public FileTTSResult SynthesizeToFile(string voiceDllFilePath, string voxFilePath, SsmlResult ssmlResult)
        {
            FileStream fileStream = null;
            string outputFilePath = null;
            try
            {
                outputFilePath = Path.GetTempFileName();
                fileStream = File.Open(outputFilePath, FileMode.Open, FileAccess.ReadWrite);
                // The using disposes the stream-based result, while the returned FileTTSResult
                // refers to the file path only.
                using (var ttsResult = Synthesize(voiceDllFilePath, voxFilePath, ssmlResult, fileStream))
                {
                    fileStream.Close();
                    if (ttsResult == null) File.Delete(outputFilePath);
                    return ttsResult == null ? null :
                        new FileTTSResult(ssmlResult.Text, ttsResult.Marks, ttsResult.SoundCodec, outputFilePath);
                }
            }
            catch (Exception e)
            {
                Logger.LogExeption(e, e.Message);
                fileStream?.Close();
                if (outputFilePath != null) File.Delete(outputFilePath);
                throw;
            }
        }

        /// <summary>
        /// Returns the audio in a MemoryStream rewound to position 0, or null if the job was
        /// cancelled; the stream is closed before rethrowing on failure.
        /// </summary>
        public StreamTTSResult Synthesize(string voiceDllFilePath, string voxFilePath, SsmlResult ssmlResult)
        {
            MemoryStream outStream = new MemoryStream();
            try
            {
                return Synthesize(voiceDllFilePath, voxFilePath, ssmlResult, outStream);
            }
            catch (Exception e)
            {
                Logger.LogExeption(e, e.Message);
                outStream.Close();
                throw;
            }
        }

        private StreamTTSResult Synthesize(string voiceDllFilePath, string voxFilePath, SsmlResult ssmlResult, Stream outStream)
		{
            var cancelGuid = Guid.NewGuid();
            var cancelState = new CancelState();
            // Registered before queuing, so a CancelSynthesises call made while this job waits
            // behind others still stops it.
            _cancelStates.TryAdd(cancelGuid, cancelState);

            Task<StreamTTSResult> task;
            lock (_lock)
            {
                // ContinueWith runs the job once the previous task completes, whether it
                // succeeded, failed or was cancelled, so one failed job does not block the queue;
                // the lock keeps the read and replacement of _lastTask atomic.
                task = _lastTask.ContinueWith(t =>
                {
                    List<TTSMark> marks = new List<TTSMark>();
                    NQuarotoInstance instance = null;
                    NQuarotoVoice voice = null;
                    NQuarotoStreamer streamer = null;
                    try
                    {
                        instance = new NQuarotoInstance(_byteCertificate);
                        voice = new NQuarotoVoice(instance, voiceDllFilePath, voxFilePath);

                        int sampleRate = voice.getSampleRate();
                        voice.setIntParam("volume", 99);

                        streamer = new NQuarotoStreamer(voice, ssmlResult.Ssml, -1f);

                        RiffInit(outStream, sampleRate);

                        int iTotSamples = 0;
                        int iCountMarks = 0;

                        NQuarotoWave waveObj;
                        // Asks the engine for sampleRate / 10 samples per step, about 0.1 s of
                        // audio, and checks the cancel flag before each step; e.g. at 22050 Hz
                        // each chunk holds up to 2205 samples.
                        while (!cancelState.IsCancelled && (waveObj = streamer.synth(sampleRate / 10)) != null)
                        {
                            foreach (NQuarotoBoundaryMark boundaryMark in waveObj.getMarks())
                            {
                                if (boundaryMark.getType() == NQuarotoBoundaryMark.Type.WORD)
                                {
                                    TTSMark mark = new TTSMark();
                                    mark.TextIndex = boundaryMark.getStartTextOffset();
                                    // The sample offset is added to the samples already written;
                                    // e.g. offset 100 after 4410 samples at 22050 Hz gives 4510 /
                                    // 22050 ≈ 0.2045 s.
                                    mark.AudioTime = ((float)boundaryMark.getSampleOffset() + iTotSamples) / sampleRate;
                                    mark.TextLength = boundaryMark.getEndTextOffset() - mark.TextIndex;

                                    if (iCountMarks > 0)
                                    {
                                        // A mark's duration is only known when the next word mark
                                        // arrives, so each new mark closes the previous one.
                                        marks[iCountMarks - 1].AudioDuration = mark.AudioTime - marks[iCountMarks - 1].AudioTime;
                                    }
                                    marks.Add(mark);

                                    iCountMarks++;
                                }
                            }

                            short[] sampleArray = waveObj.getSamples();
                            byte[] byteArray = new byte[sampleArray.Length * 2];
                            // Copies the 16-bit samples into bytes in machine byte order, two
                            // bytes per sample.
                            Buffer.BlockCopy(sampleArray, 0, byteArray, 0, sampleArray.Length * 2);

                            RiffAppend(outStream, byteArray, (uint)sampleArray.Length);

                            iTotSamples += sampleArray.Length;
                        }

                        // A cancelled job closes the caller's stream and returns null instead of a
                        // partial WAVE.
                        if (cancelState.IsCancelled)
                        {
                            outStream.Close();
                            return null;
                        }

                        if (marks.Count() > 0 && marks.Count() > iCountMarks - 1)
                        {
                            // The last word runs until the end of the audio: total samples /
                            // sampleRate minus its start time.
                            marks[iCountMarks - 1].AudioDuration = (float)iTotSamples / sampleRate - marks[iCountMarks - 1].AudioTime;
                        }
                    }
                    finally
                    {
                        // Engine objects are disposed in reverse order of creation, even when
                        // synthesis throws.
                        streamer?.Dispose();
                        voice?.Dispose();
                        instance?.Dispose();
                    }
                    outStream.Position = 0;
                    return new StreamTTSResult(ssmlResult.Text, marks, Codec.WAVE, outStream);
                });
                _lastTask = task;
            }
            try
            {
                // GetResult blocks until this job completes and rethrows its exception directly
                // rather than wrapped in an AggregateException.
                task.GetAwaiter().GetResult();
                return task.Result;
            }
            finally
            {
                _cancelStates.TryRemove(cancelGuid, out cancelState);
            }
		}

        /// <summary>
        /// Sets the flag on every registered job, then clears the registry; a running job stops at
        /// its next chunk, and a queued one stops before its first chunk.
        /// </summary>
        public void CancelSynthesises()
        {
            foreach (var cancelState in _cancelStates.Values)
            {
                cancelState.IsCancelled = true;
            }
            _cancelStates.Clear();
        }
		

        private bool IsEqual(string s, byte[] data)
        {
            ASCIIEncoding encoding = new ASCIIEncoding();
            return encoding.GetString(data) == s;
        }

        /// <summary>
        /// Writes a 44-byte header with empty data: RIFF size 36 (44 - 8), a 16-byte fmt chunk and
        /// a data chunk of length 0 at offset 36, so RiffAppend can find and grow it.
        /// </summary>
        private void RiffInit(Stream s, int iSampleRate)
        {
            ASCIIEncoding encoding = new ASCIIEncoding();

            s.Write(encoding.GetBytes("RIFF"), 0, 4);

            s.Write(BitConverter.GetBytes(36), 0, 4);

            s.Write(encoding.GetBytes("WAVE"), 0, 4);
            s.Write(encoding.GetBytes("fmt "), 0, 4);

            s.Write(BitConverter.GetBytes(16), 0, 4);
            s.Write(BitConverter.GetBytes(RIFF_FORMAT_PCM), 0, 2);
            s.Write(BitConverter.GetBytes(NUM_CHANNELS), 0, 2);
            s.Write(BitConverter.GetBytes(iSampleRate), 0, 4);
            s.Write(BitConverter.GetBytes(iSampleRate * 2), 0, 4);
            s.Write(BitConverter.GetBytes((short)2), 0, 2);
            s.Write(BitConverter.GetBytes((short)16), 0, 2);

            s.Write(encoding.GetBytes("data"), 0, 4);

            s.Write(BitConverter.GetBytes(0), 0, 4);
        }

        /// <summary>
        /// Appends samples at the end of the file and bumps both size fields; returns -1 without
        /// writing if the header tags are not where RiffInit puts them.
        /// </summary>
        private int RiffAppend(Stream s, byte[] samples, uint iNumSamples)
        {
            s.Seek(0, SeekOrigin.Begin);

            byte[] byteBuffer = new byte[4];
            if (s.Read(byteBuffer, 0, 4) != 4 || !IsEqual("RIFF", byteBuffer))
            {
                return -1;
            }

            s.Read(byteBuffer, 0, 4);
            uint uiDataChunkLen32 = BitConverter.ToUInt32(byteBuffer, 0);

            if (s.Read(byteBuffer, 0, 4) != 4 || !IsEqual("WAVE", byteBuffer))
            {
                return -1;
            }

            if (s.Read(byteBuffer, 0, 4) != 4 || !IsEqual("fmt ", byteBuffer))
            {
                return -1;
            }

            long iPrevDataCkOffs = 0;
            if (s.Read(byteBuffer, 0, 4) == 4)
            {
                // After reading the fmt size the position is 20, so 20 + 16 = 36, the offset of
                // the data chunk.
                iPrevDataCkOffs = s.Position + BitConverter.ToInt32(byteBuffer, 0);
            }

            s.Seek(iPrevDataCkOffs, SeekOrigin.Begin);

            if (s.Read(byteBuffer, 0, 4) != 4 || !IsEqual("data", byteBuffer))
            {
                return -1;
            }

            s.Read(byteBuffer, 0, 4);
            uint uiSmplDataLen32 = BitConverter.ToUInt32(byteBuffer, 0);

            // Two bytes per 16-bit sample; e.g. 2205 samples add 4410 bytes, taking RIFF size from
            // 36 to 4446 and data size from 0 to 4410.
            uint uiSmplDataAddSize32 = 16 / 8 * iNumSamples;


            // 8 plus the RIFF size is the current end of the file, where the new samples go.
            s.Seek(8 + uiDataChunkLen32, SeekOrigin.Begin);
            s.Write(samples, 0, samples.Length);

            uiDataChunkLen32 += uiSmplDataAddSize32;
            uiSmplDataLen32 += uiSmplDataAddSize32;

            s.Seek(4, SeekOrigin.Begin);
            s.Write(BitConverter.GetBytes(uiDataChunkLen32), 0, 4);

            s.Seek(4 + iPrevDataCkOffs, SeekOrigin.Begin);
            s.Write(BitConverter.GetBytes(uiSmplDataLen32), 0, 4);

            return 0;
        }

        /// <summary>
        /// Derives key and IV with PBKDF2 (10000 rounds, salt = MD5 of the password) and decrypts
        /// with 256-bit-block Rijndael, which differs from AES's 128-bit block. Returns null and
        /// logs on any failure.
        /// </summary>
        private string DecryptBytes(byte[] inputBytes, string password)
        {
            try
            {
                byte[] salt = ((HashAlgorithm)CryptoConfig.CreateFromName("MD5")).ComputeHash(Encoding.ASCII.GetBytes(password));
                Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(password, salt, 10000);
                RijndaelManaged aesAlg = new RijndaelManaged
                {
                    BlockSize = 256
                };
                byte[] keyBytes = key.GetBytes(aesAlg.KeySize / 8);
                // Consecutive GetBytes calls continue the same derived stream, so the IV is the 32
                // bytes after the 32-byte key.
                byte[] ivBytes = key.GetBytes(aesAlg.BlockSize / 8);
                aesAlg.Key = keyBytes;
                aesAlg.IV = ivBytes;
                byte[] outputBytes = null;

                using (var memoryStream = new MemoryStream()) {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, aesAlg.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        // Disposing the CryptoStream flushes the final block and strips padding
                        // before the output is read.
                        cryptoStream.Write(inputBytes, 0, inputBytes.Length);
                    }
                    outputBytes = memoryStream.ToArray();
                }
                string plainText = Encoding.UTF8.GetString(outputBytes);
                return plainText;
            }
            catch (Exception exception)
            {
                AppWriter.Helpers.Logger.LogExeption(exception, exception.Message);
                Console.WriteLine(exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Ciphertext decrypted once by the constructor into _byteCertificate.
        /// </summary>
        private static readonly byte[] _byteCertificateEncrypted = new byte[] {
            0x00
        };
    }
}
