using System;
using System.Text;
using System.Runtime.InteropServices;

namespace nivonatts
{
	/// <summary>
	/// QUAROTO exceptions
	/// </summary>
	class QUAROTOExceptions
	{
		/// <summary>
		/// Each helper always throws, but the compiler cannot see that, so callers still need a
		/// return or an assignment on every path after calling them.
		/// </summary>
		public static void throw_runtime(string message)
		{
			throw new Exception(message);
		}
		public static void throw_nullpointer(string message)
		{
			// Null arguments and unset handles are reported as NullReferenceException, not
			// ArgumentNullException.
			throw new NullReferenceException(message);
		}
		public static void throw_outofmemory(string message)
		{
			throw new OutOfMemoryException(message);
		}
		public static void throw_illegalargument(string message)
		{
			throw new ArgumentException(message);
		}

		/// <summary>
		/// The message is read before the switch and is null when tts_errmsg returns no pointer.
		/// Only the exact codes below throw. TTS_STATUS_OK and any unlisted code, reserved ones
		/// included, return normally and the caller carries on.
		/// </summary>
		public static void throw_tts_engine_exception(tts_status status, IntPtr msg)
		{
			Encoding enc = Encoding.GetEncoding("UTF-8");
			string message = QUAROTOStructs.PtrToString(msg, enc);

			switch (status)
			{
				case tts_status.TTS_STATUS_OK: break;
				case tts_status.TTS_STATUS_INVALID_CERTIFICATE:
					throw new InvalidCertificateException(message);
				case tts_status.TTS_STATUS_CERTIFICATE_EXPIRED:
					throw new CertificateExpiredException(message);
				case tts_status.TTS_STATUS_CERTIFICATE_LIMIT:
					throw new CertificateLimitException(message);
				case tts_status.TTS_STATUS_LOAD_VOICE_ERROR:
					throw new VoiceLoadException(message);
				case tts_status.TTS_STATUS_FORMAT_ERROR:
					throw new FormatException(message);
				case tts_status.TTS_STATUS_RANGE_ERROR:
					throw new RangeException(message);
				case tts_status.TTS_STATUS_USER_ABORTED:
					throw new UserAbortedException(message);
				case tts_status.TTS_STATUS_INVALID_ARGUMENT:
					throw new ArgumentException(message);
				// This case matches only 0x20000, and the internal case below matches only
				// 0x30000. Other codes in those ranges match no case.
				case tts_status.TTS_STATUS_SYSTEM_ERROR:
					throw new SystemException(message);
				case tts_status.TTS_STATUS_INTERNAL_ERROR:
					throw new InternalException(message);
			}
		}
	}

	/// <summary>
	/// Strings go to the engine as C strings: their bytes followed by one zero character of the
	/// same encoding.
	/// </summary>
	internal static class QUAROTOEncoding
	{
		public static byte[] GetBytesZ(this Encoding enc, string s)
		{
			byte[] bytes = enc.GetBytes(s);
			Array.Resize(ref bytes, bytes.Length + enc.GetByteCount("\0"));
			return bytes;
		}
	}

	/// <summary>
	/// QUAROTO structures
	/// </summary>
	///
	class QUAROTOStructs
	{
		/// <summary>
		/// Opaque to managed code. PtrToTTSInstance reads just one pointer-sized field from where
		/// the handle points.
		/// </summary>
		public struct tts_instance
		{
			IntPtr internals;
		}

		/// <summary>
		/// A managed mirror filled field by field by PtrToTTSVoice rather than marshalled directly.
		/// Its strings are copies.
		/// </summary>
		public struct tts_voice
		{
			public tts_instance tts;
			public tts_voice_lib voice;
			public string vox_name;
			public Int32 sample_rate;
			public IntPtr dict;
			public IntPtr voice_feats;
			public IntPtr voice_specific;
		}

		public struct tts_voice_lib
		{
			public string name;
			public string language;
			public string lang_codes;
			public string gender;
			public string lector;
			public string version;
			public string vox_internals;
			public string vox_data;

			/// <summary>
			/// This field has no counterpart in tts_voice_lib_core, so PtrToTTSVoice leaves it
			/// null.
			/// </summary>
			public string lector_ascii;
		}

		public struct tts_wave
		{
			public int sample_rate;    /* sample rate of synthesized audio waveform data */
			public UInt32 num_samples;   /* number of synthesized audio waveform data samples */
			public Byte[] samples;       /* audio waveform data the size of (num_samples * 2) in bytes */
			public UInt32 num_marks;     /* number of synthesized boundary marks (phonemes, words or sentences), 0 where the engine's count is the time offset sentinel 0xffffffff */
			public tts_marks[] marks;    /* array of synthesized marks the size of (num_marks * sizeof(tts_wave_mark) in bytes */

			private IntPtr data;            /* pointer to vendor-specific data, if any. NULL in this implementation */

			public struct tts_marks
			{
				public tts_mark_type type;        /* one of the tts_mark_type values */

				public string name;          /* pointer to the segment name (currently phoneme symbol only), when type is TTS_MARK_SENTENCE or TTS_MARK_WORD, contains pointer to speech segment text start */
				public UInt32 start_text_offset; /* starting text offset (in bytes, reference starts at 0) */
				public UInt32 end_text_offset;   /* ending text offset (in bytes, reference start at 0) */
				public UInt32 sample_offset;     /* start offset (number of audio data samples from beginning), the first offset is always 0 */
			}
		}

		public struct tts_certificate
		{
			IntPtr internals;
		}

		public struct tts_dict_entry
		{
			public string rule;
			public string change_with;
			public IntPtr rule_data;
			public IntPtr extra;
			public string dict_id;
		}

		/// <summary>
		///  convert IntPtr to a structure data
		/// </summary>

		public static tts_instance PtrToTTSInstance(IntPtr p)
		{
			return (tts_instance)Marshal.PtrToStructure(p, typeof(tts_instance));
		}

		public static tts_certificate PtrToTTSCertificate(IntPtr p)
		{
			return (tts_certificate)Marshal.PtrToStructure(p, typeof(tts_certificate));
		}

		/// <summary>
		/// Copies bytes up to the first zero byte. A null pointer gives null, an empty string gives
		/// an empty array, and the data must be zero-terminated. This suits UTF-8 but not UTF-16,
		/// where "A" would stop after one byte.
		/// </summary>
		public unsafe static byte[] PtrToByte(IntPtr p)
		{
			if (p == IntPtr.Zero) return null;
			byte[] outBytes;
			byte* sb = (byte*)p.ToPointer();
			int i = 0;
			while (sb[i] != 0) i++; //First we have to know the size
			outBytes = new byte[i];
			for (int j = 0; j < i; j++)
				outBytes[j] = sb[j];
			return outBytes;
		}

		public static string PtrToString(IntPtr p, Encoding enc)
		{
			byte[] bytes = PtrToByte(p);
			if (bytes == null) return null;
			return enc.GetString(bytes);
		}

		public unsafe static tts_wave PtrToTTSWave(IntPtr p)
		{
			Encoding enc = Encoding.GetEncoding("UTF-8");
			QUAROTOCoreStructs.tts_wave_core wave_core = (QUAROTOCoreStructs.tts_wave_core)Marshal.PtrToStructure(p, typeof(QUAROTOCoreStructs.tts_wave_core));
			tts_wave wave = new tts_wave();
			wave.sample_rate = wave_core.sample_rate;
			wave.num_samples = wave_core.num_samples;
			// The all-ones sentinel says a time offset mark was used; it counts no marks in the array.
			wave.num_marks = wave_core.num_marks == 0xffffffff ? 0 : wave_core.num_marks;

			//Copy samples
			int samples_len = (int)wave_core.num_samples * 2;
			// The byte count is num_samples times two, so 16000 samples give 32000 bytes. They are
			// copied out so that the native wave can be deleted afterwards.
			byte* samples = (byte*)wave_core.samples.ToPointer();
			wave.samples = new byte[samples_len];
			for (int i = 0; i < samples_len; i++)
				wave.samples[i] = samples[i];

			//Copy marks
			wave.marks = new tts_wave.tts_marks[wave.num_marks];
			for (int i = 0; i < wave.num_marks; i++)
			{
				// Typed pointer arithmetic advances by sizeof(tts_mark_core), so mark 3 is read at
				// marks + 3 * sizeof. That struct must match the native mark layout exactly.
				IntPtr currentMark = (IntPtr)((QUAROTOCoreStructs.tts_wave_core.tts_mark_core*)wave_core.marks.ToPointer() + i);
				QUAROTOCoreStructs.tts_wave_core.tts_mark_core mark_core = (QUAROTOCoreStructs.tts_wave_core.tts_mark_core)Marshal.PtrToStructure(currentMark, typeof(QUAROTOCoreStructs.tts_wave_core.tts_mark_core));
				wave.marks[i].type = mark_core.type;
				// Names are decoded as UTF-8, and a null name pointer gives null.
				wave.marks[i].name = PtrToString(mark_core.name, enc);
				wave.marks[i].start_text_offset = mark_core.start_text_offset;
				wave.marks[i].end_text_offset = mark_core.end_text_offset;
				wave.marks[i].sample_offset = mark_core.sample_offset;
			}

			return wave;
		}

		public static tts_voice PtrToTTSVoice(IntPtr p)
		{
			Encoding enc = Encoding.GetEncoding("UTF-8");
			tts_voice voice = new tts_voice();
			QUAROTOCoreStructs.tts_voice_core voice_core = (QUAROTOCoreStructs.tts_voice_core)Marshal.PtrToStructure(p, typeof(QUAROTOCoreStructs.tts_voice_core));
			// voice_core.tts and voice_core.voice are dereferenced unchecked, so both must be
			// non-zero.
			voice.tts = PtrToTTSInstance(voice_core.tts);

			QUAROTOCoreStructs.tts_voice_lib_core voice_lib_core = (QUAROTOCoreStructs.tts_voice_lib_core)Marshal.PtrToStructure(voice_core.voice, typeof(QUAROTOCoreStructs.tts_voice_lib_core));

			voice.voice.name = PtrToString(voice_lib_core.name, enc);
			voice.voice.language = PtrToString(voice_lib_core.language, enc);
			voice.voice.lang_codes = PtrToString(voice_lib_core.lang_codes, enc);
			voice.voice.gender = PtrToString(voice_lib_core.gender, enc);
			voice.voice.lector = PtrToString(voice_lib_core.lector, enc);
			voice.voice.version = PtrToString(voice_lib_core.version, enc);
			voice.voice.vox_internals = PtrToString(voice_lib_core.vox_internals, enc);
			voice.voice.vox_data = PtrToString(voice_lib_core.vox_data, enc);

			voice.vox_name = enc.GetString(PtrToByte(voice_core.vox_name));
			voice.sample_rate = voice_core.sample_rate;
			voice.voice_feats = voice_core.voice_feats;
			voice.voice_specific = voice_core.voice_specific;
			voice.dict = voice_core.dict;

			return voice;
		}
	}

	/// <summary>
	/// These structs are read with Marshal.PtrToStructure using the default sequential layout, so
	/// field order and types must match the native structs exactly. IntPtr follows the process
	/// pointer size.
	/// </summary>
	internal class QUAROTOCoreStructs
	{
		public struct tts_voice_core
		{
			public IntPtr tts;  /* pointer to tts_instance structure */
			public IntPtr voice;  /* pointer to one of loaded VIT voice indices */
			public IntPtr vox_name;  /* pointer to loaded voice VOX name */
			public int sample_rate;
			public IntPtr dict;  /* pointer to local dictionary contained in this voice object */
			public IntPtr voice_feats;  /* currently unused (kept for binary compatibility), always NULL */
			public IntPtr voice_specific;  /* vendor-specific data, always NULL in this implementation */
		}

		public struct tts_voice_lib_core
		{
			public IntPtr name;
			public IntPtr language;
			public IntPtr lang_codes;
			public IntPtr gender;
			public IntPtr lector;
			public IntPtr version;
			public IntPtr vox_internals;
			public IntPtr vox_data;
		}

		public struct tts_wave_core
		{
			public int sample_rate;    /* sample rate of synthesized audio waveform data */
			public UInt32 num_samples;	 /* number of synthesized audio waveform data samples */
			public IntPtr samples;       /* audio waveform data the size of (num_samples * 2) in bytes */
			/// <summary>
			/// This field sits between two pointers, so on 64-bit the marshaller pads after it to
			/// keep marks aligned, as a C compiler would.
			/// </summary>
			public UInt32 num_marks;     /* number of synthesized boundary marks (phonemes, words or sentences), 0xffffffff indicates time offset boundary mark was used*/
			public IntPtr marks;         /* array of synthesized marks the size of (num_marks * sizeof(tts_wave_mark) in bytes */
			private IntPtr data;         /* pointer to vendor-specific data, if any. NULL in this implementation */

			public struct tts_mark_core
			{
				public tts_mark_type type;        /* one of the tts_mark_type values */
				public IntPtr name;          /* pointer to the segment name (currently phoneme symbol only), when type is TTS_MARK_SENTENCE or TTS_MARK_WORD, contains pointer to speech segment text start */
				public UInt32 start_text_offset; /* starting text offset (in bytes, reference starts at 0) */
				public UInt32 end_text_offset;   /* ending text offset (in bytes, reference start at 0) */
				public UInt32 sample_offset;     /* start offset (number of audio data samples from beginning), the first offset is always 0 */
			}
		}

		public struct tts_streamer_core
		{
			public UInt32 voice_ptr;
			private UInt32 data;         /* pointer to vendor-specific data, if any. NULL in this implementation */
		}

		public struct tts_dict_entry_core
		{
			/// <summary>
			/// This is UTF-16 text, matching the Encoding.Unicode encoding that dictInsert uses.
			/// </summary>
			public IntPtr rule;			 /* regex to match, null-terminated UTF16 string */
			public IntPtr change_with;
			public IntPtr rule_data;	 /* instance of tts_dict_rule object */
			public IntPtr extra;		 /* It may contain additional text for its custom lexicon. */
		}
	}
}
