using System;
using System.IO;

namespace RootPaApp
{
	// the service's log: RootPA.log in the folder that SetLogDir names, each entry with its time and level
	public static class Log
	{
		private static string logFile = "RootPA.log";

		public static void SetLogDir(string dir)
		{
			Directory.CreateDirectory(dir);
			logFile = Path.Combine(dir, "RootPA.log");
		}

		public static void d(string text) { write("DEBUG", text); }

		public static void e(string text) { write("ERROR", text); }

		private static void write(string level, string text)
		{
			lock (typeof(Log))
			{
				File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + level + " " + text + Environment.NewLine);
			}
		}
	}
}
