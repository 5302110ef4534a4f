using System;

namespace nivonatts
{
	/// <summary>
	/// PLS lexicon for specific voice
	/// </summary>
	public class NQuarotoPlsLexicon
	{
		private NQuarotoVoice voice;
		private int plsId;
		private IntPtr pVoice;

		/// <summary>
		/// PLS instance constructor
		/// </summary>
		/// <param name="voice">NQuarotoVoice that uses this lexicon</param>
		/// <param name="plsId">ID of the loaded lexicon</param>
		public NQuarotoPlsLexicon(NQuarotoVoice voice, int plsId)
		{
			this.voice = voice;
			this.plsId = plsId;
			// The handle is captured once, and disposing the voice later does not update it.
			pVoice = voice.getpVoice();
		}

		/// <summary>
		/// Get the NQuarotoVoice using this lexicon
		/// </summary>
		/// <returns>NQuarotoVoice</returns>
		public NQuarotoVoice getVoice()
		{
			return voice;
		}

		/// <summary>
		/// Unload PLS lexicon from voice.
		/// </summary>
		public void unload()
		{
			// The engine's return value is discarded.
			QUAROTOCore.tts_pls_unload(pVoice, plsId);
		}
	}
}
