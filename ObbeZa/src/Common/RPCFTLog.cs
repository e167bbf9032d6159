using System;
using System.IO;

namespace ObbeZa
{
    /// <summary>Log of the file-transfer window, in the shared data folder; safe from any thread.</summary>
    public static class RPCFTLog
    {
        private static readonly object sync = new object();

        public static void WriteLogFile(string message)
        {
            try
            {
                lock (sync)
                {
                    File.AppendAllText(Path.Combine(IniFile.DataFolder, "RPCFT.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + System.Threading.Thread.CurrentThread.ManagedThreadId + "] " + message + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
