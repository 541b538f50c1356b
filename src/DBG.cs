using System;
using System.IO;

namespace OneClickRestore
{
	/// <summary>
	/// The program's log: each line goes to the file named by AddListener, with its time and level.
	/// </summary>
	public class DBG
	{
		private static string mLogFile = null;
		private static bool bPrintHeader = false;
		private static bool bHeaderPrinted = false;
		private static object mLock = new object();

		public static void AddListener(string file)
		{
			lock (mLock)
			{
				mLogFile = Path.GetFullPath(file);
				bHeaderPrinted = false;
			}
		}

		/// <summary>
		/// Prints the file name and date as the first line of the file, and again whenever logging
		/// restarts.
		/// </summary>
		public static bool PrintHeader
		{
			get { return bPrintHeader; }
			set { bPrintHeader = value; }
		}

		public static void INFO(string msg)		{ Write("INFO", msg); }
		public static void WARNING(string msg)	{ Write("WARNING", msg); }
		public static void ERROR(string msg)	{ Write("ERROR", msg); }
		public static void VERBOSE(string msg)	{ Write("VERBOSE", msg); }

		private static void Write(string level, string msg)
		{
			lock (mLock)
			{
				if (mLogFile == null)
					return;
				try
				{
					using (StreamWriter w = File.AppendText(mLogFile))
					{
						if (bPrintHeader && !bHeaderPrinted)
							w.WriteLine("===== " + Path.GetFileName(mLogFile) + " " + DateTime.Now.ToString("F") + " =====");
						bHeaderPrinted = true;
						w.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + level + " " + msg);
					}
				}
				catch
				{
					// The log never stops the program.
				}
			}
		}
	}
}
