/*
 * Wraps one log4net logger in static methods so any code can log without holding a reference.
 * Until Initialize runs, every call is silently dropped by the null-conditional instead of
 * throwing.
 */
using log4net;
using System;
namespace Lansweeper.Service.Logging {
	public static class Logger {
		private static ILog log;
		public static void Initialize()
		{
			log = LogManager.GetLogger(typeof(Logger));
		}
		public static void Debug(string message)
		{
			log?.Debug(message);
		}
		public static void Info(string message)
		{
			log?.Info(message);
		}
		public static void Warn(string message)
		{
			log?.Warn(message);
		}
		public static void Error(Exception exception)
		{
			log?.Error(exception.Message, exception);
		}
		public static void Error(string message, Exception exception)
		{
			log?.Error(message, exception);
		}
	}
}
