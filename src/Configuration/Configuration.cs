using System;
using System.IO;

namespace Configuration
{
    public enum DeleteMode { Delete, RecycleBin, Directory }

    /// <summary>
    /// The settings a monitor starts with (read from the settings file by XmlSerializer)
    /// </summary>
    public class StandardMonitorSettings
    {
        public bool DeleteRarFileFromListAfterUnpacking { get; set; }
        public bool UseLogging { get; set; }
        public bool UseDeveloperLog { get; set; }
        public bool PermanentDeleteFiles { get; set; }
        public bool MoveToRecycleBin { get; set; }
        public bool CustomDeleteFiles { get; set; }
        public bool UseSubFolderScan { get; set; }
        public bool UseOverWrite { get; set; }
        public string PasswordPath { get; set; }
    }

    /// <summary>
    /// Writes notes to the log file beside the program, and to the stats server when asked
    /// </summary>
    public static class ErrorLogger
    {
        public enum LogType { File, FileOnly, UnpackMonitor }

        public static readonly string LogFile = Path.GetDirectoryName(typeof(ErrorLogger).Assembly.Location) + "\\NorleTec.log";

        private static readonly object fileLock = new object();

        public static void noteError(string message, LogType type)
        {
            noteError(message, type, false);
        }

        public static void noteError(string message, LogType type, bool saveInDb)
        {
            // called from catch blocks and the monitor's thread: a note that can't be written is dropped
            try
            {
                lock (fileLock)
                {
                    File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + type + ": " + message + Environment.NewLine);
                }
                if (saveInDb)
                {
                    APIHandler.APIHandler.SaveError(message, Environment.MachineName);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
