/*
 * Appends indented lines to one log file on the desktop. Initialize fixes the path and must run
 * first; before that, and after Uninitialize, every write and section call returns false and does
 * nothing. EnterSection and LeaveSection raise and lower the tab indent of the lines that follow.
 * Each Write opens the file, appends to it and closes it under a lock.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace RebroLinkBimRv
{
	public class ExportLogger
	{
		private class Dummy
		{
		}

		private static bool initialized;

		private static int sectionLevel;

		private static string logFilePath;

		private static object lockObject;

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool Initialize(string logFileName)
		{
			string logFilePathBase = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
			DateTime now = DateTime.Now;
			// The file name holds logFileName twice, around the time of the call to the minute, so
			// a run in a new minute starts a new file; the folder is not created here and must
			// already exist.
			logFilePathBase = logFilePathBase + "\\Revitプロジェクト出力ログ\\" + logFileName + " - " + now.ToString("MM月dd日HH時mm分_");
			logFilePath = logFilePathBase + logFileName + ".log";
			lockObject = new Dummy();
			initialized = true;
			sectionLevel = 0;
			return true;
		}

		public static void Uninitialize()
		{
			logFilePath = null;
			initialized = false;
			sectionLevel = 0;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool EnterSection()
		{
			if (initialized)
			{
				sectionLevel++;
				return true;
			}
			return false;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool LeaveSection()
		{
			if (initialized)
			{
				sectionLevel--;
				return true;
			}
			return false;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool WriteLine(string text)
		{
			return Write(text, true);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool Write(string text, [MarshalAs(UnmanagedType.U1)] bool isWrap)
		{
			if (initialized)
			{
				Monitor.Enter(lockObject);
				// The lock is released and the file closed even when opening or writing it fails.
				StreamWriter streamWriter = null;
				try
				{
					streamWriter = new StreamWriter(logFilePath, append: true, Encoding.UTF8);
					string line = "";
					int tabCount = 0;
					// A level of zero or below adds no tabs.
					if (0 < sectionLevel)
					{
						do
						{
							line += "\t";
							tabCount++;
						}
						while (tabCount < sectionLevel);
					}
					line += text;
					if (isWrap)
					{
						line += "\r\n";
					}
					streamWriter.Write(line);
				}
				finally
				{
					streamWriter?.Dispose();
					Monitor.Exit(lockObject);
				}
				return true;
			}
			return false;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool Write(string text)
		{
			return Write(text, false);
		}
	}
}
