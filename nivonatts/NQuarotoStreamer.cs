using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace nivonatts
{
	/// <summary>
	/// TTS Streamer object
	/// </summary>
	public class NQuarotoStreamer
	{
		/// <summary>
		/// Handle of the first voice. start() passes this field, not its own voice argument, to
		/// tts_streamer_start, so both constructors set it before calling start().
		/// </summary>
		private IntPtr pVoice;

		/// <summary>
		/// Zero means not started or already stopped. Every public member except stop() and
		/// Dispose() throws on zero.
		/// </summary>
		private IntPtr pStreamer;
		private Encoding m_encUTF8;

		/// <summary>
		/// Create QUAROTO streamer
		/// </summary>
		/// <param name="voices">Array of peers of NQuarotoVoice</param>
		/// <param name="text">Input text</param>
		/// <param name="speed">Voice speed to be applied to voices</param>
		public NQuarotoStreamer(NQuarotoVoice[] voices, string text, float speed)
		{
			// An empty array is rejected before any native call. voices[0] opens the streamer and
			// the rest are attached afterwards in array order, because addVoice needs a live
			// streamer.
			if (voices.Length == 0)
				QUAROTOExceptions.throw_illegalargument("List of voices cannot be empty");

			// Must be set before start(), which encodes the text with it.
			m_encUTF8 = Encoding.GetEncoding("UTF-8");
			pVoice = voices[0].getpVoice();
			if (pVoice == IntPtr.Zero)
				QUAROTOExceptions.throw_nullpointer("Voice pointer is null");
			if (text == null)
				QUAROTOExceptions.throw_nullpointer("Input text cannot be null");

			//Create default streamer
			start(voices[0], text, speed);

			//Add voices to streamer; one that is not attached stops the started streamer
			try
			{
				for (int i = 1; i < voices.Length; i++)
					addVoice(voices[i]);
			}
			catch
			{
				stop();
				throw;
			}
		}

		/// <summary>
		/// Create QUAROTO streamer
		/// </summary>
		/// <param name="voice">Peer of NQuarotoVoice</param>
		/// <param name="text">Input text</param>
		/// <param name="speed">Voice speed to be applied to voice</param>
		public NQuarotoStreamer(NQuarotoVoice voice, string text, float speed)
		{
			m_encUTF8 = Encoding.GetEncoding("UTF-8");
			pVoice = voice.getpVoice();
			if (pVoice == IntPtr.Zero)
				QUAROTOExceptions.throw_nullpointer("Voice pointer is null");
			if (text == null)
				QUAROTOExceptions.throw_nullpointer("Input text cannot be null");

			//Create default streamer
			start(voice, text, speed);
		}
		/// <summary>
		/// Get streamer warnings
		/// </summary>
		/// <returns>Array of peers of InputWarning</returns>
		public InputWarning[] getWarnings()
		{
			List<InputWarning> warnings_list = new List<InputWarning>();
			tts_input_warning_code code = tts_input_warning_code.TTS_INPUT_WARNING_XML;
			int offset = -1, line = -1;
			string message = "null";
			IntPtr pMessage = IntPtr.Zero;
			if (pStreamer == IntPtr.Zero)
				QUAROTOExceptions.throw_runtime("Streamer not started");

			// Reads warnings one at a time until the engine returns 0. Each call refreshes offset,
			// line and message, and the message pointer is decoded as UTF-8 up to its first zero
			// byte.
			while ((code = QUAROTOCore.tts_get_input_warning(pStreamer, ref offset, ref line, ref pMessage)) != tts_input_warning_code.TTS_INPUT_WARNING_NONE)
			{
				message = QUAROTOStructs.PtrToString(pMessage, m_encUTF8);
				// The value the engine writes to byte_offset is passed on as characterOffset.
				InputWarning warning = new InputWarning((int)code, line, offset, message);
				warnings_list.Add(warning);
			}

			return warnings_list.ToArray();
		}

		/// <summary>
		/// Jump in milliseconds
		/// </summary>
		/// <param name="length">Length to jump in milliseconds</param>
		/// <returns>Return number of samples jumped</returns>
		public int jump(int length)
		{
			if (pStreamer == IntPtr.Zero)
				QUAROTOExceptions.throw_runtime("Streamer not started");

			// Zero samples jumped is treated as failure. If tts_errno then reports OK or a code
			// with no case in throw_tts_engine_exception, nothing is thrown and 0 is returned.
			int retval = QUAROTOCore.tts_streamer_jump(pStreamer, length);
			if (retval == 0)
				QUAROTOExceptions.throw_tts_engine_exception(QUAROTOCore.tts_errno(), QUAROTOCore.tts_errmsg());

			return retval;
		}

		#region IDisposable Members

		/// <summary>
		/// Stop streamer
		/// </summary>
		public void stop()
		{
			// Does nothing once stopped. pStreamer is cleared only after a successful native stop,
			// so if the stop throws, the handle stays set and a later call tries again.
			if (pStreamer != IntPtr.Zero)
			{

				int ret = QUAROTOCore.tts_streamer_stop(pStreamer);
				if (ret == 0)
					QUAROTOExceptions.throw_tts_engine_exception(QUAROTOCore.tts_errno(), QUAROTOCore.tts_errmsg());
				pStreamer = IntPtr.Zero;
			}
		}

		/// <summary>
		/// Synthesize waveform
		/// </summary>
		/// <param name="numSamples">Number of samples</param>
		/// <returns>Peer of NQuarotoWave</returns>
		public NQuarotoWave synth(int numSamples)
		{
			if (pStreamer == IntPtr.Zero)
				QUAROTOExceptions.throw_runtime("Streamer not started");

			// The engine owns the returned wave until tts_wave_delete below.
			IntPtr pWave = QUAROTOCore.tts_streamer_synth(pStreamer, numSamples);
			if (pWave == IntPtr.Zero)
			{
				// A missing wave with tts_errno at 0 is not an error, and synth returns null
				// instead of throwing.
				if (QUAROTOCore.tts_errno() != tts_status.TTS_STATUS_OK)
					QUAROTOExceptions.throw_tts_engine_exception(QUAROTOCore.tts_errno(), QUAROTOCore.tts_errmsg());
				return null;
			}

			//Parse results
			QUAROTOStructs.tts_wave ttsWave = QUAROTOStructs.PtrToTTSWave(pWave);
			// Text offsets arrive as UInt32 and are cast to int, while sample offsets widen to
			// long without loss.
			NQuarotoBoundaryMark[] boundaryMarks = new NQuarotoBoundaryMark[ttsWave.num_marks];
			for (uint i = 0; i < ttsWave.num_marks; i++)
			{
				boundaryMarks[i] = new NQuarotoBoundaryMark((int)ttsWave.marks[i].type,
					ttsWave.marks[i].name,
					(int)ttsWave.marks[i].start_text_offset,
					(int)ttsWave.marks[i].end_text_offset,
					ttsWave.marks[i].sample_offset);
			}
			// Each sample takes two bytes, so 441 samples arrive as 882 bytes and become 441
			// shorts. BlockCopy keeps the machine byte order.
			short[] samples = new short[ttsWave.samples.Length / 2];
			Buffer.BlockCopy(ttsWave.samples, 0, samples, 0, ttsWave.samples.Length);
			// By this point everything has been copied into managed arrays, so the native wave can
			// be freed right after.
			NQuarotoWave nivonaWave = new NQuarotoWave(ttsWave.sample_rate, samples, boundaryMarks);

			//Delete tts_wave structure
			QUAROTOCore.tts_wave_delete(pWave);

			return nivonaWave;
		}

		/// <summary>
		/// Synthesize waveform to raw array of samples
		/// </summary>
		/// <param name="numSamples">Number of samples</param>
		/// <returns>Array of samples</returns>
		public short[] synthSamples(int numSamples)
		{
			if (pStreamer == IntPtr.Zero)
				QUAROTOExceptions.throw_runtime("Streamer not started");

			// The buffer holds two bytes per requested sample, so 1024 samples need 2048 bytes.
			byte[] bytes = new byte[numSamples * 2];
			int retval = QUAROTOCore.tts_streamer_synth0(pStreamer, bytes, numSamples);
			// The return is the number of samples written. Zero raises ArgumentException, and a
			// negative value raises the exception mapped from tts_errno.
			if (retval == 0)
				QUAROTOExceptions.throw_illegalargument("Number of samples cannot be zero");
			if (retval < 0)
				QUAROTOExceptions.throw_tts_engine_exception(QUAROTOCore.tts_errno(), QUAROTOCore.tts_errmsg());

			short[] samples = new short[retval];
			// Only the written part is copied, so 300 of 1024 samples gives 600 bytes and a
			// 300-element result.
			Buffer.BlockCopy(bytes, 0, samples, 0, retval * 2);

			return samples;
		}
		/// <summary>
		/// Delegates to stop(), so it can throw, and a second call does nothing.
		/// </summary>
		public void Dispose()
		{
			stop();
			GC.SuppressFinalize(this);
		}

		#endregion

		private void start(NQuarotoVoice voice, string text, float speed)
		{
			if (voice == null)
				QUAROTOExceptions.throw_nullpointer("NIvonavoice cannot be null");
			if (text == null)
				QUAROTOExceptions.throw_nullpointer("Input text cannot be null");
			if (voice.getpVoice() == IntPtr.Zero)
				QUAROTOExceptions.throw_nullpointer("Voice pointer is null");
			// The text reaches the engine as UTF-8 bytes, so mark and warning offsets refer to
			// that encoding, not to string indexes.
			pStreamer = QUAROTOCore.tts_streamer_start(pVoice, m_encUTF8.GetBytesZ(text), speed);
			if (pStreamer == IntPtr.Zero)
				QUAROTOExceptions.throw_tts_engine_exception(QUAROTOCore.tts_errno(), QUAROTOCore.tts_errmsg());
		}
		private void addVoice(NQuarotoVoice voice)
		{
			if (pStreamer == IntPtr.Zero)
				QUAROTOExceptions.throw_nullpointer("tts_streamer pointer is NULL");
			// A return of 0 means the voice was not attached.
			if (QUAROTOCore.tts_streamer_add_voice(pStreamer, voice.getpVoice()) == 0)
				QUAROTOExceptions.throw_tts_engine_exception(QUAROTOCore.tts_errno(), QUAROTOCore.tts_errmsg());
		}
	}
}
