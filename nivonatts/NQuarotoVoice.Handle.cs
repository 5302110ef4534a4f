using System;
using System.IO;
using System.Text;

namespace nivonatts
{
	/// <summary>
	/// TTS Voice object
	/// 
	/// NQuarotoVoice represents a TTS voice that has been loaded into memory from external files.
	/// To conserve memory, applications should destroy voices that are not being used.
	/// </summary>
	public partial class NQuarotoVoice : IDisposable
	{
		private IntPtr pInstance;
		private IntPtr pVoice;
		private QUAROTOStructs.tts_voice m_ttsVoice;

		private string m_pLang;
		private string m_pLangCodes;
		private string m_pGender;
		private string m_pLector;
		private string m_pVersion;
		private string m_pVoxRevision;

		private Encoding m_encUTF8;

		/// <summary>
		/// Voice constructor
		/// </summary>
		/// <param name="instance">QUAROTO instance</param>
		/// <param name="filename">Voice library</param>
		public NQuarotoVoice(NQuarotoInstance instance, string filename)
		{
			pInstance = instance.getInstance();
			if (pInstance == IntPtr.Zero)
				QUAROTOExceptions.throw_nullpointer("Instance hasn't been initialized");

			m_encUTF8 = Encoding.GetEncoding("UTF-8");
			// The working directory at construction time is passed as the library path, so the
			// result depends on the process directory at that moment.
			string path = Directory.GetCurrentDirectory();
			pVoice = QUAROTOCore.tts_load_voice(instance.getInstance(), m_encUTF8.GetBytesZ(path), m_encUTF8.GetBytesZ(filename));

			if (pVoice == IntPtr.Zero)
				QUAROTOExceptions.throw_tts_engine_exception(QUAROTOCore.tts_errno(), QUAROTOCore.tts_errmsg());

			// The voice description is copied into managed strings once, here. The m_p fields do
			// not follow later native changes.
			m_ttsVoice = QUAROTOStructs.PtrToTTSVoice(pVoice);

			//Set voice parameters
			m_pLang = m_ttsVoice.voice.language;
			m_pLangCodes = m_ttsVoice.voice.lang_codes;
			m_pGender = m_ttsVoice.voice.gender;
			m_pLector = m_ttsVoice.voice.lector;
			m_pVersion = m_ttsVoice.voice.version;
			m_pVoxRevision = m_ttsVoice.voice.vox_internals;
		}

		/// <summary>
		/// Retrieve description of a parameter associated with the voice.
		/// </summary>
		/// <param name="command">is a “SPACE” separated list of commands and settings.</param>
		/// <param name="val">is an input (and possibly output) value of the parameter.</param>
		/// <returns>The return value is negative on error and nonnegative on success. If the command cannot be satisfied,
		/// the “input status” is changed to NIVONA_TTS_STATUS_INV_CMD but the return value remains non-negative.</returns>
		public int voiceParam(string command, ref IntPtr val)
		{
			// The command is encoded as UTF-16, unlike the UTF-8 file names elsewhere in this
			// class. A negative return throws, and a nonnegative return passes through even when
			// the command was not satisfied.
			int retval = QUAROTOCore.tts_voice_param(pVoice, Encoding.Unicode.GetBytesZ(command), ref val);
			if (retval < 0)
				QUAROTOExceptions.throw_tts_engine_exception(QUAROTOCore.tts_errno(), QUAROTOCore.tts_errmsg());

			return retval;
		}

		/// <summary>
		/// Delete all dict entries in a voice object.
		/// </summary>
		public void dictCleanup()
		{
			// The native call returns no status, so nothing is checked here.
			QUAROTOCore.tts_dict_cleanup(pVoice);
		}

		/// <summary>
		/// Insert new rule into custom dictionary.
		/// </summary>
		/// <param name="rule">pattern to match</param>
		/// <param name="changeWith">replacement to make to the Speech Text</param>
		/// <param name="index">position in custom dictionary array. A value of 0 is the first entry</param>
		public void dictInsert(string rule, string changeWith, int index)
		{
			// Rule and replacement are sent as UTF-16, matching the rule text described in
			// tts_dict_entry_core. A return of 0 means the entry was not inserted.
			int retval = QUAROTOCore.tts_dict_insert(pVoice, Encoding.Unicode.GetBytesZ(rule), Encoding.Unicode.GetBytesZ(changeWith), index);
			if (retval == 0)
				QUAROTOExceptions.throw_tts_engine_exception(QUAROTOCore.tts_errno(), QUAROTOCore.tts_errmsg());
		}

		/// <summary>
		/// Save custom dictionary to external file from the voice.
		/// </summary>
		/// <param name="filename">path to dictionary file</param>
		/// <param name="dictId">the ID of the custom dictionary</param>
		public void dictSave(string filename, string dictId)
		{
			int retval = QUAROTOCore.tts_dict_save(pVoice, m_encUTF8.GetBytesZ(filename), m_encUTF8.GetBytesZ(dictId));
			if (retval == 0)
				QUAROTOExceptions.throw_tts_engine_exception(QUAROTOCore.tts_errno(), QUAROTOCore.tts_errmsg());
		}

		/// <summary>
		/// Retrieve the number of dict entries in a voice's custom dictionary
		/// </summary>
		/// <returns>The number of entries or a negative integer on error.</returns>
		public int dictnumEntries()
		{
			// Zero is a valid count for an empty dictionary, and only negative values throw.
			int retval = QUAROTOCore.tts_dict_num_entries(pVoice);
			if (retval < 0)
				QUAROTOExceptions.throw_tts_engine_exception(QUAROTOCore.tts_errno(), QUAROTOCore.tts_errmsg());

			return retval;
		}

		/// <summary>
		/// Get peer of tts_voice
		/// </summary>
		/// <returns></returns>
		public IntPtr getpVoice()
		{
			return pVoice;
		}

		#region IDisposable Members

		public void Dispose()
		{
			// A second call is a no-op. The handle is cleared only after a successful unload, so a
			// failed unload leaves it set for a retry.
			if (pVoice != IntPtr.Zero)
			{
				int ret = QUAROTOCore.tts_unload_voice(pVoice);
				if (ret == 0)
					QUAROTOExceptions.throw_tts_engine_exception(QUAROTOCore.tts_errno(), QUAROTOCore.tts_errmsg());
				pVoice = IntPtr.Zero;
				GC.SuppressFinalize(this);
			}
		}

		#endregion
	}
}
