using System.Runtime.InteropServices;

namespace nivonatts
{
	/// <summary>
	/// tts_status enumeration is used as return value for most functions that return meaningful status code.
	/// </summary>
	public enum tts_status
	{
		/// <summary>
		/// Codes between TTS_STATUS_NO_ERROR and TTS_STATUS_ERROR_RESERVED_LAST are used for internal engine status codes
		/// </summary>
		TTS_STATUS_NO_ERROR = 0x00000000,
		/// <summary>
		/// Because OK is 0, each member below without a value counts on from it, so
		/// INVALID_CERTIFICATE is 1 and FORMAT_ERROR is 5. These numbers are compared with what
		/// tts_errno returns, so the order must not change.
		/// </summary>
		TTS_STATUS_OK = TTS_STATUS_NO_ERROR,
		TTS_STATUS_INVALID_CERTIFICATE,
		TTS_STATUS_CERTIFICATE_EXPIRED,
		TTS_STATUS_CERTIFICATE_LIMIT,
		TTS_STATUS_LOAD_VOICE_ERROR,
		TTS_STATUS_FORMAT_ERROR,
		/// <summary>
		/// Placeholders take 6 to 20. Nothing after them depends on their count, because
		/// RESERVED_LAST is set explicitly.
		/// </summary>
		TTS_STATUS_ERROR_RESERVED_1,
		TTS_STATUS_ERROR_RESERVED_2,
		TTS_STATUS_ERROR_RESERVED_3,
		TTS_STATUS_ERROR_RESERVED_4,
		TTS_STATUS_ERROR_RESERVED_5,
		TTS_STATUS_ERROR_RESERVED_6,
		TTS_STATUS_ERROR_RESERVED_7,
		TTS_STATUS_ERROR_RESERVED_8,
		TTS_STATUS_ERROR_RESERVED_9,
		TTS_STATUS_ERROR_RESERVED_10,
		TTS_STATUS_ERROR_RESERVED_11,
		TTS_STATUS_ERROR_RESERVED_12,
		TTS_STATUS_ERROR_RESERVED_13,
		TTS_STATUS_ERROR_RESERVED_14,
		TTS_STATUS_ERROR_RESERVED_15,
		/// <summary>
		/// The explicit value closes the internal range. The aliases below reuse codes 1 to 5 and
		/// add no new numbers.
		/// </summary>
		TTS_STATUS_ERROR_RESERVED_LAST = 0x0000FFFF,

		/// <summary>
		/// Code for signaling that certificate text doesn't pass integrity signature check (CRC or HMAC mismatch).
		/// </summary>
		TTS_STATUS_INV_CERTIFICATE = TTS_STATUS_INVALID_CERTIFICATE,

		/// <summary>
		/// Code for signaling that certificate expiration date has passed current date.
		/// </summary>
		TTS_STATUS_CER_EXPIRED = TTS_STATUS_CERTIFICATE_EXPIRED,

		/// <summary>
		/// Code for signaling that certificate usage limit has been exceeded.
		/// </summary>
		TTS_STATUS_CER_LIMIT = TTS_STATUS_CERTIFICATE_LIMIT,

		/// <summary>
		/// Code for signaling that some fatal error happened with the result of loading TTS voice from external files.
		/// </summary>
		TTS_STATUS_LOAD_VOX = TTS_STATUS_LOAD_VOICE_ERROR,

		/// <summary>
		/// Code for signaling that syntax error had been found in external dictionary file (e.g. incorrectly
		/// specified regexp, or some PLS parse/namespace error). Please refer to detailed description for
		/// tts_voice::dict structure for information about correctly formatted custom dictionaries.
		/// </summary>
		TTS_STATUS_FORMAT = TTS_STATUS_FORMAT_ERROR,

		/// <summary>
		/// Codes between TTS_STATUS_USER_ERROR_FIRST and TTS_STATUS_USER_ERROR_LAST are only returned by some methods,
		/// and are only caused by incorrect API usage or input format errors. Application might wish to catch one of
		/// more of those (e.g. TTS_STATUS_RANGE) and treat them appropriately
		/// </summary>
		TTS_STATUS_USER_ERROR_FIRST = 0x00010000,
		/// <summary>
		/// These count on from 0x00010000, so RESERVED_1 to RESERVED_4 are 0x10001 to 0x10004. They
		/// must stay, because they fix RANGE_ERROR at 0x10005.
		/// </summary>
		TTS_STATUS_USER_ERROR_RESERVED_1,
		TTS_STATUS_USER_ERROR_RESERVED_2,
		TTS_STATUS_USER_ERROR_RESERVED_3,
		TTS_STATUS_USER_ERROR_RESERVED_4,
		/// <summary>
		/// This is 0x10005, USER_ABORTED is 0x10006 and INVALID_ARGUMENT is 0x10007.
		/// </summary>
		TTS_STATUS_RANGE_ERROR,
		TTS_STATUS_USER_ABORTED,
		TTS_STATUS_INVALID_ARGUMENT,
		TTS_STATUS_USER_ERROR_RESERVED_8,
		TTS_STATUS_USER_ERROR_RESERVED_9,
		TTS_STATUS_USER_ERROR_RESERVED_10,
		TTS_STATUS_USER_ERROR_RESERVED_11,
		TTS_STATUS_USER_ERROR_RESERVED_12,
		TTS_STATUS_USER_ERROR_RESERVED_13,
		TTS_STATUS_USER_ERROR_RESERVED_14,
		TTS_STATUS_USER_ERROR_RESERVED_15,
		TTS_STATUS_USER_ERROR_LAST = 0x0001FFFF,

		/// <summary>
		/// Code for signaling that supplied out-of-bounds value to some API method
		/// </summary>
		TTS_STATUS_RANGE = TTS_STATUS_RANGE_ERROR,

		/// <summary>
		/// Code for signaling that tts_streamer::synth0() had been interrupted from another thread.
		/// Please note that the value returned from tts_streamer::synth0() method in such situation may be non-zero
		/// even if this method returns TTS_STATUS_USER_ABORTED code. If method returned TTS_STATUS_USER_ABORTED with
		/// non-zero sample count, the buffer will contain samples synthesized until the moment of interrupt, and
		/// tts_streamer object is also in valid state (it can be stopped, or its methods can be called onwards)
		/// </summary>
		TTS_STATUS_USER_ABORT = TTS_STATUS_USER_ABORTED,

		/// <summary>
		/// Code for signaling that one of supplied parameters to some API method is invalid (like NULL pointer, or
		/// incorrect legacy VIT voice index in tts_load_voice())
		/// </summary>
		TTS_STATUS_INV_ARG = TTS_STATUS_INVALID_ARGUMENT,

		/// <summary>
		/// Codes between TTS_STATUS_SYSTEM_ERROR_FIRST and TTS_STATUS_SYSTEM_ERROR_LAST usually denote out-of-memory
		/// conditions. Please note that additional crash protection is enabled in the library by default, so
		/// out-of-memory condition will not crash the process - in this case error code will be returned from one
		/// of API methods (whichever stumbles upon OOM). Reset flag tts_instance::g_crash_protection to nonzero value
		/// to disable crash protection (only recommended for engine debugging), in this case additional debug output
		/// will be generated when this error condition is met by the engine
		/// </summary>
		TTS_STATUS_SYSTEM_ERROR_FIRST = 0x00020000,
		/// <summary>
		/// Placeholders are 0x20001 to 0x2000F. TTS_STATUS_SYSTEM_ERROR below aliases only FIRST,
		/// so only 0x20000 itself has a case in throw_tts_engine_exception.
		/// </summary>
		TTS_STATUS_SYSTEM_ERROR_RESERVED_1,
		TTS_STATUS_SYSTEM_ERROR_RESERVED_2,
		TTS_STATUS_SYSTEM_ERROR_RESERVED_3,
		TTS_STATUS_SYSTEM_ERROR_RESERVED_4,
		TTS_STATUS_SYSTEM_ERROR_RESERVED_5,
		TTS_STATUS_SYSTEM_ERROR_RESERVED_6,
		TTS_STATUS_SYSTEM_ERROR_RESERVED_7,
		TTS_STATUS_SYSTEM_ERROR_RESERVED_8,
		TTS_STATUS_SYSTEM_ERROR_RESERVED_9,
		TTS_STATUS_SYSTEM_ERROR_RESERVED_10,
		TTS_STATUS_SYSTEM_ERROR_RESERVED_11,
		TTS_STATUS_SYSTEM_ERROR_RESERVED_12,
		TTS_STATUS_SYSTEM_ERROR_RESERVED_13,
		TTS_STATUS_SYSTEM_ERROR_RESERVED_14,
		TTS_STATUS_SYSTEM_ERROR_RESERVED_15,
		TTS_STATUS_SYSTEM_ERROR_LAST = 0x0002FFFF,

		/// <summary>
		/// Code for signaling a system error (usually out-of-memory condition)
		/// </summary>
		TTS_STATUS_SYSTEM_ERROR = TTS_STATUS_SYSTEM_ERROR_FIRST,

		/// <summary>
		/// Codes between TTS_STATUS_INTERNAL_ERROR_FIRST and TTS_STATUS_INTERNAL_ERROR_LAST mean some
		/// internal engine fault (possibly due to load of corrupt VOX files). These status values
		/// are returned by any API methods that cannot return check the status value
		/// returned by QuarotoTTSErrno(), and optionally log detailed message using VPIFC mechanism
		/// </summary>
		TTS_STATUS_INTERNAL_ERROR_FIRST = 0x00030000,
		/// <summary>
		/// Placeholders are 0x30001 to 0x3000F. TTS_STATUS_INTERNAL_ERROR aliases only FIRST, so
		/// only 0x30000 itself has a case in throw_tts_engine_exception.
		/// </summary>
		TTS_STATUS_INTERNAL_ERROR_RESERVED_1,
		TTS_STATUS_INTERNAL_ERROR_RESERVED_2,
		TTS_STATUS_INTERNAL_ERROR_RESERVED_3,
		TTS_STATUS_INTERNAL_ERROR_RESERVED_4,
		TTS_STATUS_INTERNAL_ERROR_RESERVED_5,
		TTS_STATUS_INTERNAL_ERROR_RESERVED_6,
		TTS_STATUS_INTERNAL_ERROR_RESERVED_7,
		TTS_STATUS_INTERNAL_ERROR_RESERVED_8,
		TTS_STATUS_INTERNAL_ERROR_RESERVED_9,
		TTS_STATUS_INTERNAL_ERROR_RESERVED_10,
		TTS_STATUS_INTERNAL_ERROR_RESERVED_11,
		TTS_STATUS_INTERNAL_ERROR_RESERVED_12,
		TTS_STATUS_INTERNAL_ERROR_RESERVED_13,
		TTS_STATUS_INTERNAL_ERROR_RESERVED_14,
		TTS_STATUS_INTERNAL_ERROR_RESERVED_15,
		TTS_STATUS_INTERNAL_ERROR_LAST = 0x0003FFFF,

		/// <summary>
		/// Code for signaling an internal engine fault
		/// </summary>
		TTS_STATUS_INTERNAL_ERROR = TTS_STATUS_INTERNAL_ERROR_FIRST,
	}

	/// <summary>
	/// tts_mark_type could be:
	/// \arg  TTS_MARK_PHONEME: phoneme - the name field will contain symbol of this phoneme. However, not all phonemes are generated to streamer mark list now.
	///                         Known phoneme names will be: i,j,1,2,P,S,Z,E,3,a,d,t,&,_,@,A,h,O,V,I,l,L,N,&N,c,^,],m,n,o,O&,,r,R,),s,S,6,t,,,T,u,U,>,V,v,0
	/// \arg  TTS_MARK_WORD: word ( as SsmlMark, see below)
	/// \arg  TTS_MARK_SENTENCE: sentence ( as SsmlMark, see below)
	/// \arg  TTS_MARK_SSML_MARK: SSML mark, will contain text value for "name" attribute for <mark name="xxx"> element from input SSML text
	/// \arg  TTS_MARK_VISEME: viseme mark, will contain one of the viseme symbols in name field, same as phonemes. Not implemented yet.
	/// </summary>
	public enum tts_mark_type
	{
		/// <summary>
		/// Values 0 to 4 are cast by number into NQuarotoBoundaryMark.Type, so both enums must keep
		/// the same order.
		/// </summary>
		TTS_MARK_PHONEME,
		TTS_MARK_WORD,
		TTS_MARK_SENTENCE,
		TTS_MARK_SSML_MARK,
		TTS_MARK_VISEME
	}
}
