using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace ObbeZa
{
    /// <summary>
    /// Client end of the named pipe of the program that launched the window. The only message
    /// is "105|network break down" (the connection to the remote computer was lost). A launcher
    /// that does not listen is not an error: the message is then only logged.
    /// </summary>
    public class PipeClient
    {
        private const int ConnectTimeout = 2000;

        private readonly string pipeName;
        private readonly object sync = new object();

        public PipeClient(string pipeName)
        {
            this.pipeName = pipeName;
        }

        /// <summary>Sends one UTF-8 line to the launcher's pipe.</summary>
        public void WriteMessage(string message)
        {
            lock (sync)
            {
                try
                {
                    using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                    {
                        pipe.Connect(ConnectTimeout);
                        byte[] bytes = Encoding.UTF8.GetBytes(message + "\n");
                        pipe.Write(bytes, 0, bytes.Length);
                        pipe.Flush();
                    }
                }
                catch (Exception ex) when (ex is TimeoutException || ex is IOException || ex is UnauthorizedAccessException)
                {
                    RPCFTLog.WriteLogFile("Launcher pipe " + pipeName + " not reachable, message [" + message + "]: " + ex.Message);
                }
            }
        }
    }
}
