using System;
using System.IO;

namespace ObriTo
{
    /// <summary>Appends timestamped lines to the main window's log file in the shared data folder.</summary>
    public static class RPCSuiteLog
    {
        private static readonly object sync = new object();

        public static void WriteLogFile(string message)
        {
            try
            {
                lock (sync)
                {
                    File.AppendAllText(Path.Combine(ObbeZa.IniFile.DataFolder, "RPCSuite.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
