using System;

namespace nivonatts
{
	/// <summary>
	/// Boundary mark structure containing boundary infromation
	/// </summary>
	public class NQuarotoBoundaryMark
	{
		/// <summary>
		/// Mark type enumerator
		/// \arg  BOUNDARY_MARK_PHONEME: phoneme - the name field will contain symbol of this phoneme. However, not all phonemes are generated to streamer mark list now
		/// \arg  BOUNDARY_MARK_WORD: word ( as SsmlMark, see below)
		/// \arg  BOUNDARY_MARK_SENTENCE: sentence ( as SsmlMark, see below)
		/// \arg  BOUNDARY_MARK_SSML_MARK: SSML mark, will contain text value for "name" attribute for <mark name="xxx"> element from input SSML text
		/// \arg  BOUNDARY_MARK_VISEME: viseme mark, will contain one of the viseme symbols in name field, same as phonemes. Not implemented yet.
		/// </summary>
		public enum Type
		{
			/// <summary>
			/// Values are cast by number from tts_mark_type, so the order must stay the same as
			/// there.
			/// </summary>
			PHONEME,
			WORD,
			SENTENCE,
			SSML_MARK,
			VISEME
		}

		private Type type;
		private string name;
		private int startTextOffset, endTextOffset;
		private long sampleOffset;

		/// <summary>
		/// NQuarotoBoundaryMark constructor
		/// </summary>
		/// <param name="type">type of the mark </param>
		/// <param name="name">value of the mark</param>
		/// <param name="startTextOffset">start text of the mark</param>
		/// <param name="endTextOffset">end text of the mark</param>
		/// <param name="sampleOffset">sample offset of the mark</param>
		public NQuarotoBoundaryMark(int type, string name, int startTextOffset, int endTextOffset, long sampleOffset)
		{
			// C# enum casts do not check range, so an unknown engine value is stored as an unnamed
			// Type.
			this.type = (Type)type;
			this.name = name;
			this.startTextOffset = startTextOffset;
			this.endTextOffset = endTextOffset;
			this.sampleOffset = sampleOffset;
		}

		/// <summary>
		/// Gets boundary mark's ending text position in bytes.
		/// </summary>
		/// <returns>ending text position in bytes.</returns>
		public int getEndTextOffset()
		{
			return endTextOffset;
		}

		/// <summary>
		/// Get boundary mark's name
		/// </summary>
		/// <returns>string which contains phoneme or viseme symbol</returns>
		public string getName()
		{
			return name;
		}

		/// <summary>
		/// Gets boundary mark's position (in audio data samples).
		/// </summary>
		/// <returns>sample offset in samples</returns>
		public long getSampleOffset()
		{
			return sampleOffset;
		}

		/// <summary>
		/// Gets boundary mark's start text position in bytes.
		/// For example boundary mark "one" of speech text "I told you one. Our speech-to-text can speak about 1.2 thousands messages per second." 
		/// between numbers "told you one." and "our speech" would return 12 ( number of characters between "I" and "o")
		/// </summary>
		/// <returns>start text position in bytes.</returns>
		public int getStartTextOffset()
		{
			// Offsets count bytes of the UTF-8 text given to the streamer, not string characters.
			// In "café x" the x is character 5 but byte 6.
			return startTextOffset;
		}

		/// <summary>
		/// Gets boundary mark type
		/// </summary>
		/// <returns>boundary mark type</returns>
		public Type getType()
		{
			return type;
		}
	}

	public class InputWarning
	{
		/// <summary>
		/// This enum has the same order and numbers as tts_input_warning_code, from which values are
		/// cast by number; 0 is the engine's "no warning", which never reaches an InputWarning.
		/// </summary>
		public enum Type
		{
			UNSUPPORTED_ALPHABET = 1,
			UNSUPPORTED_LANG,
			UNSUPPORTED_LEXICON,
			UNSUPPORTED_VERSION,
			ATTR_MISSING,
			ATTR_INVALID,
			SSML_STRUCTURE,
			XML,
			FETCH_FAILED,
			INVALID_URI,
			LOOKUP_IGNORED,
			UNSUPPORTED_AUDIO,
			UNSUPPORTED_VOICE
		}
		private Type type;
		private int line, characterOffset;
		private string message;

		public InputWarning(int type, int line, int characterOffset, string message)
		{
			this.type = (Type)type;
			this.line = line;
			this.characterOffset = characterOffset;
			this.message = message;
		}
		public int getCharacterOffset()
		{
			return characterOffset;
		}
		public int getLine()
		{
			return line;
		}
		public string getMessage()
		{
			return message;
		}
		public Type getType()
		{
			return type;
		}
	}

	/// <summary>
	/// Represents a dictionary entry for the custom dict.
	/// </summary>
	public class DictEntry
	{
		private string pattern;
		private string substitution;

		public DictEntry(string pattern, string substitution)
		{
			this.pattern = pattern;
			this.substitution = substitution;
		}

		/// <summary>
		/// Retrieves the pattern to match.
		/// </summary>
		/// <returns>the pattern to match</returns>
		public string getPattern()
		{
			return pattern;
		}
		/// <summary>
		/// Retrieves the replacement to make to the Speech Text.
		/// </summary>
		/// <returns> the Text replacement.</returns>
		public string getSubstitution()
		{
			return substitution;
		}

		/// <summary>
		/// Sets the pattern to match.
		/// </summary>
		/// <param name="pattern">the pattern to match</param>
		public void setPattern(string pattern)
		{
			this.pattern = pattern;
		}
		/// <summary>
		/// Sets the Speech Text.
		/// </summary>
		/// <param name="substitution">the Speech Text</param>
		public void setSubstitution(string substitution)
		{
			this.substitution = substitution;
		}
	}

	public class FetchRequest
	{
		private int maxage, maxstale;
		private float timeout;
		private string originalUri, baseUri, absoluteUri;

		public FetchRequest(int maxage, int maxstale, float timeout, string originalUri, string baseUri, string absoluteUri)
		{
			this.maxage = maxage;
			this.maxstale = maxstale;
			this.timeout = timeout;
			this.originalUri = originalUri;
			this.baseUri = baseUri;
			this.absoluteUri = absoluteUri;
		}

		public int getMaxage()
		{
			return maxage;
		}

		public int getMaxstale()
		{
			return maxstale;
		}

		public float getTimeout()
		{
			return timeout;
		}

		public string getOriginalUri()
		{
			return originalUri;
		}

		public string getBaseUri()
		{
			return baseUri;
		}

		public string getAbsoluteUri()
		{
			return absoluteUri;
		}
	}

	public class FetchResponse
	{
		private byte[] data;
		private string mimeType;
		private bool useDefault;

		public FetchResponse(byte[] data, string mimeType)
		{
			this.data = data;
			this.mimeType = mimeType;
			useDefault = false;
		}

		/// <summary>
		/// data and mimeType stay null, and only useDefault carries the choice.
		/// </summary>
		public FetchResponse(bool useDefault)
		{
			this.data = null;
			this.useDefault = useDefault;
		}

		private byte[] getData()
		{
			return data;
		}

		private bool isUseDefault()
		{
			return useDefault;
		}

		private string getMimeType()
		{
			return mimeType;
		}
	}

}
