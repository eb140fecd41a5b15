/*
 * Appends timestamped, level-tagged lines to a text file and rotates the file once it passes a
 * size limit by copying it to a time-stamped name and deleting it; entries can also be mirrored
 * into the Windows Application event log.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace Logging
{
	public class Logger
	{
		private string fileName;
		private int byteSize;
		private LogType logLvl;
		
		public LogType LogLvl
		{
			set{logLvl = value;}
			get{return logLvl;}
		}
		
		private bool eventLog = false;
		
		public bool EvtLog
		{
			set{eventLog = value;}
			get{return eventLog;}
		}

		private string appName = "";

		public string AppName
		{
			set{appName = value;}
			get{return appName;}
		}
		
		public Logger(string baseFileName, int baseByteSize)
		{
			try
			{
				fileName = baseFileName;
				// checked turns an overflow into an exception. For example, 5 gives 5,242,880
				// bytes, while 2048 or more overflows and is caught below. That leaves byteSize at
				// 0, so any non-empty existing file then exceeds the limit.
				byteSize = checked(baseByteSize * 1024 * 1024);	// Convert MBytes to Bytes
				
				FileInfo logInfo = new FileInfo(fileName);
				if(File.Exists(fileName))
				{
					if (logInfo.Length > byteSize)
					{
						// The timestamp goes four characters before the end, ahead of an extension
						// like ".log", giving "app_D_M_YYYY H_M_S.log" with unpadded numbers. If a
						// copy with the same second already exists, File.Copy throws and the
						// original is kept.
						File.Copy(fileName, 
							baseFileName.Insert(
							fileName.Length-4, 
							"_" + System.DateTime.Now.Day + 
							"_" + System.DateTime.Now.Month + 
							"_" + System.DateTime.Now.Year + 
							" " + System.DateTime.Now.Hour +
							"_" + System.DateTime.Now.Minute +
							"_" + System.DateTime.Now.Second
							)
							);
						File.Delete(fileName);
					}
				}
			}
			catch (Exception ex)
			{
				Debug.WriteLine(ex.Message);
			}
		}

		public Logger(string baseFileName, int baseByteSize, bool baseEventLog, string baseAppName):this(baseFileName, baseByteSize)
		{
			eventLog = baseEventLog;
			appName = baseAppName;
		}
		
		/// <summary>
		/// Repeats the size check before every write, so rotation also happens while running;
		/// returns false if the rotation or the append throws.
		/// </summary>
		private bool WriteToLog(String Message, LogType logType)
		{
			try
			{
				FileInfo logInfo = new FileInfo(fileName);
				if(File.Exists(fileName))
				{
					if (logInfo.Length > byteSize)
					{
						File.Copy(fileName, 
							fileName.Insert(
							fileName.Length-4, 
							"_" + System.DateTime.Now.Day + 
							"_" + System.DateTime.Now.Month + 
							"_" + System.DateTime.Now.Year + 
							" " + System.DateTime.Now.Hour +
							"_" + System.DateTime.Now.Minute +
							"_" + System.DateTime.Now.Second
							)
						);
						File.Delete(fileName);
					}
				}
				string[] logTypes = "INFO:WARNING:ERROR:FATAL".Split(':');
				StreamWriter log = File.AppendText(fileName);
				// The label is chosen by the numeric value of LogType, so its members must map to
				// 0 through 3 in this order.
				try{log.WriteLine(System.DateTime.Now + "\t" + logTypes[(int)logType] + "::\t" + Message);}
				finally{if(log!=null)log.Dispose();}
				return true;
			}
			catch(Exception ex)
			{
				Debug.WriteLine(ex.Message);
				return false;
			}
		}
		
		public bool Info(String Message)
		{
			// A message is written only when its level is at or above LogLvl. Filtered messages
			// still return true, and the result reflects the file write alone, not the event log.
			if(logLvl <= LogType.INFO)
			{
				if(eventLog)
				{
					WriteToEventLog(appName, Message, System.Diagnostics.EventLogEntryType.Information);
				}
				return WriteToLog(Message, LogType.INFO);
			}
			else
				return true;
		}

		public bool Warn(String Message)
		{
			if(logLvl <= LogType.WARNING)
			{
				if(eventLog)
				{
					WriteToEventLog(appName, Message, System.Diagnostics.EventLogEntryType.Warning);
				}
				return WriteToLog(Message, LogType.WARNING);
			}
			else
				return true;
		}
		
		public bool Error(String Message)
		{
			if(logLvl <= LogType.ERROR)
			{
				if(eventLog)
				{
					WriteToEventLog(appName, Message, System.Diagnostics.EventLogEntryType.Error);
				}
				return WriteToLog(Message, LogType.ERROR);
			}
			else
				return true;
		}

		public bool Fatal(String Message)
		{
			if(logLvl <= LogType.FATAL)
			{
				if(eventLog)
				{
					// EventLogEntryType has no fatal level, so fatal entries use Error.
					WriteToEventLog(appName, Message, System.Diagnostics.EventLogEntryType.Error);
				}
				return WriteToLog(Message, LogType.FATAL);
			}
			else
				return true;
		}

		private void WriteToEventLog(string Source, string Message, System.Diagnostics.EventLogEntryType EntryType)
		{
			try
			{
				// Creating a source registers it under the Application log and normally needs
				// administrative rights; any failure is only written to debug output.
				if(!System.Diagnostics.EventLog.SourceExists(Source))
				{
					System.Diagnostics.EventLog.CreateEventSource(Source, "Application");
				}

				System.Diagnostics.EventLog.WriteEntry(Source, Message, EntryType);
			}
			catch(Exception ex)
			{
				Debug.WriteLine(ex.Message);
			}
		}
	}
}
