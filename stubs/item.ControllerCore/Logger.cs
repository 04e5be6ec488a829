// Stand-in for the outside item.Logger library: hands the daemon's log lines on to NLog.
using System;
using NLog;

namespace item.Logger
{
	public enum LogType
	{
		Debug,
		Info,
		ReportServer,
		Warning,
		Error,
		ReportFatal
	}

	public class LogMessageEventArgs : EventArgs
	{
		public string Message { get; set; }
		public LogType EventType { get; set; }
		public Exception Exception { get; set; }
		public bool ReportToUser { get; set; }
	}

	public static class Log
	{
		private static readonly NLog.Logger Logger = LogManager.GetLogger("ControllerDaemon");

		public static void Initialize()
		{
			LogManager.Setup().LoadConfiguration(builder => builder.ForLogger().FilterMinLevel(LogLevel.Debug).WriteToFile("logs/ControllerDaemon.log"));
		}

		public static void Debug(string Message, Exception ex) { Logger.Debug(ex, Message); }
		public static void Info(string Message, Exception ex) { Logger.Info(ex, Message); }
		public static void Warn(string Message, Exception ex) { Logger.Warn(ex, Message); }
		public static void Error(string Message, Exception ex) { Logger.Error(ex, Message); }
		public static void Fatal(string Message, Exception ex) { Logger.Fatal(ex, Message); }
	}
}
