using System;
using System.Diagnostics;

namespace AppWriter.Helpers
{
	public class LogEventArgs : EventArgs
	{
		public string Message { get; }

		public LogEventArgs(string message)
		{
			Message = message;
		}
	}

	/// <summary>
	/// The program's log: every entry goes to the trace output and to OnLogEntryAdded, which the log
	/// window shows.
	/// </summary>
	public static class Logger
	{
		public static event EventHandler<LogEventArgs> OnLogEntryAdded;

		public static void Log(string message)
		{
			var entry = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message;
			Trace.WriteLine(entry);
			OnLogEntryAdded?.Invoke(null, new LogEventArgs(entry));
		}

		public static void LogExeption(Exception exception, string message)
		{
			Log(message + ": " + exception);
		}

		public static void LogUnexpected(string message)
		{
			Log("Unexpected: " + message);
		}
	}
}
