using System;

namespace nivonatts
{
	/// <summary>
	/// Exceptions for the engine's failure codes; QUAROTOExceptions.throw_tts_engine_exception maps
	/// each tts_status to one of them, with the engine's message.
	/// </summary>
	public class InvalidCertificateException : Exception { public InvalidCertificateException(string message) : base(message) { } }
	public class CertificateExpiredException : Exception { public CertificateExpiredException(string message) : base(message) { } }
	public class CertificateLimitException : Exception { public CertificateLimitException(string message) : base(message) { } }
	public class VoiceLoadException : Exception { public VoiceLoadException(string message) : base(message) { } }
	public class RangeException : Exception { public RangeException(string message) : base(message) { } }
	public class UserAbortedException : Exception { public UserAbortedException(string message) : base(message) { } }
	public class InternalException : Exception { public InternalException(string message) : base(message) { } }
}
