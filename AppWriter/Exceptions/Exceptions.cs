using System;

namespace AppWriter.Exceptions
{
	/// <summary>
	/// The server refused the session id and could not extend it: the user must sign in again.
	/// </summary>
	public class InvalidSessionIdException : Exception
	{
		public InvalidSessionIdException() : base("USER_SID_INVALID") { }
	}

	/// <summary>
	/// A call that needs the services server was made while there is no connection.
	/// </summary>
	public class NoInternetConnectionException : Exception
	{
		public NoInternetConnectionException() : base("No internet connection") { }
	}
}

namespace AppWriter.TTS
{
	/// <summary>
	/// Speech synthesis failed; the message is the server's error code.
	/// </summary>
	public class TTSException : Exception
	{
		public TTSException(string message) : base(message) { }
	}

	public class TextLengthExceededTTSException : TTSException
	{
		public TextLengthExceededTTSException(string message) : base(message) { }
	}
}
