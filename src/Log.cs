/*
 * Forwards log lines to the callback passed to Initialize, adding an optional time of day and a
 * fixed prefix; while no callback is set, lines are dropped.
 */
using System;

namespace Intel.Tools {
	public static class Log {
		private static LogCallback callback;
		private static string prefix;
		private static bool timestamp;

		public static void Initialize(LogCallback callback, string prefix, bool timestamp)
		{
			Log.callback = callback;
			Log.prefix = prefix;
			Log.timestamp = timestamp;
		}

		public static void WriteLine(string message)
		{
			// The time is joined straight to the prefix, so any separator has to come from the
			// prefix.
			callback?.Invoke((timestamp ? DateTime.Now.ToString("HH:mm:ss.fff") : "") + prefix + message);
		}

		public static void WriteLine(string format, params object[] args)
		{
			WriteLine(string.Format(format, args));
		}

		public static void WriteException(Exception exception)
		{
			WriteException(exception.ToString());
		}

		public static void WriteException(string message)
		{
			WriteLine("ERROR: " + message);
		}
	}
}
