using System;
using System.IO;

namespace EvviBex {
	/// <summary>
	/// Appends errors to a log file. Callers log from their own catch blocks and from the database
	/// threads, so logging takes a lock and never throws.
	/// </summary>
	internal static class ErrorLogging {
		private static readonly object fileLock = new object();

		public static void LogError(string file, Exception e) {
			try {
				lock (fileLock) {
					using (StreamWriter sw = new StreamWriter(file, true)) {
						sw.WriteLine("============================================================================");
						sw.WriteLine(DateTime.Now.ToString());
						for (Exception ex = e; ex != null; ex = ex.InnerException) {
							sw.WriteLine("Error: " + ex.Message);
							sw.WriteLine("Stack: " + ex.StackTrace);
						}
					}
				}
			} catch (Exception) { }
		}
	}
}
