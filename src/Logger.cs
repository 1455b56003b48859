/*
 * Writes timestamped, level-tagged lines to a log file under the user data directory, and
 * optionally to the console, with all state held in static fields shared by the whole process. The
 * first message that passes the level filter opens the file, after shifting older copies to .1, .2
 * and .3. The file is rolled over the same way once the counted characters pass the size cap.
 * SetLogFileName closes the current writer so that the next message reopens the file under the new
 * name. ReloadLoggingLevel and the environment variables set the threshold and the flushing.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace NUtility
{
	public class Logger
	{
		static StreamWriter writer;
		static bool initialised=false;
		static bool doConsoleOutput=false;
		static string logFileName = @"logs\NPVR.log";
		static bool disableLogging=false;
		static bool forceFlush = false;
		static int logLength = 0;
		/// <summary>
		/// Cap on counted characters before rollover; each line counts its text length plus two for
		/// the line terminator, so a 98-character line adds 100.
		/// </summary>
		const int maxLogLength = 1000 * 1000 * 4;
		static int loggingLevel = LEVEL_DEBUG;
		static string locker = "lock";
		static bool verbose = false;

		/// <summary>
		/// Higher numbers are more severe; a message is written only when its level is at least
		/// loggingLevel.
		/// </summary>
		const int LEVEL_VERBOSE=0;
		const int LEVEL_DEBUG=1;
		const int LEVEL_INFO=2;
		const int LEVEL_WARN=3;
		const int LEVEL_ERROR=4;
		const int LEVEL_NONE=5;

		private Logger()
		{
		}

		public static void AutoFlush()
		{
			forceFlush=true;
		}

		public static void SetLogFileName(string name)
		{
			SetLogFileName(name, false);
		}

		public static void SetLogFileName(string name, bool ignoreSettings)
		{
			Logger.logFileName=name;

			// Either environment variable turns on flushing after every line; the verbose one also
			// makes ReloadLoggingLevel force the verbose level and lets Verbose() write.
			if (Environment.GetEnvironmentVariable("NEXTPVR_VERBOSE") == "true")
			{
				verbose=true;
				forceFlush=true;
			}
			if (Environment.GetEnvironmentVariable("NEXTPVR_FLUSH") == "true")
			{
				forceFlush=true;
			}

			if (!Directory.Exists(SettingsHelper.GetInstance().GetUserDataDirectory() + "logs"))
			{
				Directory.CreateDirectory(SettingsHelper.GetInstance().GetUserDataDirectory() + "logs");
			}

			try
			{
				// Checked again inside the lock so that two callers cannot both close the writer;
				// WriteMessage then reopens the file, with rotation, on its next call.
				if (initialised)
				{
					lock(locker)
					{
						if (initialised)
						{
							try
							{
								writer.Close();
							}
							catch (Exception)
							{
							}

							writer=null;
							initialised=false;
						}
					}
				}
			}
			catch (Exception)
			{
			}
		}

		public static void ReloadLoggingLevel()
		{
			int oldLoggingLevel = loggingLevel;
			// A setting value that matches no case leaves the previous level in place.
			switch (SettingsHelper.GetInstance().GetSetting("/Settings/General/LogLevel", "DEBUG")) 
			{
				case "VERBOSE": 
					loggingLevel = LEVEL_VERBOSE; 
					forceFlush = true;
					break;
				case "DEBUG": 
					loggingLevel = LEVEL_DEBUG; 
					break;
				case "INFO": 
					loggingLevel = LEVEL_INFO; 
					break;
				case "WARN": 
					loggingLevel = LEVEL_WARN; 
					break;
				case "ERROR": 
					loggingLevel = LEVEL_ERROR; 
					break;
				case "NONE": 
					loggingLevel = LEVEL_NONE; 
					break;
			}
			if (verbose)
			{
				loggingLevel = LEVEL_VERBOSE;
			}

			// Logs only when the level changes, and at INFO, so the notice itself is dropped when
			// the new level is WARN or higher.
			if (oldLoggingLevel != loggingLevel)
			{
				Info("Logging level now: " + SettingsHelper.GetInstance().GetSetting("/Settings/General/LogLevel", "DEBUG"));
			}
		}

		public static void EnableConsoleOutput()
		{
			doConsoleOutput=true;
		}

		public static void DisableConsoleOutput()
		{
			doConsoleOutput=false;
		}

		public static void DisableLogging()
		{
			disableLogging=true;
		}

		public static void EnableLogging()
		{
			disableLogging=false;
		}

		public static bool LoggingEnabled()
		{
			return !disableLogging;
		}

		private static void WriteMessage(int msgLevel, string level, string message)
		{
			if (disableLogging)
				return;

			// Example: with loggingLevel at INFO (2), Debug (1) returns here while Warn (3)
			// continues.
			if (msgLevel < Logger.loggingLevel)
			{
				return;
			}

			try
			{
				if (!initialised)
					{
						lock (locker)
					{
							if (!initialised)
					{
						initialised=true;

						try
						{
							// initialised is already true before this early return, so no writer
							// is opened and later messages skip the file and go only to the
							// console.
							if (AppDomain.CurrentDomain.FriendlyName.ToLower().Contains("vhost"))
								return;
							// Backslashes in the configured name become the platform separator, so
							// the default relative path also works outside Windows.
							string logFileNamePath = SettingsHelper.GetInstance().GetUserDataDirectory()+
								logFileName.Replace('\\',Path.DirectorySeparatorChar);
							
							try {File.Delete(logFileNamePath+".3");} catch (Exception) {}
							try {File.Move(logFileNamePath+".2",logFileNamePath+".3");} catch (Exception) {}
							try {File.Move(logFileNamePath+".1",logFileNamePath+".2");} catch (Exception) {}
							try {File.Move(logFileNamePath,logFileNamePath+".1");} catch (Exception) {}

							writer=File.CreateText(logFileNamePath);
							writer.WriteLine("[...startup]");
						}
						catch (Exception)
						{
							// ignore at this point
						}
					}
					}
				}

				if (writer != null)
				{
					DateTime date = DateTime.Now;
					// Line layout: the date and time to milliseconds, a tab, the level and the
					// managed thread id in brackets, a tab, then the message.
					string fulltext=date.ToString("yyyy-MM-dd HH:mm:ss") + "." + date.Millisecond.ToString("000") + "\t[" + level + "][" + Thread.CurrentThread.ManagedThreadId.ToString() + "]\t" + message;

					logLength=logLength+fulltext.Length+2;
					if (logLength > maxLogLength)
					{
						lock (locker)
						{
							// Rechecked under the lock so that only one thread performs the
							// rollover; logLength is reset to zero once the new file is created.
							if (logLength > maxLogLength)
							{
								writer.Close();

								string logFileNamePath = SettingsHelper.GetInstance().GetUserDataDirectory()+
									logFileName.Replace('\\',Path.DirectorySeparatorChar);
								
								try 
								{
									if (File.Exists(logFileNamePath+".3"))
									{
										File.Delete(logFileNamePath+".3");
									}
								}
								catch (Exception e)
								{
									Console.WriteLine(e.Message);
								}
								try 
								{
									if (File.Exists(logFileNamePath+".2"))
									{
										File.Move(logFileNamePath+".2",logFileNamePath+".3");
									}
								}
								catch (Exception e)
								{
									Console.WriteLine(e.Message);
								}
								try
								{
									if (File.Exists(logFileNamePath+".1"))
									{
										File.Move(logFileNamePath+".1",logFileNamePath+".2");
									}
								}
								catch (Exception e)
								{
									Console.WriteLine(e.Message);
								}
								try
								{
									File.Move(logFileNamePath,logFileNamePath+".1");
								}
								catch (Exception e)
								{
									Console.WriteLine(e.Message);
								}
								writer=File.CreateText(logFileNamePath);
								writer.WriteLine("[...rollover]");
								logLength=0;
							}
						}
					}
					lock (locker)
					{
						writer.WriteLine(fulltext);
						// Error lines are flushed at once even without forced flushing, so they
						// reach disk if the process then stops.
						if (forceFlush || msgLevel == LEVEL_ERROR)
						{
							writer.Flush();
						}
					}
				}

				if (doConsoleOutput)
				{
					if (msgLevel == LEVEL_ERROR)
					{
						Console.ForegroundColor = ConsoleColor.Red;
						Console.WriteLine("[" + Thread.CurrentThread.ManagedThreadId.ToString() + "] " + message);
						Console.ForegroundColor = ConsoleColor.White;
					}
					else if (msgLevel == LEVEL_INFO)
					{
						Console.ForegroundColor = ConsoleColor.Green;
						Console.WriteLine("[" + Thread.CurrentThread.ManagedThreadId.ToString() + "] " + message);
						Console.ForegroundColor = ConsoleColor.White;
					}
					else
					{
						Console.WriteLine("[" + Thread.CurrentThread.ManagedThreadId.ToString() + "] " + message);
					}
				}
			}
			catch (Exception)
			{
			}
		}

		public static void Flush()
		{
			try
			{
				// Logged before the lock is taken, so this line is itself included in the flush; a
				// missing writer throws and the exception is swallowed.
				Info("Flushing logs");
				lock (locker)
				{
					writer.Flush();
				}
			}
			catch (Exception)
			{
			}
		}

		public static void Debug(string message)
		{
			WriteMessage(LEVEL_DEBUG, "DEBUG", message);
		}

		public static void Info(string message)
		{
			WriteMessage(LEVEL_INFO, "INFO", message);
		}

		public static void Warn(string message)
		{
			WriteMessage(LEVEL_WARN, "WARN", message);
		}

		public static void Error(string message)
		{
			WriteMessage(LEVEL_ERROR, "ERROR", message);
		}

		public static void Verbose(string message)
		{
			// Verbose lines need the verbose flag, not just the verbose level; choosing VERBOSE in
			// settings alone does not make them appear.
			if (verbose)
			{
				WriteMessage(LEVEL_VERBOSE, "VERBOSE", message);
			}
		}

		public static bool VerboseEnabled()
		{
			return verbose;
		}

		public static void EnableVerboseLogging()
		{
			verbose=true;
			forceFlush=true;
			loggingLevel=LEVEL_VERBOSE;
			WriteMessage(LEVEL_INFO, "INFO", "Verbose logging now enabled");
		}
	}
}
