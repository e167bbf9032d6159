using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using WebSocketClient;
using WebSocketClient_Con2;

namespace ObbeZa
{
    /// <summary>
    /// Runs one upload to the host: expands the chosen items into the folders and files to send,
    /// works out the total size for the progress, creates the CFTSubSet that talks to the host,
    /// and ends the transfer on the window (status line, buttons, remote listing). A resume after
    /// a reconnection and an abort of the running upload also go through here.
    /// </summary>
    public class CFileTransfer
    {
        private readonly Browser m_owner;
        private CFTSubSet m_subSet;
        private Thread m_uploadThread;
        private Stopwatch m_stopwatch = new Stopwatch();

        public CFileTransfer(Browser owner)
        {
            m_owner = owner;
        }

        /// <summary>Upload from the left pane's folder into the right pane's folder.</summary>
        public void DoUpload(CArchiveList list, Socket handler, RPCWebSocketClient webSock, bool showProgress)
        {
            RunUpload(list, handler, webSock, showProgress, ft_type.RPC_FT_UPLOAD);
        }

        /// <summary>Upload of files dropped on the remote session; the host chooses the destination.</summary>
        public void DoUploadForDragAndDrop(CArchiveList list, Socket handler, RPCWebSocketClient webSock, bool showProgress)
        {
            RunUpload(list, handler, webSock, showProgress, ft_type.RPC_FT_DRAG_AND_DROP_UPLOAD);
        }

        /// <summary>Upload of files copied here and pasted on the remote computer; the host chooses the destination.</summary>
        public void DoUploadForCopyAndPaste(CArchiveList list, Socket handler, RPCWebSocketClient webSock, bool showProgress)
        {
            RunUpload(list, handler, webSock, showProgress, ft_type.RPC_FT_C_AND_P_UPLOAD);
        }

        /// <summary>
        /// Called once the connection is back after a failure: the upload that waits in its retry
        /// loop gets the new connection objects and goes on, resuming the interrupted file.
        /// </summary>
        public void ResumeV2h(Socket handler, RPCWebSocketClient webSock, RPCWebSocketClient_Con2 webSock2)
        {
            RPCFTLog.WriteLogFile("ResumeV2h: upload continues on the new connection");
            if (m_subSet != null)
            {
                m_subSet.UpdateSocketAfterReconnection(handler, webSock, webSock2);
            }
            m_owner.startresumefunctionality = true;
        }

        /// <summary>Ends the thread that runs the upload; the window is set back by that thread's cleanup.</summary>
        public void AbortThread()
        {
            Thread uploadThread = m_uploadThread;
            if (uploadThread != null && uploadThread.IsAlive && uploadThread != Thread.CurrentThread)
            {
                RPCFTLog.WriteLogFile("Aborting the upload thread");
                uploadThread.Abort();
            }
        }

        private void RunUpload(CArchiveList list, Socket handler, RPCWebSocketClient webSock, bool showProgress, ft_type type)
        {
            m_uploadThread = Thread.CurrentThread;
            bool launchMode = type != ft_type.RPC_FT_UPLOAD;
            bool completed = false;
            try
            {
                string sourceRoot;
                string destRoot;
                if (launchMode)
                {
                    sourceRoot = CommonParentFolder(list);
                    destRoot = string.Empty;
                }
                else
                {
                    sourceRoot = RPCConstants.LeftSourcePath.TrimEnd('\\');
                    destRoot = RPCConstants.RightSourcePath;
                }

                long totalSize = 0;
                int fileCount = 0;
                List<string> ftList = ExpandList(list, ref totalSize, ref fileCount);
                RPCFTLog.WriteLogFile("Upload of " + fileCount + " file(s), " + totalSize + " bytes, from " + sourceRoot + " to " + destRoot);

                // Chunks on a direct TCP connection are encrypted; without the shared key nothing
                // can be sent.
                if ((App.connType == Constants.CLIENT_CONN_TCP || App.connType == Constants.AGENT_CONN_TCP) && !new AESEncryptionTool().KeyAvailable())
                {
                    App.abortFT = true;
                    m_owner.UpdateProgress("Unable to transfer file: the encryption key of the direct connection is missing in the settings");
                    m_owner.UpdateDnDnCnPErrorMessage("Unable to copy file.Try again.");
                    return;
                }

                m_owner.startresumefunctionality = true;
                m_stopwatch.Reset();
                FTProgress progress = m_owner.BeginV2HTransfer(totalSize, fileCount, showProgress && !launchMode);

                m_subSet = new CFTSubSet(m_owner, ref m_stopwatch, sourceRoot, destRoot, type, ref ftList, handler, webSock, progress);
                if (type == ft_type.RPC_FT_DRAG_AND_DROP_UPLOAD)
                {
                    m_subSet.DoUploadForDragAndDrop();
                }
                else if (type == ft_type.RPC_FT_C_AND_P_UPLOAD)
                {
                    m_subSet.DoUploadForCopyAndPaste();
                }
                else
                {
                    m_subSet.DoUpload();
                }
                ReportResult();
                completed = true;
            }
            catch (Exception ex) when (!launchMode && !(ex is ThreadAbortException))
            {
                // The drag-and-drop and copy-and-paste callers close their window on an exception;
                // an upload from the buttons reports it and gives the window back.
                RPCFTLog.WriteLogFile("Exception in upload: " + ex.ToString());
                App.abortFT = true;
                m_owner.UpdateProgress("File transfer aborted");
            }
            finally
            {
                m_stopwatch.Stop();
                if (!launchMode)
                {
                    m_owner.EndV2HTransfer();
                }
            }

            if (launchMode && completed)
            {
                if (!App.abortFT && !App.stopFT && !App.H2VStop && !App.abortInsufficientSpace)
                {
                    m_owner.EndOfDragAndDrop();
                }
                else
                {
                    m_owner.UpdateDnDnCnPErrorMessage(App.stopFT || App.H2VStop ? "File transfer stopped" : "Unable to copy file.Try again.");
                    m_owner.CloseAfterDragAndDrop();
                }
            }
        }

        /// <summary>The last status line of an upload, unless the steps before have set one already.</summary>
        private void ReportResult()
        {
            if (App.V2HDestPerIssue || App.abortInsufficientSpace)
            {
                // DoUpload has shown the permission message, get_upload_list_ack the space one.
                return;
            }
            if (App.stopFT || App.H2VStop)
            {
                m_owner.UpdateProgress("File transfer stopped");
            }
            else if (App.abortFT)
            {
                // The retry limit has put "Unable to transfer file. Try again." on the status line.
                RPCFTLog.WriteLogFile("Upload aborted");
            }
            else if (App.V2HReadFailure || App.V2HPartialTransferFailure)
            {
                m_owner.UpdateProgress("One or more file(s) didn't transfer sucessfully");
            }
            else if (m_owner.bOverrideCancelled)
            {
                m_owner.UpdateProgress("Skipped File transfer");
            }
            else
            {
                m_owner.UpdateProgress("File transfer successfully completed");
            }
        }

        /// <summary>
        /// The folders and files to send, each folder ("\" at the end) before its contents, and
        /// the total size and number of the files. Unreadable folders are left out and counted as
        /// a read failure.
        /// </summary>
        private static List<string> ExpandList(CArchiveList list, ref long totalSize, ref int fileCount)
        {
            List<string> ftList = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string entry in list)
            {
                if (entry.EndsWith("\\"))
                {
                    AddFolder(entry.TrimEnd('\\'), ftList, seen, ref totalSize, ref fileCount);
                }
                else if (File.Exists(entry))
                {
                    AddFile(entry, ftList, seen, ref totalSize, ref fileCount);
                }
                else
                {
                    RPCFTLog.WriteLogFile("Upload item not found: " + entry);
                    App.V2HReadFailure = true;
                }
            }
            return ftList;
        }

        private static void AddFile(string path, List<string> ftList, HashSet<string> seen, ref long totalSize, ref int fileCount)
        {
            if (seen.Add(path))
            {
                ftList.Add(path);
                totalSize += new FileInfo(path).Length;
                fileCount++;
            }
        }

        private static void AddFolder(string folder, List<string> ftList, HashSet<string> seen, ref long totalSize, ref int fileCount)
        {
            if (!seen.Add(folder + "\\"))
            {
                return;
            }
            ftList.Add(folder + "\\");
            try
            {
                foreach (string file in Directory.GetFiles(folder))
                {
                    AddFile(file, ftList, seen, ref totalSize, ref fileCount);
                }
                foreach (string subFolder in Directory.GetDirectories(folder))
                {
                    // Junctions and links are not followed, so a link back to a parent folder
                    // cannot make the walk endless.
                    if ((File.GetAttributes(subFolder) & FileAttributes.ReparsePoint) == 0)
                    {
                        AddFolder(subFolder, ftList, seen, ref totalSize, ref fileCount);
                    }
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
            {
                RPCFTLog.WriteLogFile("Unable to read folder " + folder + " : " + ex.Message);
                App.V2HReadFailure = true;
            }
        }

        /// <summary>
        /// The folder that holds every item of a dropped or pasted list, without "\" at the end;
        /// the host places the items by their path below it.
        /// </summary>
        private static string CommonParentFolder(CArchiveList list)
        {
            string common = null;
            foreach (string entry in list)
            {
                string parent = Path.GetDirectoryName(entry.TrimEnd('\\')) ?? string.Empty;
                if (common == null)
                {
                    common = parent;
                    continue;
                }
                while (common.Length > 0 && !(parent.Equals(common, StringComparison.OrdinalIgnoreCase) ||
                    parent.StartsWith(common.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)))
                {
                    common = Path.GetDirectoryName(common) ?? string.Empty;
                }
            }
            return (common ?? string.Empty).TrimEnd('\\');
        }
    }
}
