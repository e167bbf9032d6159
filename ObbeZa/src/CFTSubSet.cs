/*
 * Sends viewer-side files and folders to a remote host in three modes: a plain upload, copy and
 * paste, and drag and drop. Each Do method sends a one-byte request, announces the paths with a
 * send_upload_list_info_to_host method, and reads the host's verdict through get_upload_list_ack
 * into excludedFileList and skipFileListV2H. It then walks the list in upload_data or
 * upload_dataForDragAndDrop. Folders are sent as remote folder-creation requests. Each file goes
 * through upload_file, which streams it in chunks through StartFileTransfer, or after a break
 * resumes from a host-given offset in InitiateResumeBackupV2H. Large multi-file plain uploads
 * split the size-sorted list between this thread (con 0) and a second STA thread (con 1), which
 * share _bufferSize, m_stopwatch, V2HFileDict and the per-stream size and date fields.
 */
using System.Windows.Controls;

using System.Printing;
using System.Windows;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Net.Sockets;
using System.Globalization;
using System;
using WebSocketClient;
using WebSocketClient_Con2;
using System.Security.Cryptography;
using System.Linq;
using System.Timers;

using System.IO;


using System.Collections.Generic;
using System.Management;

using System.Text;
using System.Windows.Threading;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Diagnostics.Eventing.Reader;

namespace ObbeZa
{
    internal class CFTSubSet : CFTBase
    {
        /// <summary>
        /// Raw socket from the second constructor or UpdateSocketAfterReconnection. The transfer
        /// steps send through SocketCommunication.GetInstance. ExecuteWithDelay closes this socket
        /// on each retry, and SendCallbackAsync replaces it.
        /// </summary>
        Socket m_sock = null;
        /// <summary>
        /// WebSocket client that the second constructor stores only when sock is null.
        /// ExecuteWithDelay closes it when it gives up after its last retry.
        /// </summary>
        RPCWebSocketClient m_WebSock = null;
        /// <summary>
        /// Second WebSocket client, set through UpdateSocketAfterReconnection. The parallel branch
        /// of upload_data tests BInstance.webSock2, not this field.
        /// </summary>
        RPCWebSocketClient_Con2 m_WebSock2 = null;
        public AESEncryptionTool encryptTool = new ObbeZa.AESEncryptionTool();
        public CompressionHelper compressTool = new CompressionHelper();

        /// <summary>
        /// Size of the file StartFileTransfer last began on stream 0; m_Size_Con2 holds the same
        /// for stream 1. On a retry, upload_file compares it with the file's current length, so a
        /// file that grew or shrank is sent again from the start.
        /// </summary>
        public long m_Size;
        public long m_Size_Con2;

        /// <summary>
        /// Browser window that receives progress text, status, dialogs and the resume and
        /// reconnection flags. The upload methods use it without a null test, so it must be set
        /// through the second constructor before any Do method runs.
        /// </summary>
        Browser BInstance;

        /// <summary>
        /// Progress sink reached only through ProgressBarStatusChangedcallback. It is the optional
        /// last argument of the second constructor, and the first constructor leaves it null.
        /// </summary>
        FTProgress ftp;

        /// <summary>
        /// Files the host reported as already present but with a different size or last-write time,
        /// or whose local details could not be read. The key is the path as the host sent it after
        /// WindowsPath. upload_data asks before overwriting these.
        /// </summary>
        private Dictionary<string, bool> excludedFileList = new Dictionary<string, bool>();
        /// <summary>
        /// Files the host reported with the same size and last-write text as the local file.
        /// upload_data skips them unless the user chooses to replace them.
        /// </summary>
        private Dictionary<string, bool> skipFileListV2H = new Dictionary<string, bool>();

        /// <summary>
        /// Stopwatch shared with the caller. StartFileTransfer starts and stops it around each
        /// file, and its Elapsed value feeds the progress rate. Both upload threads use this one
        /// object.
        /// </summary>
        private System.Diagnostics.Stopwatch m_stopwatch;

        /// <summary>
        /// Chunk size in bytes for file reads. It is 51,200 (50 KiB) by default and 153,600 (150
        /// KiB) for a single large file, as chosen in upload_data. Every resume sets it back to 50
        /// KiB. The chunk senders pause 1 ms per chunk when it equals 153,600.
        /// </summary>
        private int _bufferSize = 1024 * 50;

        // Upper bound for a length-prefixed text field (path or date) received from the host:
        // the longest Windows path (32767 UTF-16 units) at up to 3 UTF-8 bytes each.
        private const int MaxReceivedFieldLength = 32767 * 3;

        /// <summary>
        /// Holds the caller's list itself, because the constructors store the reference they
        /// receive. So Reverse in the walks and RemoveBackedUpFileFromInputList change the caller's
        /// list too.
        /// </summary>
        private List<string> m_ftList = new List<string>();

        /// <summary>
        /// Maps a path to its position in the list the current walk uses, so that a resume can move
        /// the walk to the file the host names. The walks first add source paths with their index
        /// in the reversed list. upload_data then rebuilds it with destination paths keyed to
        /// sorted positions.
        /// </summary>
        private Dictionary<string, int> V2HFileDict = new Dictionary<string, int>();

        // How the loop that a resume may move walks its list: 0 for upload_dataForDragAndDrop
        // (downward over m_ftList), else the step of upload_data's upward walk over the
        // size-sorted list (1, or 2 when two streams share it).
        private int m_nResumeStep = 0;

        /// <summary>
        /// Last-write time, as invariant MM/dd/yyyy HH:mm:ss text, of the file last started on
        /// stream 0; m_strLMD_Con2 is for stream 1. It pairs with m_Size for the unchanged-file
        /// test on resume.
        /// </summary>
        public string m_strLMD = string.Empty;
        public string m_strLMD_Con2 = string.Empty;

        /// <summary>
        /// Builds a list-only instance: it records the paths, roots and command type, but no
        /// Browser, connection, stopwatch or progress sink.
        /// </summary>
        public CFTSubSet(string strSource_parent_path, string strDest_parent_path, ft_type nCommandType, ref List<string> ftList)
        {
            this.m_strSource_parent_path = strSource_parent_path;
            this.m_strDest_parent_path = strDest_parent_path;
            this.m_nCommandType = nCommandType;
            // This empties the field's fresh initial list, which the next lines replace with the
            // caller's list. The caller's list is not cleared.
            m_ftList.Clear();
            V2HFileDict = new Dictionary<string, int>();
            this.m_ftList = ftList;
        }

        /// <summary>
        /// Builds the instance the upload methods need. When both sock and WebSock are given, only
        /// sock is kept. The stopwatch reference is copied once, so a later reassignment of the
        /// caller's variable is not seen here.
        /// </summary>
        public CFTSubSet(Browser BrowserInstance, ref Stopwatch stopwatch, string strSource_parent_path, string strDest_parent_path, ft_type nCommandType, ref List<string> ftList, Socket sock = null, RPCWebSocketClient WebSock = null, FTProgress ftp = null)
        {
            this.BInstance = BrowserInstance;
            this.m_strSource_parent_path = strSource_parent_path;
            this.m_strDest_parent_path = strDest_parent_path;
            this.m_nCommandType = nCommandType;
            if (m_ftList != null)
            {
                m_ftList.Clear();
            }
            V2HFileDict = new Dictionary<string, int>();
            this.m_ftList = ftList;
            if (sock != null)
            {
                m_sock = sock;
            }
            else if (WebSock != null)
            {
                m_WebSock = WebSock;
            }
            m_stopwatch = stopwatch;
            this.ftp = ftp;
        }
        
        /// <summary>
        /// Swaps in the connections opened after a reconnect. All three fields are overwritten, so
        /// a null argument clears the stored connection.
        /// </summary>
        public void UpdateSocketAfterReconnection(Socket sock, RPCWebSocketClient WebSock, RPCWebSocketClient_Con2 WebSock2)
        {
            m_sock = sock;
            m_WebSock = WebSock;
            m_WebSock2 = WebSock2;
        }

        /// <summary>
        /// Runs a plain upload. The request byte, the announced list and the host acknowledgement
        /// are retried as one unit on socket failures. After that, upload_data runs unless a stop,
        /// abort, space or permission flag is set. Each retry starts a new exchange from the
        /// request byte.
        /// </summary>
        public void DoUpload()
        {
            // Marks the session as viewer to host before anything is sent. upload_data clears it
            // if a remote folder cannot be created.
            Browser.ViewerToHost = true;
            bool Retry = false;
            int nRetryCount = 0;
            do
            {
                try
                {
                    BInstance.UpdateProgress("Acquiring file details...");
                    // Entries from an earlier attempt are dropped before the list is sent again.
                    // get_upload_list_ack also clears the list when ack 18 arrives.
                    excludedFileList.Clear();
                    //1.send request command
                    byte[] cmd = new byte[1];
                    cmd[0] = (byte)BrowserConstants.ft_commands.RPC_FT_CMD_UPLOAD_REQ;
                    SocketCommunication.GetInstance.Send(cmd, 1);
                    // send_upload_list_info_to_host returns 1 normally, 0 after a stop and -1 on a
                    // host write-permission error. Any value but 1 ends the loop without reading
                    // an acknowledgement, and the flags tested after the loop decide what follows.
                    if (send_upload_list_info_to_host() == 1)
                    {
                        get_upload_list_ack();
                    }
                    else
                    {
                        break;
                    }
                    // Reaching this point means the exchange completed, so the loop ends. The
                    // failure handlers set Retry through ExecuteWithDelay.
                    Retry = false;
                    nRetryCount = 0;
                }
                catch (System.Net.Sockets.SocketException socketException)
                {
                    // The network-break message goes to the client pipe only on the first failure
                    // of a plain, non-suite transfer, so a run of retries does not repeat it.
                    if (!App.dragAndDrop && !App.CopyAndPaste && !App.H2VCopyAndPaste && !App.suiteLaunch && nRetryCount == 0)
                    {
                        BInstance.ClientPipe.WriteMessage("105|network break down");
                        RPCFTLog.WriteLogFile("network break down....." + socketException.ToString());
                    }
                    // Marks the connection as down for the Browser. The status text is shown only
                    // on the first failure.
                    BInstance.Connectionestablished = false;
                    if (nRetryCount == 0)
                    {
                        BInstance.UpdateConnectionStatus("Connection failed. Retrying..");
                    }
                    bool isSocketConnected = SocketCommunication.GetInstance.CheckIfConnected();
                    RPCFTLog.WriteLogFile("exception: " + socketException.ToString());
                    if (App.TestingLogEnable)
                    {
                        RPCFTLog.WriteLogFile("suiteLaunch: " + App.suiteLaunch.ToString() + " IsReconnecting: " + App.SuiteReconnect.ToString() + " SocketConnected: " + isSocketConnected.ToString());
                    }
                    // In a suite launch, a reconnection thread starts when no reconnect is in
                    // progress and the socket is down. An existing thread is replaced only after
                    // it has finished, so this code never starts a second one while the first is
                    // alive.
                    if (App.suiteLaunch && !App.SuiteReconnect && !isSocketConnected)
                    {
                        if (BInstance.SuiteReconnectionThread == null)
                        {
                            RPCFTLog.WriteLogFile("Suite Reconnection...");
                            BInstance.SuiteReconnectionThread = new Thread(BInstance.StartSuiteReconnection);
                            BInstance.SuiteReconnectionThread?.Start();
                        }
                        else if (!BInstance.SuiteReconnectionThread.IsAlive)
                        {
                            RPCFTLog.WriteLogFile("Suite reconnection...");
                            BInstance.SuiteReconnectionThread = new Thread(BInstance.StartSuiteReconnection);
                            BInstance.SuiteReconnectionThread?.Start();
                        }
                    }
                    // For up to 100 retries, ExecuteWithDelay sleeps five seconds and returns
                    // false. After that it sets abortFT and returns true, which breaks out of the
                    // loop, and the abort flag then skips upload_data.
                    if (ExecuteWithDelay(ref Retry, ref nRetryCount))
                    {
                        RPCFTLog.WriteLogFile("Connection failed...Retried in DoUpload");
                        break;
                    }
                }
                catch (ObjectDisposedException objectDisposed)
                {
                    if (!App.dragAndDrop && !App.CopyAndPaste && !App.H2VCopyAndPaste && !App.suiteLaunch && nRetryCount == 0)
                    {
                        BInstance.ClientPipe.WriteMessage("105|network break down");
                        RPCFTLog.WriteLogFile("network break down....." + objectDisposed.ToString());
                    }
                    BInstance.Connectionestablished = false;
                    if (nRetryCount == 0)
                    {
                        BInstance.UpdateConnectionStatus("Connection failed. Retrying..");
                    }
                    bool isSocketConnected = SocketCommunication.GetInstance.CheckIfConnected();
                    RPCFTLog.WriteLogFile("exception: " + objectDisposed.ToString());
                    if (App.TestingLogEnable)
                    {
                        RPCFTLog.WriteLogFile("suiteLaunch: " + App.suiteLaunch.ToString() + " IsReconnecting: " + App.SuiteReconnect.ToString() + " SocketConnected: " + isSocketConnected.ToString());
                    }
                    if (App.suiteLaunch && !App.SuiteReconnect && !isSocketConnected)
                    {
                        if (BInstance.SuiteReconnectionThread == null)
                        {
                            RPCFTLog.WriteLogFile("Suite Reconnection...");
                            BInstance.SuiteReconnectionThread = new Thread(BInstance.StartSuiteReconnection);
                            BInstance.SuiteReconnectionThread?.Start();
                        }
                        else if (!BInstance.SuiteReconnectionThread.IsAlive)
                        {
                            RPCFTLog.WriteLogFile("Suite reconnection...");
                            BInstance.SuiteReconnectionThread = new Thread(BInstance.StartSuiteReconnection);
                            BInstance.SuiteReconnectionThread?.Start();
                        }
                    }
                    if (ExecuteWithDelay(ref Retry, ref nRetryCount))
                    {
                        RPCFTLog.WriteLogFile("Connection failed...Retried in DoUpload");
                        break;
                    }
                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("exception at doupload: " + ex.ToString());
                    App.abortFT = true;
                    break;
                }
            } while (Retry);

            // Each flag here can be set during the exchange. abortFT comes from ExecuteWithDelay
            // or a catch, H2VStop from a -5 sent by the host, abortInsufficientSpace from the
            // space byte, and V2HDestPerIssue from the permission reply.
            if (!App.abortFT && !App.H2VStop && !App.stopFT && !App.abortInsufficientSpace && !App.V2HDestPerIssue)
            {
                BInstance.UpdateProgress("Transferring file(s)");
                upload_data(ref m_stopwatch);
            }
            else
            {
                // When a permission error is flagged, its message is shown instead of the generic
                // stop text.
                if (App.V2HDestPerIssue)
                {
                    BInstance.UpdateProgress("An error occurred while transferring files as the destination doesn't have write permission");
                }
                else
                {
                    BInstance.UpdateProgress("File transfer stopped");
                }
            }
        }

        /// <summary>
        /// Copy-and-paste form of DoUpload. It uses its own request byte and sends absolute source
        /// paths with no destination root or permission reply. The data phase is
        /// upload_dataForDragAndDrop, and V2HDestPerIssue is not part of the final test.
        /// </summary>
        public void DoUploadForCopyAndPaste()
        {
            RPCFTLog.WriteLogFile(" Enter DoUploadForCopyAndPaste.....");
            Browser.ViewerToHost = true;
            bool Retry = false;
            int nRetryCount = 0;
            do
            {
                try
                {
                    RPCFTLog.WriteLogFile(" Acquiring file details...");
                    BInstance.UpdateProgress("Acquiring file details...");
                    excludedFileList.Clear();
                    //1.send request command
                    byte[] cmd = new byte[1];
                    cmd[0] = (byte)BrowserConstants.ft_commands.RPC_FT_CMD_C_AND_P_UPLOAD_REQ;
                    SocketCommunication.GetInstance.Send(cmd, 1);
                    RPCFTLog.WriteLogFile(" send_upload_list_info_to_hostForCopyAndPaste..");
                    int result = send_upload_list_info_to_hostForCopyAndPaste();
                    // The copy-and-paste announcement returns 1, or 0 after a stop. Only 1 goes on
                    // to read the acknowledgement.
                    if (result == 1)
                    {
                        RPCFTLog.WriteLogFile(" get_upload_list_ack...");
                        // The result is only logged. A -5 from the host shows up through
                        // App.H2VStop, which the test after the loop reads.
                        result = get_upload_list_ack();
                        RPCFTLog.WriteLogFile(" get_upload_list_ack...result [" + result + "]");
                    }
                    else
                    {
                        break;
                    }
                    Retry = false;
                    nRetryCount = 0;
                }
                catch (System.Net.Sockets.SocketException socketException)
                {
                    if (!App.dragAndDrop && !App.CopyAndPaste && !App.H2VCopyAndPaste && !App.suiteLaunch && nRetryCount == 0)
                    {
                        BInstance.ClientPipe.WriteMessage("105|network break down");
                        RPCFTLog.WriteLogFile("network break down while copy paste operation....." + socketException.ToString());
                    }
                    BInstance.Connectionestablished = false;
                    if (nRetryCount == 0)
                    {
                        BInstance.UpdateConnectionStatus("Connection failed. Retrying for copy paste operation..");
                    }
                    bool isSocketConnected = SocketCommunication.GetInstance.CheckIfConnected();
                    RPCFTLog.WriteLogFile("exception: " + socketException.ToString());
                    if (App.TestingLogEnable)
                    {
                        RPCFTLog.WriteLogFile("suiteLaunch: " + App.suiteLaunch.ToString() + " IsReconnecting: " + App.SuiteReconnect.ToString() + " SocketConnected: " + isSocketConnected.ToString());
                    }
                    if (App.suiteLaunch && !App.SuiteReconnect && !isSocketConnected)
                    {
                        if (BInstance.SuiteReconnectionThread == null)
                        {
                            RPCFTLog.WriteLogFile("Suite Reconnection - copy paste operation...");
                            BInstance.SuiteReconnectionThread = new Thread(BInstance.StartSuiteReconnection);
                            BInstance.SuiteReconnectionThread?.Start();
                        }
                        else if (!BInstance.SuiteReconnectionThread.IsAlive)
                        {
                            RPCFTLog.WriteLogFile("Suite reconnection -copy paste operation...");
                            BInstance.SuiteReconnectionThread = new Thread(BInstance.StartSuiteReconnection);
                            BInstance.SuiteReconnectionThread?.Start();
                        }
                    }

                    if (ExecuteWithDelay(ref Retry, ref nRetryCount))
                    {
                        RPCFTLog.WriteLogFile("Connection failed...Retried in copy paste operation");
                        break;
                    }
                }
                catch (ObjectDisposedException objectDisposed)
                {
                    if (!App.dragAndDrop && !App.CopyAndPaste && !App.H2VCopyAndPaste && !App.suiteLaunch && nRetryCount == 0)
                    {
                        BInstance.ClientPipe.WriteMessage("105|network break down");
                        RPCFTLog.WriteLogFile("network break down copy paste operation....." + objectDisposed.ToString());
                    }
                    BInstance.Connectionestablished = false;
                    if (nRetryCount == 0)
                    {
                        BInstance.UpdateConnectionStatus("Connection failed. Retrying copy paste operation..");
                    }
                    bool isSocketConnected = SocketCommunication.GetInstance.CheckIfConnected();
                    RPCFTLog.WriteLogFile("exception: " + objectDisposed.ToString());
                    if (App.TestingLogEnable)
                    {
                        RPCFTLog.WriteLogFile("suiteLaunch: " + App.suiteLaunch.ToString() + " IsReconnecting: " + App.SuiteReconnect.ToString() + " SocketConnected: " + isSocketConnected.ToString());
                    }
                    if (App.suiteLaunch && !App.SuiteReconnect && !isSocketConnected)
                    {
                        if (BInstance.SuiteReconnectionThread == null)
                        {
                            RPCFTLog.WriteLogFile("Suite Reconnection - copy paste operation...");
                            BInstance.SuiteReconnectionThread = new Thread(BInstance.StartSuiteReconnection);
                            BInstance.SuiteReconnectionThread?.Start();
                        }
                        else if (!BInstance.SuiteReconnectionThread.IsAlive)
                        {
                            RPCFTLog.WriteLogFile("Suite reconnection - copy paste operation...");
                            BInstance.SuiteReconnectionThread = new Thread(BInstance.StartSuiteReconnection);
                            BInstance.SuiteReconnectionThread?.Start();
                        }
                    }

                    if (ExecuteWithDelay(ref Retry, ref nRetryCount))
                    {
                        RPCFTLog.WriteLogFile("Connection failed...Retried in DoUpload -copy paste operation");
                        break;
                    }
                }
                catch (Exception ex)
                {
                    App.abortFT = true;
                    RPCFTLog.WriteLogFile("[exception in DoUploadForCopyAndPaste ]"+ex.ToString());
                    break;
                }
            } while (Retry);

            if (!App.abortFT && !App.H2VStop && !App.stopFT && !App.abortInsufficientSpace)
            {
                BInstance.UpdateProgress("Transferring file(s)");
                upload_dataForDragAndDrop(ref m_stopwatch);
            }
            else
            {
                BInstance.UpdateProgress("Copy Operation stopped");
            }
        }

        /// <summary>
        /// Drag-and-drop form. It follows the same flow as the copy-and-paste method, with its own
        /// request byte and list sender, and then runs upload_dataForDragAndDrop.
        /// </summary>
        public void DoUploadForDragAndDrop()
        {
            Browser.ViewerToHost = true;
            bool Retry = false;
            int nRetryCount = 0;

            do
            {
                try
                {
                    BInstance.UpdateProgress("Acquiring file details...");
                    excludedFileList.Clear();
                    //1.send request command
                    byte[] cmd = new byte[1];
                    cmd[0] = (byte)BrowserConstants.ft_commands.RPC_FT_CMD_DRAG_AND_DROP_UPLOAD_REQ;
                    SocketCommunication.GetInstance.Send(cmd, 1);
                    int result = send_upload_list_info_to_hostForDragAndDrop();
                    if (result == 1)
                    {
                        get_upload_list_ack();
                    }
                    else
                    {
                        break;
                    }

                    Retry = false;
                    nRetryCount = 0;
                }
                catch (System.Net.Sockets.SocketException socketException)
                {
                    if (!App.dragAndDrop && !App.CopyAndPaste && !App.H2VCopyAndPaste && !App.suiteLaunch && nRetryCount == 0)
                    {
                        BInstance.ClientPipe.WriteMessage("105|network break down");
                        RPCFTLog.WriteLogFile("network break down....." + socketException.ToString());
                    }
                    BInstance.Connectionestablished = false;
                    if (nRetryCount == 0)
                    {
                        BInstance.UpdateConnectionStatus("Connection failed. Retrying..");
                    }
                    bool isSocketConnected = SocketCommunication.GetInstance.CheckIfConnected();
                    RPCFTLog.WriteLogFile("exception: " + socketException.ToString());
                    if (App.TestingLogEnable)
                    {
                        RPCFTLog.WriteLogFile("suiteLaunch: " + App.suiteLaunch.ToString() + " IsReconnecting: " + App.SuiteReconnect.ToString() + " SocketConnected: " + isSocketConnected.ToString());
                    }
                    if (App.suiteLaunch && !App.SuiteReconnect && !isSocketConnected)
                    {
                        if (BInstance.SuiteReconnectionThread == null)
                        {
                            RPCFTLog.WriteLogFile("Suite Reconnection...");
                            BInstance.SuiteReconnectionThread = new Thread(BInstance.StartSuiteReconnection);
                            BInstance.SuiteReconnectionThread?.Start();
                        }
                        else if (!BInstance.SuiteReconnectionThread.IsAlive)
                        {
                            RPCFTLog.WriteLogFile("Suite reconnection...");
                            BInstance.SuiteReconnectionThread = new Thread(BInstance.StartSuiteReconnection);
                            BInstance.SuiteReconnectionThread?.Start();
                        }
                    }
                    if (ExecuteWithDelay(ref Retry, ref nRetryCount))
                    {
                        RPCFTLog.WriteLogFile("Connection failed...Retried in DoUpload");
                        break;
                    }
                }
                catch (ObjectDisposedException objectDisposed)
                {
                    if (!App.dragAndDrop && !App.CopyAndPaste && !App.H2VCopyAndPaste && !App.suiteLaunch && nRetryCount == 0)
                    {
                        BInstance.ClientPipe.WriteMessage("105|network break down");
                        RPCFTLog.WriteLogFile("network break down....." + objectDisposed.ToString());
                    }
                    BInstance.Connectionestablished = false;
                    if (nRetryCount == 0)
                    {
                        BInstance.UpdateConnectionStatus("Connection failed. Retrying..");
                    }
                    bool isSocketConnected = SocketCommunication.GetInstance.CheckIfConnected();
                    RPCFTLog.WriteLogFile("exception: " + objectDisposed.ToString());
                    if (App.TestingLogEnable)
                    {
                        RPCFTLog.WriteLogFile("suiteLaunch: " + App.suiteLaunch.ToString() + " IsReconnecting: " + App.SuiteReconnect.ToString() + " SocketConnected: " + isSocketConnected.ToString());
                    }
                    if (App.suiteLaunch && !App.SuiteReconnect && !isSocketConnected)
                    {
                        if (BInstance.SuiteReconnectionThread == null)
                        {
                            RPCFTLog.WriteLogFile("Suite Reconnection...");
                            BInstance.SuiteReconnectionThread = new Thread(BInstance.StartSuiteReconnection);
                            BInstance.SuiteReconnectionThread?.Start();
                        }
                        else if (!BInstance.SuiteReconnectionThread.IsAlive)
                        {
                            RPCFTLog.WriteLogFile("Suite reconnection...");
                            BInstance.SuiteReconnectionThread = new Thread(BInstance.StartSuiteReconnection);
                            BInstance.SuiteReconnectionThread?.Start();
                        }
                    }

                    if (ExecuteWithDelay(ref Retry, ref nRetryCount))
                    {
                        RPCFTLog.WriteLogFile("Connection failed...Retried in DoUpload");
                        break;
                    }
                }
                catch (Exception)
                {
                    App.abortFT = true;
                    break;
                }
            } while (Retry);



            if (!App.abortFT && !App.H2VStop && !App.stopFT && !App.abortInsufficientSpace)
            {
                BInstance.UpdateProgress("Transferring file(s)");
                upload_dataForDragAndDrop(ref m_stopwatch);
            }
            else
            {
                BInstance.UpdateProgress("File transfer stopped");
            }
        }

        /// <summary>
        /// Retry gate shared by the upload steps. On each of the first 100 failures it increments
        /// the caller's counter, sets Retry and sleeps 5 s, so a failing link waits about 500 s
        /// before the transfer is abandoned. It returns true only when it gives up.
        /// </summary>
        private bool ExecuteWithDelay(ref bool Retry, ref int nRetryCount)
        {
            if (nRetryCount < 100)
            {
                nRetryCount++;
                Retry = true;
                // The raw socket is closed before each wait. A WebSocket connection stays open
                // until the final give-up.
                if (m_sock != null)
                {
                    m_sock.Close();
                }
                System.Threading.Thread.Sleep(5000);
                return false;
            }
            else
            {
                // Giving up sets abortFT. That makes upload_file return at once, makes the Do
                // methods skip the data phase, and suppresses the closing 0x35 byte.
                App.abortFT = true;
                if (m_sock != null)
                {
                    m_sock.Close();
                }
                if (m_WebSock != null)
                {
                    m_WebSock.CloseConnection();
                }
                RPCFTLog.WriteLogFile("File transfer aborted due to network disconnection");
                BInstance.UpdateProgress("Unable to transfer file. Try again.");
                BInstance.UpdateDnDnCnPErrorMessage("Unable to copy file.Try again.");
                return true;
            }

        }

        /// <summary>
        /// Removes the first matching entry from the caller's shared list. Later indexes shift, so
        /// this must not run while a walk is indexing m_ftList.
        /// </summary>
        public void RemoveBackedUpFileFromInputList(string filePath)
        {
            m_ftList.Remove(filePath);
        }

        /// <summary>
        /// Announces a plain upload: the source root, the destination root, a write-permission
        /// reply on newer hosts, one record per item, and a closing int. Integers go out as
        /// BitConverter bytes in the machine's byte order. Strings go out as UTF-8, each preceded
        /// by its byte length.
        /// </summary>
        public int send_upload_list_info_to_host()
        {
            int retType = 1;
            int iBuff = 0;
            //send the length of the root source
            int sourcePathLen = Encoding.UTF8.GetBytes(m_strSource_parent_path).Length;
            byte[] sourceLen = new byte[sizeof(int)];
            sourceLen = BitConverter.GetBytes(sourcePathLen);
            if(App.TestingLogEnable)
            {
                RPCFTLog.WriteLogFile("source len: " + sourcePathLen.ToString());
            }
            SocketCommunication.GetInstance.Send(sourceLen, sizeof(int));

            //send root source path
            SocketCommunication.GetInstance.Send(Encoding.UTF8.GetBytes(m_strSource_parent_path), sourcePathLen);
            if(App.TestingLogEnable)
            {
                RPCFTLog.WriteLogFile("source path: " + m_strSource_parent_path);
            }

            //send length of the destination root
            int destPathLen = Encoding.UTF8.GetBytes(m_strDest_parent_path).Length;
            byte[] destLen = new byte[sizeof(int)];
            destLen = BitConverter.GetBytes(destPathLen);
            if(App.TestingLogEnable)
            {
                RPCFTLog.WriteLogFile("destination len: " + destPathLen.ToString());
            }
            SocketCommunication.GetInstance.Send(destLen, sizeof(int));

            //send root destination path
            SocketCommunication.GetInstance.Send(Encoding.UTF8.GetBytes(m_strDest_parent_path), destPathLen);
            if(App.TestingLogEnable)
            {
                RPCFTLog.WriteLogFile("destination path: " + m_strDest_parent_path);
            }
            // The host version is read as one number with the dots removed. "7.3.2" becomes 732,
            // which is above 731, so the permission reply is read. "7.3.1" gives 731 and skips it.
            // A version containing other characters throws FormatException.
            if(Convert.ToInt32(App.hostVersion.Replace(".","").Trim()) > 731)
            {
                int writePermOutput = 0;
                byte[] writePermissionIssue = new byte[4];
                // A 4-byte reply of 0 means the destination is writable. Any other value sets
                // V2HDestPerIssue and returns -1 before any item or closing int is sent.
                SocketCommunication.GetInstance.Receive(ref writePermissionIssue, 4, 0, 0);
                writePermOutput = BitConverter.ToInt32(writePermissionIssue, 0);
                if(writePermOutput != 0)
                {
                    App.V2HDestPerIssue = true;
                    RPCFTLog.WriteLogFile("Received permission issue for V2H transfer " + writePermOutput);
                    return -1;
                }
            }
            //For each file/folder - send length of file path and the file path
            foreach (string ftItem in m_ftList)
            {
                {
                    // Each item must begin with the source root, whose length is cut off without a
                    // check. With root C:\Data, item C:\Data\a\b.txt and destination D:\Backup,
                    // the part \a\b.txt loses its backslash and becomes D:\Backup\a\b.txt. An item
                    // shorter than the root throws.
                    string itemName = ftItem.Substring(m_strSource_parent_path.Length);
                    string strDepo = string.Empty;
                    if (itemName.StartsWith("\\"))
                    {
                        itemName = itemName.TrimStart(new char[] { '\\' });
                    }

                    if (m_strDest_parent_path.EndsWith("\\"))
                    {
                        strDepo = m_strDest_parent_path + itemName;
                    }
                    else
                    {
                        strDepo = m_strDest_parent_path + "\\" + itemName;
                    }
                    //if last character is "/" for remote, do not send such entries
                    if (!(strDepo.EndsWith("\\") && !App.ISHostMAC))
                    {
                        // A stop ends the item loop early, and the closing int below then carries
                        // -5.
                        if (App.stopFT)
                        {
                            break;
                        }
                        byte[] pathLen = Encoding.UTF8.GetBytes(strDepo);
                        iBuff = pathLen.Length;
                        SocketCommunication.GetInstance.Send(BitConverter.GetBytes(iBuff), sizeof(int));
                        SocketCommunication.GetInstance.Send(pathLen, iBuff);
                        // With the space check on, each sent path is followed by an 8-byte size
                        // and a length-prefixed last-write text. Directory.Exists decides which
                        // form of that record is sent.
                        if (App.CheckForInsufficientSpace)
                        {
                            //Send Length & last modified date - if not dir
                            if (!Directory.Exists(ftItem))
                            {
                                FileInfo fileinfo = new FileInfo(ftItem);
                                long sizetobereceived = fileinfo.Length;
                                // The invariant culture and fixed pattern give the same text on
                                // any locale. get_upload_list_ack and upload_file rely on this
                                // because they compare dates as strings.
                                string strLastModifiedDate = fileinfo.LastWriteTime.ToString("MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                                byte[] SizetobeReceived = BitConverter.GetBytes(sizetobereceived);
                                byte[] lmdr = Encoding.UTF8.GetBytes(strLastModifiedDate);
                                int iBuffr = lmdr.Length;
                                byte[] lengthr = BitConverter.GetBytes(iBuffr);
                                SocketCommunication.GetInstance.Send(SizetobeReceived, sizeof(long));
                                SocketCommunication.GetInstance.Send(lengthr, sizeof(int));
                                SocketCommunication.GetInstance.Send(lmdr, iBuffr);
                            }
                            else
                            {
                                // A folder sends size 0 and the one-character date "0", so every
                                // record keeps the same field layout.
                                long sizetobereceived = 0;
                                string strLastModifiedDate = "0";
                                byte[] SizetobeReceived = BitConverter.GetBytes(sizetobereceived);
                                byte[] lmdr = Encoding.UTF8.GetBytes(strLastModifiedDate);
                                int iBuffr = lmdr.Length;
                                byte[] lengthr = BitConverter.GetBytes(iBuffr);
                                SocketCommunication.GetInstance.Send(SizetobeReceived, sizeof(long));
                                SocketCommunication.GetInstance.Send(lengthr, sizeof(int));
                                SocketCommunication.GetInstance.Send(lmdr, iBuffr);
                            }
                        }
                    }
                }
            }
            

            //update the ft progress
            if (App.stopFT == false)
            {
                iBuff = 0;
            }
            else
            {
                iBuff = -5; //Special value sent incase of a stop test
                retType = 0; //Don't send any 19 (complete message) at all
            }
            // The list ends with a 4-byte 0, or with -5 after a stop. In the stop case the method
            // also returns 0, so the caller skips the acknowledgement.
            SocketCommunication.GetInstance.Send(BitConverter.GetBytes(iBuff), sizeof(int));

            return retType;

        }

        //Copy Paste v2h send_upload_list_info_to_hostForCopyAndPaste
        public int send_upload_list_info_to_hostForCopyAndPaste()
        {
            int retType = 1;
            int iBuff = 0;
            //send the length of the root source
            int sourcePathLen = Encoding.UTF8.GetBytes(m_strSource_parent_path).Length;
            byte[] sourceLen = new byte[sizeof(int)];
            sourceLen = BitConverter.GetBytes(sourcePathLen);
            if(App.TestingLogEnable)
            {
                RPCFTLog.WriteLogFile("source len: " + sourcePathLen.ToString());
            }
            SocketCommunication.GetInstance.Send(sourceLen, sizeof(int));

            //send root source path
            SocketCommunication.GetInstance.Send(Encoding.UTF8.GetBytes(m_strSource_parent_path), sourcePathLen);

            if (App.TestingLogEnable)
            {
                RPCFTLog.WriteLogFile("Source_parent_path path: [" + m_strSource_parent_path + "] and sourcePathLen [" + sourcePathLen + "]");
            }

            //For each file/folder - send length of file path and the file path
            foreach (string ftItem in m_ftList)
            {
                {
                    string strDepo = string.Empty;

                    // No destination path is built here, unlike in the plain form; the local
                    // absolute path is what goes out.
                    strDepo = ftItem;

                    if (App.stopFT)
                    {
                        break;
                    }

                    byte[] pathLen = Encoding.UTF8.GetBytes(strDepo);
                    iBuff = pathLen.Length;
                    SocketCommunication.GetInstance.Send(BitConverter.GetBytes(iBuff), sizeof(int));
                    SocketCommunication.GetInstance.Send(pathLen, iBuff);
                    if (App.CheckForInsufficientSpace)
                    {
                        if (App.TestingLogEnable)
                        {
                            RPCFTLog.WriteLogFile("CheckForInsufficientSpace enter");
                        }
                        //Send Length & last modified date - if not dir
                        if (!Directory.Exists(ftItem))
                        {
                            FileInfo fileinfo = new FileInfo(ftItem);
                            long sizetobereceived = fileinfo.Length;
                            string strLastModifiedDate = fileinfo.LastWriteTime.ToString("MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                            byte[] SizetobeReceived = BitConverter.GetBytes(sizetobereceived);
                            byte[] lmdr = Encoding.UTF8.GetBytes(strLastModifiedDate);
                            int iBuffr = lmdr.Length;
                            byte[] lengthr = BitConverter.GetBytes(iBuffr);
                            SocketCommunication.GetInstance.Send(SizetobeReceived, sizeof(long));
                            SocketCommunication.GetInstance.Send(lengthr, sizeof(int));
                            SocketCommunication.GetInstance.Send(lmdr, iBuffr);
                        }
                        else
                        {
                            long sizetobereceived = 0;   
                            string strLastModifiedDate = "0";
                            byte[] SizetobeReceived = BitConverter.GetBytes(sizetobereceived);
                            byte[] lmdr = Encoding.UTF8.GetBytes(strLastModifiedDate);
                            int iBuffr = lmdr.Length;
                            byte[] lengthr = BitConverter.GetBytes(iBuffr);
                            SocketCommunication.GetInstance.Send(SizetobeReceived, sizeof(long));
                            SocketCommunication.GetInstance.Send(lengthr, sizeof(int));
                            SocketCommunication.GetInstance.Send(lmdr, iBuffr);
                        }
                    }
                }
            }
            


            //update the ft progress
            if (App.stopFT == false)
            {
                iBuff = 0;
            }
            else
            {
                iBuff = -5; //Special value sent incase of a stop test
                retType = 0; //Don't send any 19 (complete message) at all
            }
            SocketCommunication.GetInstance.Send(BitConverter.GetBytes(iBuff), sizeof(int));

            return retType;

        }

        /// <summary>
        /// Drag-and-drop announcement with the same layout as the copy-and-paste one: source root,
        /// full source paths, optional size and date, then the 0 or -5 closing int.
        /// </summary>
        public int send_upload_list_info_to_hostForDragAndDrop()
        {
            int retType = 1;
            int iBuff = 0;
            //send the length of the root source
            int sourcePathLen = Encoding.UTF8.GetBytes(m_strSource_parent_path).Length;
            byte[] sourceLen = new byte[sizeof(int)];
            sourceLen = BitConverter.GetBytes(sourcePathLen);
            if(App.TestingLogEnable)
            {
                RPCFTLog.WriteLogFile("source len: " + sourcePathLen.ToString());
            }
            SocketCommunication.GetInstance.Send(sourceLen, sizeof(int));

            //send root source path
            SocketCommunication.GetInstance.Send(Encoding.UTF8.GetBytes(m_strSource_parent_path), sourcePathLen);
            if(App.TestingLogEnable)
            {
                RPCFTLog.WriteLogFile("source path: " + m_strSource_parent_path);
            }

            //For each file/folder - send length of file path and the file path
            foreach (string ftItem in m_ftList)
            {
                {
                    string strDepo = string.Empty;

                    strDepo = ftItem;

                    if (App.stopFT)
                    {
                        break;
                    }

                    byte[] pathLen = Encoding.UTF8.GetBytes(strDepo);
                    iBuff = pathLen.Length;
                    SocketCommunication.GetInstance.Send(BitConverter.GetBytes(iBuff), sizeof(int));
                    SocketCommunication.GetInstance.Send(pathLen, iBuff);
                    if (App.CheckForInsufficientSpace)
                    {
                        if (App.TestingLogEnable)
                        {
                            RPCFTLog.WriteLogFile("CheckForInsufficientSpace enter");
                        }
                        //Send Length & last modified date - if not dir
                        if (!Directory.Exists(ftItem))
                        {
                            FileInfo fileinfo = new FileInfo(ftItem);
                            long sizetobereceived = fileinfo.Length;
                            string strLastModifiedDate = fileinfo.LastWriteTime.ToString("MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                            byte[] SizetobeReceived = BitConverter.GetBytes(sizetobereceived);
                            byte[] lmdr = Encoding.UTF8.GetBytes(strLastModifiedDate);
                            int iBuffr = lmdr.Length;
                            byte[] lengthr = BitConverter.GetBytes(iBuffr);
                            SocketCommunication.GetInstance.Send(SizetobeReceived, sizeof(long));
                            SocketCommunication.GetInstance.Send(lengthr, sizeof(int));
                            SocketCommunication.GetInstance.Send(lmdr, iBuffr);
                        }
                        else
                        {
                            long sizetobereceived = 0;
                            string strLastModifiedDate = "0";
                            byte[] SizetobeReceived = BitConverter.GetBytes(sizetobereceived);
                            byte[] lmdr = Encoding.UTF8.GetBytes(strLastModifiedDate);
                            int iBuffr = lmdr.Length;
                            byte[] lengthr = BitConverter.GetBytes(iBuffr);
                            SocketCommunication.GetInstance.Send(SizetobeReceived, sizeof(long));
                            SocketCommunication.GetInstance.Send(lengthr, sizeof(int));
                            SocketCommunication.GetInstance.Send(lmdr, iBuffr);
                        }
                    }
                }
            }


            
            //update the ft progress
            if (App.stopFT == false)
            {
                iBuff = 0;
            }
            else
            {
                iBuff = -5; //Special value sent incase of a stop test
                retType = 0; //Don't send any 19 (complete message) at all
            }
            SocketCommunication.GetInstance.Send(BitConverter.GetBytes(iBuff), sizeof(int));

            return retType;

        }

        //Copy Paste v2h get_upload_list_ack - excludeList verified against source V2H File Path

        public int get_upload_list_ack()
        {
            RPCFTLog.WriteLogFile("get_upload_list_ack - start");
            int retType = 1;
            int output;
            do
            {
                output = -1;
                byte[] ret = new byte[sizeof(int)];
                // Ack types that no case handles are read and ignored, and the loop waits for the
                // next one.
                SocketCommunication.GetInstance.Receive(ref ret, 4);
                output = BitConverter.ToInt32(ret, 0);
                RPCFTLog.WriteLogFile("Ack type : [" + output + "]");
                switch (output)
                {
                    case 18: //RPC_FT_CMD_UPLOAD_ACK
                        //1. read until 0 to get the list of skipped files           
                        excludedFileList.Clear();
                        skipFileListV2H.Clear();
                        int len = 0;
                        byte[] reslen = new byte[sizeof(int)];
                        do
                        {
                            SocketCommunication.GetInstance.Receive(ref reslen, 4);
                            len = BitConverter.ToInt32(reslen, 0);
                            // A -5 length means the host stopped. H2VStop is set for the caller's
                            // flag test, and the method returns at once without reading the end
                            // ack or the space byte.
                            if (len == -5) //Special value sent incase of stop test
                            {
                                App.H2VStop = true;
                                retType = 0;
                                return retType;
                            }
                            // The bound of 98,301 bytes rejects an oversized length before an
                            // array of that size is allocated. The exception reaches the Do
                            // method's general catch, which sets abortFT.
                            if (len > MaxReceivedFieldLength)
                            {
                                throw new InvalidDataException("Path length received from host is out of range: " + len);
                            }
                            // A length of 0 ends the record list. Other negative values besides -5
                            // also end it, because the loop runs only while len is positive.
                            if (len > 0)
                            {
                                byte[] path = new byte[len];
                                SocketCommunication.GetInstance.Receive(ref path, len);
                                string myString = Encoding.UTF8.GetString(path, 0, len);
                                // The dictionaries are keyed by the path after
                                // BInstance.WindowsPath. upload_data's lookups by m_ftList entries
                                // therefore match only when the two strings are equal.
                                myString = BInstance.WindowsPath(myString);
                                //Add check if file is already present and if size and lmd is equal - skip;ift file is already present and size and lmd is not equal - force override file.
                                byte[] sizetobereceived = new byte[8];
                                SocketCommunication.GetInstance.Receive(ref sizetobereceived, 8);
                                long sizetobe = BitConverter.ToInt64(sizetobereceived, 0);
                                byte[] lmdl = new byte[4];
                                SocketCommunication.GetInstance.Receive(ref lmdl, 4);
                                int lenl = BitConverter.ToInt32(lmdl, 0);
                                // Unlike the path length, a date length of zero is accepted and
                                // gives an empty string.
                                if (lenl < 0 || lenl > MaxReceivedFieldLength)
                                {
                                    throw new InvalidDataException("Date length received from host is out of range: " + lenl);
                                }
                                byte[] lmdleng = new byte[lenl];
                                SocketCommunication.GetInstance.Receive(ref lmdleng, lenl);
                                string temp = Encoding.UTF8.GetString(lmdleng, 0, lenl);

                                // Records that name a local folder are read but not stored.
                                if (!Directory.Exists(myString))
                                {
                                    try
                                    {
                                        FileInfo fileinfo = new FileInfo(myString);
                                        long sizereceived = fileinfo.Length;
                                        string strLastModifiedDate = fileinfo.LastWriteTime.ToString("MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                                        // Both the size and the trimmed date text must match for a
                                        // skip. If the host and local sizes are both 2048 but the
                                        // date texts differ by a second, the file goes to
                                        // excludedFileList.
                                        if (sizetobe == sizereceived && strLastModifiedDate.Trim() == temp.Trim())
                                        {
                                            if (!skipFileListV2H.ContainsKey(myString))
                                            {
                                                skipFileListV2H.Add(myString, true);
                                            }
                                        }
                                        else
                                        {
                                            if (!excludedFileList.ContainsKey(myString))
                                            {
                                                excludedFileList.Add(myString, true);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        if (!excludedFileList.ContainsKey(myString))
                                        {
                                            excludedFileList.Add(myString, true);
                                        }
                                        RPCFTLog.WriteLogFile("exception comparing files: " + ex.ToString());
                                    }
                                }

                            }
                        } while (len > 0);
                        break;
                    // A skip-item ack is only logged, and the loop goes on to the next ack.
                    case BrowserConstants.RPC_FT_CMD_H2V_ACK_SKIPITEM: //RPC_FT_CMD_H2V_ACK_UPLOAD_SKIPITEM
                        {
                            if (App.TestingLogEnable)
                            {
                                RPCFTLog.WriteLogFile("Received RPC_FT_CMD_SKIPITEM!!");
                            }
                            break;
                        }
                    case BrowserConstants.RPC_FT_CMD_UPLOAD_ACK_END: //RPC_FT_CMD_UPLOAD_ACK_END
                        RPCFTLog.WriteLogFile("Received RPC_FT_CMD_UPLOAD_ACK_END!!");
                        break;
                }
            } while (output != BrowserConstants.RPC_FT_CMD_UPLOAD_ACK_END); //RPC_FT_CMD_UPLOAD_ACK_END

            // The space byte is read only when the check is on and no permission error was
            // flagged. A value of 0 means too little space.
            if (App.CheckForInsufficientSpace && !App.V2HDestPerIssue)
            {
                byte[] enoughSpace = new byte[1];
                SocketCommunication.GetInstance.Receive(ref enoughSpace, 1);

                if (enoughSpace[0] == 0)
                {
                    //abort the copy operation because of insufficient space in destination
                    BInstance.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                    {
                        Window window = null;
                        if (!App.dragAndDrop && !App.CopyAndPaste && !App.H2VCopyAndPaste)
                        {
                            window = BInstance;
                        }
                        CommonUtilityFunctions.ShowMsgBox(window, "Low disk space in destination machine. Free up space and try again.", (int)BrowserConstants.MSGTYPE.RPCMSG_FT_WARN, "CalvaBex");
                    }));
                    // This is set after the box closes. The Do methods test it and skip the data
                    // phase.
                    App.abortInsufficientSpace = true;
                }
            }
            return retType;
        }

        /// <summary>
        /// Data phase of a plain upload. It walks the list in its original order, creates remote
        /// folders and decides for each file whether to send it. The files to send are sorted by
        /// size, largest first, and sent through upload_file on this thread or split with a second
        /// thread. A closing 0x35 byte follows unless the transfer was aborted.
        /// </summary>
        public void upload_data(ref Stopwatch stopwatch)
        {
            // Reversing the list and walking from the last index down visits the caller's original
            // order. [A, B, C] becomes [C, B, A], and items 2, 1, 0 give A, B, C. The caller's
            // list stays reversed afterwards.
            m_ftList.Reverse();
            long size = 0;
            Dictionary<string, long> temp_FTDict = new Dictionary<string, long>();
            for (int item = m_ftList.Count - 1; item >= 0; item--)
            {
                // These reversed-list indexes are only interim. V2HFileDict is rebuilt from the
                // sorted list before any file is sent.
                if (!V2HFileDict.ContainsKey(m_ftList[item]))
                {
                    V2HFileDict.Add(m_ftList[item], item);
                }
                if (Directory.Exists(m_ftList[item]))
                {
                    // Folders are created on Windows hosts and on Mac hosts that pass
                    // VersionCheckForAckFix. Otherwise no folder request is made and only the
                    // files are sent.
                    if (!App.ISHostMAC || (App.ISHostMAC && Browser.VersionCheckForAckFix() >= 0))
                    {
                        bool Retry = false;
                        int nRetryCount = 0;
                        // While startresumefunctionality is false, this loop makes no request and
                        // keeps re-testing the flag. The catch below clears the flag, so after a
                        // failure the folder is tried again only once the flag is set again.
                        while (true)
                        {
                            if (BInstance.startresumefunctionality)
                            {
                                try
                                {
                                    String strPath = m_ftList[item];
                                    String itemName = strPath.Substring(m_strSource_parent_path.Length);
                                    string strDepo = string.Empty;
                                    if (itemName.StartsWith("\\"))
                                    {
                                        itemName = itemName.TrimStart(new char[] { '\\' });
                                    }

                                    if (m_strDest_parent_path.EndsWith("\\"))
                                    {
                                        strDepo = m_strDest_parent_path + itemName;
                                    }
                                    else
                                    {
                                        strDepo = m_strDest_parent_path + "\\" + itemName;
                                    }
                                    RPCFTLog.WriteLogFile("upload_data. Dest FilePath" + strDepo);
                                    // The folder request goes out on stream 0 with the full remote
                                    // path. A refusal ends the whole upload with abortFT and a
                                    // permission message, and the closing 0x35 is not sent.
                                    if (RemoteNewFolderForAsync(strDepo, 0) == false)
                                    {
                                        Browser.ViewerToHost = false;
                                        App.abortFT = true;
                                        CommonUtilityFunctions.ShowMsgBox(null, "Backup Failed due to permission problem. Try for different destination.", (int)BrowserConstants.MSGTYPE.RPCMSG_FT_WARN, "");
                                        RPCFTLog.WriteLogFile("Backup Failed due to permission problem. Try for different destination.");
                                        return;
                                    }
                                    Retry = false;
                                    nRetryCount = 0;
                                }
                                catch (Exception ex)
                                {
                                    // A failure clears startresumefunctionality, so the loop above
                                    // waits for it to be set again before it repeats the folder
                                    // request.
                                    BInstance.startresumefunctionality = false;
                                    if (!App.suiteLaunch && nRetryCount == 0)
                                    {
                                        BInstance.ClientPipe.WriteMessage("105|network break down");
                                        RPCFTLog.WriteLogFile("105|network break down....." + ex.ToString());
                                    }
                                    BInstance.Connectionestablished = false;
                                    if (nRetryCount == 0)
                                    {
                                        BInstance.UpdateConnectionStatus("Connection failed. Retrying..");
                                    }
                                    bool isSocketConnected = SocketCommunication.GetInstance.CheckIfConnected();
                                    RPCFTLog.WriteLogFile("exception: " + ex.ToString());
                                    RPCFTLog.WriteLogFile("suiteLaunch: " + App.suiteLaunch.ToString() + " IsReconnecting: " + App.SuiteReconnect.ToString() + " SocketConnected: " + isSocketConnected.ToString());
                                    if (App.suiteLaunch && !App.SuiteReconnect && !isSocketConnected)
                                    {
                                        if (BInstance.SuiteReconnectionThread == null)
                                        {
                                            RPCFTLog.WriteLogFile("Launching Suite Reconnection thread");
                                            BInstance.SuiteReconnectionThread = new Thread(BInstance.StartSuiteReconnection);
                                            BInstance.SuiteReconnectionThread?.Start();
                                        }
                                        else if (!BInstance.SuiteReconnectionThread.IsAlive)
                                        {
                                            RPCFTLog.WriteLogFile("Launching Suite reconnection thread");
                                            BInstance.SuiteReconnectionThread = new Thread(BInstance.StartSuiteReconnection);
                                            BInstance.SuiteReconnectionThread?.Start();
                                        }
                                    }
                                    // When the retries run out, break leaves only this folder's
                                    // loop. abortFT is set by then, so upload_file returns at once
                                    // for the files that follow.
                                    if (ExecuteWithDelay(ref Retry, ref nRetryCount))
                                    {
                                        break;
                                    }
                                }
                                if (!Retry)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Files are sent by default. The two lists from get_upload_list_ack can turn
                    // that off, and the user's answer can turn it back on.
                    bool bOverride = true;
                    FileInfo fileinfo = new FileInfo(m_ftList[item]);
                    if (File.Exists(m_ftList[item]))
                    {
                        bool bList = false;
                        // A file on excludedFileList exists remotely with different details, so
                        // the user is asked before it is overwritten, unless a remember-all answer
                        // is stored.
                        excludedFileList.TryGetValue(m_ftList[item], out bList);
                        if (bList)
                        {
                            if (!BInstance.isRemAllChkdForOvrride_VTH)
                            {
                                // The dialog runs on the UI thread through a synchronous Invoke,
                                // and the lambda writes the captured bOverride, so a No here
                                // causes the file to be skipped below. The return inside the
                                // lambda leaves only the lambda.
                                BInstance.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                                {
                                    if (!CommonUtilityFunctions.ShowMsgBoxWithRemAll(null, (m_ftList[item]) + " exists in Remote Computer. Do you want to overwrite the existing file?", ref BInstance.isRemAllChkdForOvrride_VTH, (int)BrowserConstants.MSGTYPE.RPCMSG_FT_WARN, "CalvaBex"))
                                    {
                                        BInstance.remDlgResultForOvrride_VTH = false;
                                        BInstance.bOverrideCancelled = true;
                                        BInstance.UpdateProgress("Skipped : " + m_ftList[item]);
                                        bOverride = false;
                                        return;
                                    }
                                    // The Yes is stored too, so a remembered Yes applies to
                                    // later conflicts.
                                    BInstance.remDlgResultForOvrride_VTH = true;
                                    BInstance.bOverrideCancelled = false;
                                }));
                            }
                            else
                            {
                                // With remember-all set, the stored answer decides without showing
                                // a dialog.
                                bOverride = BInstance.remDlgResultForOvrride_VTH;
                            }
                        }
                        bList = false;
                        skipFileListV2H.TryGetValue(m_ftList[item], out bList);
                        // A file on skipFileListV2H matches the remote copy, so it is skipped
                        // unless the user chooses to replace it.
                        if (bList)
                        {
                            // Skipping is the default here. For a path on both lists, this default
                            // overrides a Yes given to the overwrite question above.
                            bOverride = false;
                            try
                            {
                                long remotelength = fileinfo.Length;
                                if (!BInstance.isRemAllChkdForSkip_VTH)
                                {
                                    BInstance.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                                    {
                                        if (!CommonUtilityFunctions.ShowMsgBoxWithRemAll(null, (m_ftList[item]) + " exists in Remote Computer. Do you want to replace the existing file?", ref BInstance.isRemAllChkdForSkip_VTH, (int)BrowserConstants.MSGTYPE.RPCMSG_FT_WARN, "CalvaBex"))
                                        {
                                            BInstance.remDlgResultForskip_VTH = false;
                                            bOverride = false;
                                            BInstance.bOverrideCancelled = true;
                                            BInstance.UpdateProgress("Skipped : " + m_ftList[item]);
                                            return;
                                        }
                                        // "Yes, replace": the file is sent after all, and the
                                        // Yes is stored for a remembered answer.
                                        BInstance.remDlgResultForskip_VTH = true;
                                        bOverride = true;
                                        BInstance.bOverrideCancelled = false;
                                    }));
                                }
                                else
                                {
                                    bOverride = BInstance.remDlgResultForskip_VTH;
                                    // A remembered No marks the file as skipped in the progress
                                    // text. A remembered Yes sends the file.
                                    if (!bOverride)
                                    {
                                        BInstance.bOverrideCancelled = true;
                                        BInstance.UpdateProgress("Skipped : " + m_ftList[item]);
                                    }
                                    else
                                    {
                                        BInstance.bOverrideCancelled = false;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                RPCFTLog.WriteLogFile("Exception updating status for skipped file: " + ex.ToString());
                            }
                        }
                    }
                    // Only files still marked for sending are counted and queued. A path listed
                    // twice in m_ftList makes Add throw ArgumentException.
                    if (bOverride)
                    {
                        size = size + fileinfo.Length;
                        temp_FTDict.Add(m_ftList[item], fileinfo.Length);
                    }
                }
            }

            // Fix (multipath-v2h-file-transfer)LP-1751. Set dynamic buffer size.
            if (BInstance.TotalBackupSetSize > 10 * (1024 * 1024) && temp_FTDict.Count() == 1)
            {
                if (App.ISHostMAC || Browser.RPC_FT_H_OSTYPE != 1)
                {
                    _bufferSize = 1024 * 50;
                }
                else
                {
                    _bufferSize = 1024 * 150;
                }
            }
            else
            {
                _bufferSize = 1024 * 50;
            }

            RPCFTLog.WriteLogFile("Total size to be transferred : " + BInstance.TotalBackupSetSize);
            RPCFTLog.WriteLogFile("Actual size to be transferred for current chunk : " + size);

            try
            {
                 // Sizes {a: 5 MB, b: 9 MB, c: 1 MB} become the order b, a, c. The loops below
                 // read the i-th entry with ElementAt, so they depend on the new dictionary
                 // enumerating in this insertion order.
                 temp_FTDict = temp_FTDict.OrderByDescending(c => c.Value).ToDictionary(x => x.Key, x => x.Value);

                // The loops below pass positions of this sorted list to upload_file, so a resume
                // must find the host's file by its position here: V2HFileDict now maps each
                // file's destination path, as the host names it, to that position.
                V2HFileDict = new Dictionary<string, int>();
                int position = 0;
                foreach (string sortedPath in temp_FTDict.Keys)
                {
                    // With root C:\Data and destination D:\Backup, the file C:\Data\x\b.bin is
                    // keyed as D:\Backup\x\b.bin at its sorted position. A repeated destination
                    // keeps its first position, but position still advances.
                    string destPath = sortedPath.Substring(m_strSource_parent_path.Length).TrimStart(new char[] { '\\' });
                    destPath = m_strDest_parent_path.EndsWith("\\") ? m_strDest_parent_path + destPath : m_strDest_parent_path + "\\" + destPath;
                    if (!V2HFileDict.ContainsKey(destPath))
                    {
                        V2HFileDict.Add(destPath, position);
                    }
                    position++;
                }
                m_nResumeStep = 1;

                // Two streams are used only when the set exceeds 10 MiB, more than one file is to
                // be sent, and the host passes VersionCheckForDualEngine.
                if (BInstance.TotalBackupSetSize > 10 * (1024 * 1024) && temp_FTDict.Count() > 1 && Browser.VersionCheckForDualEngine() >= 0)
                {
                    RPCFTLog.WriteLogFile("Parallel transfer");
                    if (App.connType == Constants.CLIENT_CONN_WS || App.connType == Constants.AGENT_CONN_WS)
                    {
                        // Fix 1571: Creating Socket for second Engine
                        if ((BInstance.webSock2 == null) || (BInstance.webSock2 != null && !BInstance.webSock2.isConnected_Con2))
                        {
                            byte[] messagefi = new byte[1];
                            messagefi[0] = 0xE7;
                            SocketCommunication.GetInstance.Send(messagefi, 1);

                            BInstance.StartParallel_SecTCPConnection();
                        }
                    }

                    // The flag is raised before the second thread starts. That thread lowers it
                    // when its half is done.
                    BInstance.Flag_NeedWebSock2 = true;
                    m_nResumeStep = 2;

                    //
                    //This is Main Thread to handle with transferring half file.
                    //Another Thread(Sub thread) is handling with transferring another half file.
                    //Created Thread with STA Option for using CrossThreaded option.
                    Thread backgroundThread = new Thread(() => StartThreadforFT_VToH(temp_FTDict));
                    backgroundThread.SetApartmentState(ApartmentState.STA);
                    backgroundThread.Start();

                    //
                    //Main Thread
                    //
                    for (int i = 0; i < temp_FTDict.Count(); i += 2)
                    {
                        upload_file(temp_FTDict.ElementAt(i).Key, ref m_stopwatch, ref i);
                    }

                    RPCFTLog.WriteLogFile("Parallel transfer half part finished");
                    // Join waits for the odd half to finish before the closing 0x35 is sent. Only
                    // a thread that never started is not joined.
                    if (backgroundThread.ThreadState != System.Threading.ThreadState.Unstarted)
                    {
                        backgroundThread.Join();
                    }
                    RPCFTLog.WriteLogFile("after join");
                }
                else
                {
                    RPCFTLog.WriteLogFile("Normal transfer block");
                    //
                    //Main Thread
                    //
                    for (int i = 0; i < temp_FTDict.Count(); i++)
                    {
                        upload_file(temp_FTDict.ElementAt(i).Key, ref m_stopwatch, ref i);
                    }
                }
            }
            catch (Exception e)
            {
                App.abortFT = true;
                RPCFTLog.WriteLogFile("Exception while uploading : " + e.Message);
            }
            try
            {
                // The single byte 0x35, which the failure log calls Loop Complete, goes out on
                // stream 0 after all files unless the transfer was aborted. A failure to send it
                // is only logged.
                if (!App.abortFT)
                {
                    byte[] message = new byte[1];
                    message[0] = 0x35;
                    SocketCommunication.GetInstance.Send(message, 1);
                }
            }
            catch (Exception)
            {
                RPCFTLog.WriteLogFile("Could not send Loop Complete to host");
            }
        }

        /// <summary>
        /// Body of the second upload thread. It sends the odd positions of the sorted list on con
        /// 1, then lowers Flag_NeedWebSock2. It shares m_stopwatch, _bufferSize and V2HFileDict
        /// with the main thread, and uses m_Size_Con2 and m_strLMD_Con2 for its files.
        /// </summary>
        private void StartThreadforFT_VToH(Dictionary<string, long> temp_FTDict)    // for Parallel_Transfer
        {
            for (int i = 1; i < temp_FTDict.Count(); i += 2)
            {
                upload_file(temp_FTDict.ElementAt(i).Key, ref m_stopwatch, ref i, 1);
            }
            BInstance.Flag_NeedWebSock2 = false;
            RPCFTLog.WriteLogFile("Parallel thread ended");
        }


        /// <summary>
        /// Data phase for copy and paste and drag and drop. It walks the list in its original order
        /// on one stream, asks the host to create each folder by its path relative to the source
        /// root, and sends each file through upload_file. A stop or abort ends the walk early.
        /// Nothing is sorted and no overwrite question is asked. The same closing 0x35 as in
        /// upload_data follows unless the transfer was aborted.
        /// </summary>
        public void upload_dataForDragAndDrop(ref Stopwatch stopwatch)
        {
            RPCFTLog.WriteLogFile("Starting fT for DnD");
            m_ftList.Reverse();
            RPCFTLog.WriteLogFile("Count = " + m_ftList.Count);
            for (int item = m_ftList.Count - 1; item >= 0; item--)
            {
                // The keys here stay as source paths at their reversed-list index. The rule
                // InitiateResumeBackupV2H applies when it moves an index comes from m_nResumeStep,
                // which is 0 in a fresh instance.
                if (!V2HFileDict.ContainsKey(m_ftList[item]))
                {
                    V2HFileDict.Add(m_ftList[item], item);
                }
                if (Directory.Exists(m_ftList[item]))
                {
                    if (!App.ISHostMAC || (App.ISHostMAC && Browser.VersionCheckForAckFix() >= 0))
                    {
                        bool Retry = false;
                        int nRetryCount = 0;
                        do
                        {
                            try
                            { 
                                String strPath = m_ftList[item];
                                String itemName = strPath.Substring(m_strSource_parent_path.Length);
                                string strDepo = string.Empty;
                                if (itemName.StartsWith("\\"))
                                {
                                    itemName = itemName.TrimStart(new char[] { '\\' });
                                }
                                // Only the part after the source root is sent: root C:\Data and
                                // folder C:\Data\a\b give a\b.
                                strDepo = itemName;

                                // A refused folder is logged and the walk goes on, so the files
                                // inside it are still attempted.
                                if (RemoteNewFolderForAsyncForDragAndDrop(strDepo) == false)
                                {
                                    RPCFTLog.WriteLogFile("Creating folder at "+strDepo+" failed");
                                }
                                Retry = false;
                                nRetryCount = 0;
                            }
                            catch (Exception ex)
                            {
                                if (!App.suiteLaunch && nRetryCount == 0)
                                {
                                    BInstance.ClientPipe.WriteMessage("105|network break down");
                                    RPCFTLog.WriteLogFile("105|network break down....." + ex.ToString());
                                }
                                BInstance.Connectionestablished = false;
                                if (nRetryCount == 0)
                                {
                                    BInstance.UpdateConnectionStatus("Connection failed. Retrying..");
                                }
                                bool isSocketConnected = SocketCommunication.GetInstance.CheckIfConnected();
                                RPCFTLog.WriteLogFile("exception: " + ex.ToString());
                                RPCFTLog.WriteLogFile("suiteLaunch: " + App.suiteLaunch.ToString() + " IsReconnecting: " + App.SuiteReconnect.ToString() + " SocketConnected: " + isSocketConnected.ToString());
                                if (App.suiteLaunch && !App.SuiteReconnect && !isSocketConnected)
                                {
                                    if (BInstance.SuiteReconnectionThread == null)
                                    {
                                        RPCFTLog.WriteLogFile("Launching Suite Reconnection thread");
                                        BInstance.SuiteReconnectionThread = new Thread(BInstance.StartSuiteReconnection);
                                        BInstance.SuiteReconnectionThread?.Start();
                                    }
                                    else if (!BInstance.SuiteReconnectionThread.IsAlive)
                                    {
                                        RPCFTLog.WriteLogFile("Launching Suite reconnection thread");
                                        BInstance.SuiteReconnectionThread = new Thread(BInstance.StartSuiteReconnection);
                                        BInstance.SuiteReconnectionThread?.Start();
                                    }
                                }
                                if (ExecuteWithDelay(ref Retry, ref nRetryCount))
                                {
                                    break;
                                }
                            }
                        } while (Retry);

                        // A stop or abort after a folder ends the whole walk, not just this
                        // folder.
                        if (App.stopFT)
                        {
                            break;
                        }
                        if (App.abortFT)
                        {
                            break;
                        }
                    }
                    else
                    {
                        // Older Mac hosts get no folder requests, and the user is told that empty
                        // or access-denied folders are not created.
                        RPCFTLog.WriteLogFile("Connected MAC host machine : Ignoring Empty / Access denied folder creation");
                        BInstance.UpdateErrorMessage("Connected MAC host machine" + Environment.NewLine + " Ignoring Empty / Access denied folder creation");
                    }
                }
                else
                {
                    RPCFTLog.WriteLogFile("File: " + m_ftList[item]);
                    // item is passed by ref, so a resume inside upload_file can change where the
                    // downward loop continues.
                    upload_file(m_ftList[item], ref stopwatch, ref item);
                    if (App.stopFT || App.abortFT)
                    {
                        break;
                    }
                }
            }
            try
            {
                // The closing byte is the same as in upload_data and, as there, is not sent after
                // an abort.
                if (!App.abortFT)
                {
                    byte[] message = new byte[1];
                    message[0] = 0x35;
                    SocketCommunication.GetInstance.Send(message, 1);
                }
            }
            catch (Exception)
            {
                RPCFTLog.WriteLogFile("Could not send Loop Complete to host");
            }
        }

        /// <summary>
        /// Sends one file with retry and resume. The first attempt sends 0x11 and then the whole
        /// file. After a failure, the file is checked against the size and last-write text
        /// StartFileTransfer recorded for this con. If both still match, 0x23 is sent and the
        /// transfer continues from the host's offset in InitiateResumeBackupV2H; otherwise 0x11 is
        /// sent and the whole file goes again.
        /// </summary>
        public void upload_file(string strPath, ref System.Diagnostics.Stopwatch stopwatch, ref int item, int con = 0)
        {
            RPCFTLog.WriteLogFile(" upload_file Log  con : "+ con+ " and  " + strPath);
            String temppath = string.Empty;
            // Stop and abort are tested once on entry. A stop raised later ends the chunk loops
            // instead.
            if (!App.stopFT)
            {
                bool Retry = false;
                int nRetryCount = 0;
                if (!App.abortFT)
                {
                    nRetryCount = 0;
                    while (true)
                    {
                        // Nothing is attempted while startresumefunctionality is false, and the
                        // loop keeps re-testing it. The catch clears it, so each retry waits until
                        // the flag is set again.
                        if (BInstance.startresumefunctionality)
                        {
                            try
                            {
                                if (Retry)
                                {
                                    // temppath holds strPath once a failure has happened. A retry
                                    // with temppath empty does nothing on this pass.
                                    if (temppath != string.Empty)
                                    {
                                        FileInfo fileinfo = new FileInfo(temppath);
                                        long sizetobereceived = fileinfo.Length;
                                        string strLastModifiedDate = fileinfo.LastWriteTime.ToString("MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                                        bool sizeandlmd_rfile = false;
                                        // Each stream compares against its own recorded size and
                                        // date, so the two threads do not mix up their files'
                                        // details.
                                        if (con == 0)
                                            sizeandlmd_rfile = (m_strLMD == strLastModifiedDate && m_Size == sizetobereceived);
                                        else
                                            sizeandlmd_rfile = (m_strLMD_Con2 == strLastModifiedDate && m_Size_Con2 == sizetobereceived);
                                        // For example, a file recorded at 5,000,000 bytes that
                                        // still has 5,000,000 bytes and the same date text is
                                        // resumed. If it now has 5,000,100 bytes, it is resent
                                        // from the start.
                                        if (sizeandlmd_rfile == true)
                                        {
                                            byte[] data = new byte[1];
                                            data[0] = 0x23;
                                            RPCFTLog.WriteLogFile("sending 35 command from resume with : " + con);
                                            SocketCommunication.GetInstance.Send(data, 1, con);

                                            if (stopwatch.IsRunning == false)
                                            {
                                                stopwatch.Start();
                                            }

                                            // indexNum is the caller's loop index, passed by ref.
                                            // InitiateResumeBackupV2H may move it when the host
                                            // names another file.
                                            InitiateResumeBackupV2H(temppath, ref stopwatch, ref item, con);
                                        }
                                        else
                                        {
                                            RPCFTLog.WriteLogFile(temppath + " was changed at the Viewer.");
                                            byte[] data = new byte[1];
                                            data[0] = 0x11;
                                            RPCFTLog.WriteLogFile("sending 17 command from resume with : " + con);
                                            SocketCommunication.GetInstance.Send(data, 1, con);
                                            temppath = string.Empty;
                                            ReadFile(strPath, ref stopwatch, con);
                                        }
                                    }
                                }
                                else
                                {
                                    RPCFTLog.WriteLogFile("sending 17 command with : " + con);
                                    // The 0x11 byte goes out before StartFileTransfer sends the
                                    // file header on the same stream.
                                    byte[] data = new byte[1];
                                    data[0] = 0x11;
                                    SocketCommunication.GetInstance.Send(data, 1, con);
                                    temppath = string.Empty;
                                    ReadFile(strPath, ref stopwatch, con);
                                }
                                // Success on either path clears the retry state, and the test at
                                // the bottom then leaves the loop.
                                Retry = false;
                                nRetryCount = 0;
                            }
                            catch (ThreadAbortException texc)
                            {
                                RPCFTLog.WriteLogFile(" Thread aborted : " + texc.InnerException);
                            }
                            catch (Exception ex)
                            {
                                RPCFTLog.WriteLogFile("Entering into exception block while uploading data with con : " + con);
                                BInstance.startresumefunctionality = false;
                                if(!App.dragAndDrop && !App.CopyAndPaste && !App.H2VCopyAndPaste && !App.suiteLaunch && nRetryCount == 0)
                                {
                                    BInstance.ClientPipe.WriteMessage("105|network break down");
                                    RPCFTLog.WriteLogFile("network break down....." + ex.ToString());
                                }

                                temppath = strPath;
                                if (stopwatch.IsRunning == true)
                                {
                                    stopwatch.Stop();
                                }
                                // The second stream retries with no delay and no retry limit;
                                // startresumefunctionality holds it until the flag is set again.
                                // Only stream 0 counts retries and can give up.
                                if (con != 0)
                                {
                                    Retry = true;
                                }
                                else
                                {
                                    BInstance.Connectionestablished = false;
                                    if (nRetryCount == 0)
                                    {
                                        BInstance.UpdateConnectionStatus("Connection failed. Retrying..");
                                    }
                                    // After 100 retries, ExecuteWithDelay sets abortFT and this
                                    // file's loop ends.
                                    if (ExecuteWithDelay(ref Retry, ref nRetryCount))
                                    {
                                        break;
                                    }
                                    RPCFTLog.WriteLogFile(" ResumeFile backup filepath  " + temppath);
                                    bool isSocketConnected = SocketCommunication.GetInstance.CheckIfConnected();
                                    RPCFTLog.WriteLogFile("exception: " + ex.ToString());
                                    if (App.TestingLogEnable)
                                    {
                                        RPCFTLog.WriteLogFile("suiteLaunch: " + App.suiteLaunch.ToString() + " IsReconnecting: " + App.SuiteReconnect.ToString() + " SocketConnected: " + isSocketConnected.ToString());
                                    }
                                    if (App.suiteLaunch && !App.SuiteReconnect && !isSocketConnected)
                                    {
                                        // Fix 1571: Dispose connection of websocket2 due to connection failure of host
                                        if(BInstance.webSock2 != null)
                                        {
                                            BInstance.webSock2.CloseConnection();
                                        }
                                        if (BInstance.SuiteReconnectionThread == null)
                                        {
                                            RPCFTLog.WriteLogFile("Suite Reconnection...");
                                            BInstance.SuiteReconnectionThread = new Thread(BInstance.StartSuiteReconnection);
                                            BInstance.SuiteReconnectionThread?.Start();
                                        }
                                        else if (!BInstance.SuiteReconnectionThread.IsAlive)
                                        {
                                            RPCFTLog.WriteLogFile("Suite reconnection...");
                                            BInstance.SuiteReconnectionThread = new Thread(BInstance.StartSuiteReconnection);
                                            BInstance.SuiteReconnectionThread?.Start();
                                        }
                                    }
                                }
                            }
                            if (Retry == false)
                            {   
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resume step for one file. The host sends the path it expects and the byte offset it
        /// already holds. This method reads the local file from that offset in 50 KiB chunks, sends
        /// them in the same way as StartFileTransfer, reads one-byte acks when
        /// VersionCheckForAckFix allows, and ends with a 0 or -5 int.
        /// </summary>
        private void InitiateResumeBackupV2H(string strResumeFilePath, ref System.Diagnostics.Stopwatch stopwatch, ref int indexNum, int con)
        {
            // This resets the chunk size for both streams because _bufferSize is shared, so a 150
            // KiB upload continues at 50 KiB after any resume.
            _bufferSize = 1024 * 50;
            RPCFTLog.WriteLogFile(" InitiateResumeBackupV2H start ");
            int start = 0;
            FileInfo fileinfotemp = new FileInfo(strResumeFilePath);
            long size = fileinfotemp.Length;
            string strExtension = System.IO.Path.GetExtension(strResumeFilePath);
            bool includes = false;
            // includes is true when the extension followed by a bar occurs in
            // RPCConstants.EXCLUDE_EXTN; such chunks are sent without compression. For a file with
            // no extension the search is for the bar alone.
            includes = RPCConstants.EXCLUDE_EXTN.Contains(strExtension + "|");
            // The + 1 drops the separator after the source root. Root C:\Data and file
            // C:\Data\a.txt give a.txt, and the expected remote path becomes D:\Backup\a.txt.
            String strSourceFilePath = strResumeFilePath.Substring(m_strSource_parent_path.Length + 1);
            string temppath = string.Empty;
            if (strSourceFilePath.StartsWith("\\"))
            {
                strSourceFilePath = strSourceFilePath.TrimStart(new char[] { '\\' });
            }


            if (m_strDest_parent_path.EndsWith("\\"))
            {
                temppath = m_strDest_parent_path + strSourceFilePath;
            }
            else
            {
                temppath = m_strDest_parent_path + "\\" + strSourceFilePath;

            }

            byte[] responsepathlen = new byte[sizeof(int)];
            // The resume reply starts with a 4-byte length of the host's path on this stream.
            SocketCommunication.GetInstance.Receive(ref responsepathlen, 4,0,con);
            int tempsize = BitConverter.ToInt32(responsepathlen, 0);
            // A zero, negative or oversized length returns before the offset is read, without
            // sending anything. upload_file then clears its retry state and treats the file as
            // done.
            if (tempsize < 1)
            {
                RPCFTLog.WriteLogFile("Resume Length < 1 received from host");
                return;
            }
            if (tempsize > MaxReceivedFieldLength)
            {
                RPCFTLog.WriteLogFile("Resume Length out of range received from host: " + tempsize);
                return;
            }
            byte[] responsepath = new byte[tempsize];
            SocketCommunication.GetInstance.Receive(ref responsepath, tempsize,0,con);
            string newPath = System.Text.Encoding.UTF8.GetString(responsepath);
            newPath = BInstance.WindowsPath(newPath);
             // If the host names a different file than expected, the caller's index is moved
             // through V2HFileDict, which holds positions in the list the caller walks. In
             // upload_data's upward walk the index is set one step before the host's file, so
             // that file is sent next; with two streams only a file of this stream's positions
             // (even for con 0, odd for con 1) is moved to. In the drag-and-drop walk the caller's
             // loop continues from the entry just before the host's file.
             if (newPath.Trim() != temppath.Trim())
             {
                RPCFTLog.WriteLogFile("newPath: "+newPath+" TempItem: "+temppath);
                int indexOf = -1;
                if(V2HFileDict.TryGetValue(newPath.Trim(), out indexOf))
                {
                    if (m_nResumeStep > 0)
                    {
                        if (m_nResumeStep == 1 || indexOf % 2 == con)
                        {
                            indexNum = indexOf - m_nResumeStep;
                        }
                        else
                        {
                            RPCFTLog.WriteLogFile("V2H RESUME: host named a file of the other stream " + indexOf.ToString());
                        }
                    }
                    // In the drag-and-drop walk an index of 1 falls into the error branch along
                    // with negative values. Only indexes of 2 or more move the position, and 0 is
                    // only logged.
                    else if (indexOf > 1)
                    {
                        indexNum = indexOf - 1;
                    }
                    else if (indexOf == 0)
                    {
                        RPCFTLog.WriteLogFile("temp = 0");
                    }
                    else
                    {
                        RPCFTLog.WriteLogFile("V2H RESUME ERROR DUE TO INVALID OUT VALUE " + indexOf.ToString());
                    }
                }
                else
                {
                    RPCFTLog.WriteLogFile("V2H RESUME ERROR DUE TO MISMATCH IN FILPATH RECEIVED FROM HOST");
                }
            }
            else
            {
                RPCFTLog.WriteLogFile("MATCH: newPath: " + newPath + " TempItem: " + temppath);
            }    
            byte[] resumestart = new byte[8];
            SocketCommunication.GetInstance.Receive(ref resumestart, 8,0,con);
            // The offset is where the host's copy ends. For example, 102,400 means two 50 KiB
            // chunks arrived, so reading starts at the third.
            long resumeres = BitConverter.ToInt64(resumestart, 0);

            try
            {
                FileStream fs = new FileStream(strResumeFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // The buffer holds one whole chunk, so every later read of _bufferSize fits in it,
                // whatever the file's length.
                long count11 = _bufferSize;
                byte[] arr = new byte[count11];
                fs.Seek(resumeres, SeekOrigin.Begin);
                int temp = 0;
                try
                {
                    // A failed first read counts as end of file.
                    temp = fs.Read(arr, 0, Convert.ToInt32(count11));
                }
                catch(Exception)
                {
                    temp = 0;
                }
                // An offset at or beyond the end of the file reads 0 bytes. A single int 0 is then
                // sent and the method returns.
                if (temp == 0)
                {
                    fs.Dispose();
                    byte[] resizeins = BitConverter.GetBytes(0);
                    SocketCommunication.GetInstance.Send(resizeins, 4, con);
                    return;
                }
                // When VersionCheckForAckFix is negative, no ack bytes are read anywhere in this
                // loop.
                int srver1 = ObbeZa.Browser.VersionCheckForAckFix();
                while (temp > 0)
                {  
                    // On WebSocket connections, each run of 100 chunks adds a 50 ms pause. With 50
                    // KiB chunks that is one pause per 5,120,000 bytes.
                    if (start >= 100)
                    {
                        start = 0;
                        if (App.connType == Constants.CLIENT_CONN_WS || App.connType == Constants.AGENT_CONN_WS)
                        {
                            Thread.Sleep(50);
                        }
                    }

                    // Only the bytes read are sent: the first read after the resume offset may
                    // end before the buffer does.
                    byte[] chunk = arr;
                    if (temp < arr.Length)
                    {
                        chunk = new byte[temp];
                        Buffer.BlockCopy(arr, 0, chunk, 0, temp);
                    }
                    // The extension test above picks the sender: listed extensions skip
                    // compression.
                    if (includes == false)
                    {
                        SendChunkForProcessingWithoutEncryption(chunk, chunk.Length, con);
                    }
                    else
                    {
                        SendChunkForProcessingWithoutEncryptionCompression(chunk, chunk.Length, con);
                    }

                    start++;
                    if (App.stopFT == true)
                    {
                        break;
                    }
                    if ((object)BInstance != null)
                    {
                        // The first progress update passes the file size, while later ones pass
                        // the resume offset instead.
                        BInstance.UpdateComment(strResumeFilePath, chunk.Length, size, stopwatch.Elapsed, con, ProgressBarStatusChangedcallback);
                    }
                    // The next chunk is read before the ack for the chunk just sent. So the ack
                    // reads below settle the previous chunk, and together with the two reads in
                    // the short-piece branch, one ack byte is read per chunk sent.
                    temp = fs.Read(arr, 0, _bufferSize);
                    // A short, non-empty read is the last piece. It is copied to an exact-size
                    // array and sent, and the loop ends after the final acks.
                    if (temp < _bufferSize && temp > 0)
                    {
                        byte[] temp1 = new byte[temp];
                        for (int intitem = 0; intitem < temp; intitem++)
                        {
                            temp1[intitem] = arr[intitem];
                        }
                        if ((temp != 0) && (temp < _bufferSize))
                        {
                            if (includes == false)
                            {
                                SendChunkForProcessingWithoutEncryption(temp1, temp1.Length, con);
                            }
                            else
                            {
                                SendChunkForProcessingWithoutEncryptionCompression(temp1, temp1.Length, con);
                            }

                            start++;
                            if (App.stopFT == true)
                            {
                                break;
                            }
                            if ((object)BInstance != null)
                            {
                                BInstance.UpdateComment(strResumeFilePath, temp1.Length, resumeres, stopwatch.Elapsed, con, null);
                            }

                            // Without acks, the loop ends right after the last piece is sent.
                            if (srver1 < 0)
                            {
                                break;
                            }

                            // Two single bytes are read: one settles the previous full chunk and
                            // one the piece just sent. Only the first byte of this 4-byte array is
                            // filled.
                            byte[] sresult_ack = new byte[sizeof(int)];
                            SocketCommunication.GetInstance.Receive(ref sresult_ack, 1, 0, con);

                            byte[] responseDf = new byte[1];
                            SocketCommunication.GetInstance.Receive(ref responseDf, 1, 0, con);
                            break;
                        }
                    }
                    else
                    {
                        // A full chunk, or end of file, reads one ack byte for the chunk sent
                        // before this read. If that byte is RPC_FT_CMD_V2H_ACK_DATASEND_STOP, -5
                        // is sent and the method returns without the closing 0.
                        if (srver1 >= 0)
                        {
                            byte[] sresult_ack = new byte[1];
                            SocketCommunication.GetInstance.Receive(ref sresult_ack, 1, 0, con);
                            if (sresult_ack[0] == BrowserConstants.RPC_FT_CMD_V2H_ACK_DATASEND_STOP)
                            {
                                RPCFTLog.WriteLogFile("Stop next chunk of data");
                                byte[] signchnks = BitConverter.GetBytes(-5);
                                SocketCommunication.GetInstance.Send(signchnks, 4, con);
                                RPCFTLog.WriteLogFile("Upload Stopped by host");
                                fs.Dispose();
                                return;
                            }
                        }
                    }
                }
                fs.Dispose();

                if (App.connType == Constants.CLIENT_CONN_WS || App.connType == Constants.AGENT_CONN_WS)
                {
                    // After the loop, start is between 0 and 101, so this 10 ms pause runs only
                    // when the final short piece took it past 100.
                    if (start > 100)
                    {
                        Thread.Sleep(10);
                    }
                }

                // The file ends with a 4-byte 0, or -5 if a stop ended the loop.
                temp = 0;
                if (App.stopFT)
                {
                    temp = -5;
                }
                byte[] result = BitConverter.GetBytes(temp);
                SocketCommunication.GetInstance.Send(result, sizeof(int), con);
            }

            catch (UnauthorizedAccessException)
            {
                // A file that cannot be opened or read sets V2HReadFailure and sends a bare 0, and
                // upload_file treats the file as finished.
                App.V2HReadFailure = true;
                RPCFTLog.WriteLogFile("UnauthorizedAccessException - when trying to fetch file");
                byte[] responseerroraccess = BitConverter.GetBytes(0);
                SocketCommunication.GetInstance.Send(responseerroraccess, 4, con);
            }
            catch (IOException)
            {
                App.V2HReadFailure = true;
                RPCFTLog.WriteLogFile("System.IO.IOException - when trying to fetch file");
                byte[] response32 = BitConverter.GetBytes(0);
                SocketCommunication.GetInstance.Send(response32, 4, con);
            }
        }

        /// <summary>
        /// Asks the host on stream 0 to create a folder: command byte 1, then the length-prefixed
        /// UTF-8 name, then a 4-byte reply compared with RPC_FT_CMD_NEW_FOLDER_SUCCESS. Any other
        /// reply logs a line and returns false.
        /// </summary>
        private bool RemoteNewFolderForBackup(string folderName)
        {
            byte[] cmd = new byte[1];
            cmd[0] = 1;
            byte[] folderNameInBytes = Encoding.UTF8.GetBytes(folderName);
            int iBuff = folderNameInBytes.Length;

            SocketCommunication.GetInstance.Send(cmd, 1);
            SocketCommunication.GetInstance.Send(BitConverter.GetBytes(iBuff), sizeof(int));
            SocketCommunication.GetInstance.Send(folderNameInBytes, iBuff);
            byte[] resultF = new byte[sizeof(int)];
            object[] arguments = new object[] { resultF, m_sock, 4 };
            SocketCommunication.GetInstance.Receive(ref resultF, 4, 0);
            if (BitConverter.ToInt32(resultF, 0) == BrowserConstants.RPC_FT_CMD_NEW_FOLDER_SUCCESS)
            {
                return true;
            }
            else
            {
                RPCFTLog.WriteLogFile("Folder creation faile...." + folderName);
                return false;
            }
            
        }
        
        /// <summary>
        /// Same exchange as RemoteNewFolderForBackup, but with the drag-and-drop folder command.
        /// upload_dataForDragAndDrop passes the path relative to the source root.
        /// </summary>
        private bool RemoteNewFolderForAsyncForDragAndDrop(string folderName)
        {
            byte[] cmd = new byte[1];
            cmd[0] = (byte)BrowserConstants.ft_commands.RPC_FT_CMD_NEW_FOLDER_DRAG_AND_DROP;
            byte[] folderNameInBytes = Encoding.UTF8.GetBytes(folderName);
            int iBuff = folderNameInBytes.Length;


            SocketCommunication.GetInstance.Send(cmd, 1);
            SocketCommunication.GetInstance.Send(BitConverter.GetBytes(iBuff), sizeof(int));
            SocketCommunication.GetInstance.Send(folderNameInBytes, iBuff);
            byte[] resultF = new byte[sizeof(int)];
            object[] arguments = new object[] { resultF, m_sock, 4 };
            SocketCommunication.GetInstance.Receive(ref resultF, 4, 0);
            if (BitConverter.ToInt32(resultF, 0) == BrowserConstants.RPC_FT_CMD_NEW_FOLDER_SUCCESS)
            {
                return true;
            }
            else
            {
                RPCFTLog.WriteLogFile("Folder creation faile...." + folderName);
                return false;
            }

        }

        /// <summary>
        /// Folder request on the chosen stream, with the same command byte 1 and reply check and
        /// con passed to every send and receive. upload_data calls it with con 0 and the full
        /// remote path.
        /// </summary>
        private bool RemoteNewFolderForAsync(string folderName, int con)
        {
            byte[] cmd = new byte[1];
            cmd[0] = 1;
            byte[] folderNameInBytes = Encoding.UTF8.GetBytes(folderName);
            int iBuff = folderNameInBytes.Length;


            SocketCommunication.GetInstance.Send(cmd, 1, con);
            SocketCommunication.GetInstance.Send(BitConverter.GetBytes(iBuff), sizeof(int), con);
            SocketCommunication.GetInstance.Send(folderNameInBytes, iBuff, con);
            byte[] resultF = new byte[sizeof(int)];
            object[] arguments = new object[] { resultF, m_sock, 4 };
            SocketCommunication.GetInstance.Receive(ref resultF, 4, 0, con);
            if (BitConverter.ToInt32(resultF, 0) == BrowserConstants.RPC_FT_CMD_NEW_FOLDER_SUCCESS)
            {
                return true;
            }
            else
            {
                RPCFTLog.WriteLogFile("Folder creation faile...." + folderName);
                return false;
            }

        }

        /// <summary>
        /// Completion callback for an asynchronous send. It takes the socket from the async state,
        /// stores it in m_sock and ends the send. Errors are logged, not rethrown.
        /// </summary>
        public void SendCallbackAsync(IAsyncResult ar)
        {
            try
            {
                m_sock = (Socket)ar.AsyncState;
                int SentBytes = m_sock.EndSend(ar);
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile(" Exception in SendCallbackAsync  " + e.ToString());
            }
        }

        /// <summary>
        /// Entry point used by upload_file; the work happens in StartFileTransfer.
        /// </summary>
        public void ReadFile(string strSourceFilePath, ref System.Diagnostics.Stopwatch stopwatch, int con)
        {
            StartFileTransfer(strSourceFilePath, ref stopwatch, con);
        }
        /// <summary>
        /// Sends one whole file on stream con. A header of path, size and last-write text comes
        /// first, then the data in chunks of up to _bufferSize bytes, with ack bytes read when
        /// VersionCheckForAckFix allows, and finally a 4-byte 0 or -5. The size and date are
        /// recorded for a later resume, and time adds up in the shared stopwatch.
        /// </summary>
        private void StartFileTransfer(string strSourceFilePath, ref System.Diagnostics.Stopwatch stopwatch, int con) //This function sends a file from viewer
        {
            RPCFTLog.WriteLogFile(" StartFileTransfer Log with con : " + con + " and  " + strSourceFilePath);
            bool includes = false;
            int start = 0;
            int iBuff;
            string temp = string.Empty;
            // Plain uploads name the file by its remote path, built as in
            // send_upload_list_info_to_host. The copy-and-paste, drag-and-drop and H2V copy-paste
            // modes send the local path unchanged.
            if (!App.dragAndDrop && !App.CopyAndPaste && !App.H2VCopyAndPaste)
            {
                string temp2 = strSourceFilePath.Substring(m_strSource_parent_path.Length);
                if (temp2.StartsWith("\\"))
                {
                    temp2 = temp2.TrimStart(new char[] { '\\' });
                }

                if (m_strDest_parent_path.EndsWith("\\"))
                {
                    temp = m_strDest_parent_path + temp2;
                }
                else
                {
                    temp = m_strDest_parent_path + "\\" + temp2;
                }
            }
            else
            {
                RPCFTLog.WriteLogFile("DnD path: " + strSourceFilePath);
                temp = strSourceFilePath;

            }

            RPCFTLog.WriteLogFile("path: " + temp);
            string strExtension = System.IO.Path.GetExtension(strSourceFilePath);
            // A listed extension sends chunks uncompressed. Other files go through compression,
            // and the non-WebSocket forms also encrypt.
            includes = ObbeZa.RPCConstants.EXCLUDE_EXTN.Contains(strExtension + "|");
            RPCFTLog.WriteLogFile(" strSourceFilePath for FileInfo :  " + strSourceFilePath);
            FileInfo fileinfo = new FileInfo(strSourceFilePath);
            long sizetobesent = 0;
            string strLastModifiedDate = string.Empty;
            // Size and date are stored per stream before anything is sent, so a failure mid-file
            // leaves upload_file the values it needs for the unchanged-file test.
            if (con == 0)
            {
                sizetobesent = fileinfo.Length;
                m_Size = sizetobesent;
                strLastModifiedDate = m_strLMD = fileinfo.LastWriteTime.ToString("MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                sizetobesent = fileinfo.Length;
                m_Size_Con2 = sizetobesent;
                strLastModifiedDate = m_strLMD_Con2 = fileinfo.LastWriteTime.ToString("MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            }

            byte[] strFileName = System.Text.Encoding.UTF8.GetBytes(temp);
            iBuff = strFileName.Length;
            byte[] stringlength = BitConverter.GetBytes(iBuff);
            RPCFTLog.WriteLogFile(" FilePath  [" + temp + "]");

            byte[] filesize = BitConverter.GetBytes(sizetobesent);
            byte[] lmdr = System.Text.Encoding.UTF8.GetBytes(strLastModifiedDate);
            int iBuffr = lmdr.Length;
            byte[] lengthr = BitConverter.GetBytes(iBuffr);

            try
            {
                FileStream fs = new FileStream(strSourceFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // The buffer is never larger than the file. With the default chunk size, a
                // 10,000-byte file gets a 10,000-byte array and a 1,000,000-byte file gets a
                // 51,200-byte array.
                long count11 = Math.Min(_bufferSize, fs.Length);
                byte[] arr = new byte[count11];
                int temp1 = 0;
                int count1 = (int)count11;
                try
                {
                    temp1 = fs.Read(arr, 0, count1);
                }
                catch(Exception)
                {
                    temp1 = 0;
                }

                // The header goes out only after the file has opened and the first read has run.
                // If opening fails, only the catch's 0 is sent, with no header.
                SocketCommunication.GetInstance.Send(stringlength, sizeof(int), con);
                SocketCommunication.GetInstance.Send(strFileName, iBuff, con);
                SocketCommunication.GetInstance.Send(filesize, sizeof(long), con);
                SocketCommunication.GetInstance.Send(lengthr, sizeof(int), con);
                SocketCommunication.GetInstance.Send(lmdr, iBuffr, con);
                // An empty or unreadable file is sent as the header plus an int 0, with no chunks
                // and no ack.
                if (temp1 == 0)
                {
                    SocketCommunication.GetInstance.Send(BitConverter.GetBytes(0), sizeof(int), con);
                    fs.Dispose();
                    return;
                }
                
                // Start resumes the stopwatch rather than resetting it, so Elapsed keeps growing
                // across files and across both threads.
                stopwatch.Start();
                if(App.TestingLogEnable)
                {
                    RPCFTLog.WriteLogFile("Conntype: " + App.connType.ToString() + ", compression: " + (!includes).ToString());
                }
                int srver = ObbeZa.Browser.VersionCheckForAckFix();
                while (temp1 > 0)
                {
                    if (start >= 100)
                    {
                        start = 0;
                       if(App.connType == Constants.CLIENT_CONN_WS || App.connType == Constants.AGENT_CONN_WS)
                        {
                            Thread.Sleep(50);
                        }
                    }
                    
                    // arr is sent whole: it is sized to the file or filled by a full read, and
                    // short pieces are copied to temp2 below.
                    if (includes == false)
                    {
                        SendChunkForProcessingWithoutEncryption(arr, arr.Length, con);
                    }
                    else
                    {
                        SendChunkForProcessingWithoutEncryptionCompression(arr, arr.Length, con);
                    }

                    start++;
                    if (App.stopFT == true)
                    {
                        break;
                    }
                    if ((object)BInstance != null)
                    {
                        BInstance.UpdateComment(strSourceFilePath, arr.Length, sizetobesent, stopwatch.Elapsed, con, ProgressBarStatusChangedcallback);
                    }
                    else
                    {
                        RPCFTLog.WriteLogFile("BInstance - NULL");
                    }


                    // A first read shorter than the chunk size means the file fit in one piece.
                    // With acks on, one ack byte is read and the loop ends.
                    if (temp1 < _bufferSize)
                    {
                        if (App.TestingLogEnable)
                        {
                            RPCFTLog.WriteLogFile("File less than 30KB");
                        }
                        if (srver < 0)
                        {
                            break;
                        }
                        byte[] sresult_ack = new byte[1];
                        SocketCommunication.GetInstance.Receive(ref sresult_ack, 1, 0, con);
                        break;
                    }
                    try
                    {
                        temp1 = fs.Read(arr, 0, _bufferSize);
                    }
                    catch (Exception)
                    {
                        temp1 = 0;
                    }

                    // A short, non-empty read is the final piece, copied to an exact-size array
                    // before it is sent.
                    if (temp1 < _bufferSize && temp1 > 0)
                    {
                        byte[] temp2 = new byte[temp1];
                        for (int intitem = 0; intitem < temp1; intitem++)
                        {
                            temp2[intitem] = arr[intitem];
                        }

                        if ((temp1 != 0) && (temp1 < _bufferSize))
                        {
                            if (includes == false)
                            {
                                SendChunkForProcessingWithoutEncryption(temp2, temp2.Length, con);
                            }
                            else
                            {
                                SendChunkForProcessingWithoutEncryptionCompression(temp2, temp2.Length, con);
                            }

                            start++;
                            if (App.stopFT == true)
                            {
                                break;
                            }
                            if ((object)BInstance != null)
                            {
                                BInstance.UpdateComment(strSourceFilePath, temp2.Length, sizetobesent, stopwatch.Elapsed, con, null);
                            }

                            if (srver < 0)
                            {
                                break;
                            }

                            // The first byte settles the last full chunk, whose ack has not been
                            // read yet, and the second settles the piece just sent.
                            byte[] sresult_ack = new byte[1];
                            SocketCommunication.GetInstance.Receive(ref sresult_ack, 1, 0, con);
                            byte[] data_ack = new byte[1];
                            SocketCommunication.GetInstance.Receive(ref data_ack, 1, 0, con);

                            break;
                        }
                    }
                    else
                    {
                        // A full chunk, or end of file, reads the ack for the chunk sent before
                        // it. A stop byte from the host is answered with -5 and ends the file
                        // without the closing 0.
                        if (srver >= 0)
                        {
                            byte[] sresult_ack = new byte[1];
                            SocketCommunication.GetInstance.Receive(ref sresult_ack, 1, 0, con);
                            if (sresult_ack[0] == BrowserConstants.RPC_FT_CMD_V2H_ACK_DATASEND_STOP)
                            {
                                RPCFTLog.WriteLogFile("Stop next chunk of data");
                                byte[] signchnks = BitConverter.GetBytes(-5);
                                SocketCommunication.GetInstance.Send(signchnks, 4, con);
                                RPCFTLog.WriteLogFile("Upload Stopped by host");
                                fs.Dispose();
                                return;
                            }
                        }
                    }
                }
                // The stopwatch pauses between files, and the next StartFileTransfer resumes it.
                stopwatch.Stop();
                fs.Dispose();

                if(App.connType == Constants.CLIENT_CONN_WS || App.connType == Constants.AGENT_CONN_WS)
                {
                    if(start > 100)
                    {
                        Thread.Sleep(10);
                    }
                }

                // Closing int for the file: 0 normally, or -5 when a stop broke the loop.
                int temp3 = 0;
                if (App.stopFT)
                {
                    temp3 = -5;
                }
                byte[] result = BitConverter.GetBytes(temp3);
                SocketCommunication.GetInstance.Send(result, sizeof(int), con);
                RPCFTLog.WriteLogFile("Upload Finished");
            }
            catch (UnauthorizedAccessException uuae)
            {
                // A failure to open or read the file sets V2HReadFailure and closes the file's
                // exchange with a 0. upload_file then returns normally, and the walk goes on to
                // the next file.
                App.V2HReadFailure = true;
                RPCFTLog.WriteLogFile("UnauthorizedAccessException - when trying to fetch file, error: "+uuae.ToString());
                SocketCommunication.GetInstance.Send(BitConverter.GetBytes(0), sizeof(int), con);
            }
            catch (IOException ioe)
            {
                App.V2HReadFailure = true;
                RPCFTLog.WriteLogFile("System.IO.IOException - when trying to fetch file, error: "+ioe.ToString());
                SocketCommunication.GetInstance.Send(BitConverter.GetBytes(0), sizeof(int), con);
            }
        }

        /// <summary>
        /// Passed to UpdateComment for the first chunk of each file. It forwards to ftp, which only
        /// the second constructor can supply.
        /// </summary>
        private void ProgressBarStatusChangedcallback(string currentpath, long rate, string displaymessage, int con)
        {
            ftp.OnProgressBarStatusChanged(currentpath, rate, displaymessage, con);
        }

        /// <summary>
        /// Sends a chunk without compression. On WebSocket connections the frame is the raw length,
        /// a 0 in the compressed-length slot, and the raw bytes. Otherwise it is the raw length,
        /// the 0, the encrypted length and the encrypted bytes. Nothing is sent once stopFT is set.
        /// </summary>
        public void SendChunkForProcessingWithoutEncryptionCompression(byte[] fileContents, long dataLength, int con = 0)
        {
            if (!App.stopFT)
            {
                if(App.connType == Constants.CLIENT_CONN_WS || App.connType == Constants.AGENT_CONN_WS)
                {
                    int chunkLength = fileContents.Length;
                    if(App.TestingLogEnable)
                    {
                        RPCFTLog.WriteLogFile("WEC: encryption: " + chunkLength.ToString());
                    }
                    byte[] chunkLenInBytes = BitConverter.GetBytes(chunkLength);
                    SocketCommunication.GetInstance.Send(chunkLenInBytes, sizeof(int), con);
                    int chunkLength1 = 0;
                    if(App.TestingLogEnable)
                    {
                        RPCFTLog.WriteLogFile("WEC: compress: " + chunkLength1.ToString());
                    }
                    byte[] chunkLenInBytes1 = BitConverter.GetBytes(chunkLength1);
                    SocketCommunication.GetInstance.Send(chunkLenInBytes1, sizeof(int), con);

                    // A 1 ms pause per chunk while the 150 KiB chunk size (153,600 bytes) is
                    // active, the same pacing the other senders use.
                    if(_bufferSize == 153600)
                    {
                        Thread.Sleep(1);
                    }
                    SocketCommunication.GetInstance.Send(fileContents, fileContents.Length, con);
                }
                else
                {
                    int chunkLength = fileContents.Length;
                    if(App.TestingLogEnable)
                    {
                        RPCFTLog.WriteLogFile("WEC: ini: " + fileContents.Length.ToString());
                    }
                    byte[] chunkLenInBytes = BitConverter.GetBytes(chunkLength);
                    SocketCommunication.GetInstance.Send(chunkLenInBytes, sizeof(int), con);

                    int chunkLength1 = 0;
                    if(App.TestingLogEnable)
                    {
                        RPCFTLog.WriteLogFile("WEC: com: " + chunkLength1.ToString());
                    }
                    byte[] chunkLenInBytes1 = BitConverter.GetBytes(chunkLength1);
                    SocketCommunication.GetInstance.Send(chunkLenInBytes1, sizeof(int), con);

                    byte[] encrypted = encryptTool.EncryptData(fileContents);
                    int chunkLength2 = encrypted.Length;
                    if(App.TestingLogEnable)
                    {
                        RPCFTLog.WriteLogFile("WEC: enc: " + chunkLength2.ToString());
                    }
                    byte[] chunkLenInBytes2 = BitConverter.GetBytes(chunkLength2);
                    SocketCommunication.GetInstance.Send(chunkLenInBytes2, sizeof(int), con);

                    if(_bufferSize == 153600)
                    {
                        Thread.Sleep(1);
                    }
                    SocketCommunication.GetInstance.Send(encrypted, encrypted.Length, con);
                }
            }
        }
        /// <summary>
        /// Stream-0 sender: raw length, compressed length, then the compressed bytes. On
        /// non-WebSocket connections the compressed bytes are encrypted and sent after a third
        /// length.
        /// </summary>
        public void SendChunkForProcessing(byte[] fileContents, long dataLength)
        {
            if (App.stopFT == false)
            {
                byte[] size = BitConverter.GetBytes(fileContents.Length);
                SocketCommunication.GetInstance.Send(size, sizeof(int), 0);
                byte[] Compressed = compressTool.compressFileAndWriteToFile(fileContents);
                int chunkLength = Compressed.Length;
                byte[] chunkLenInBytes = BitConverter.GetBytes(chunkLength);
                SocketCommunication.GetInstance.Send(chunkLenInBytes, sizeof(int), 0);

                if (App.connType != Constants.CLIENT_CONN_WS && App.connType != Constants.AGENT_CONN_WS)
                {
                    byte[] encrypted = encryptTool.EncryptData(Compressed);
                    int chunkLen = encrypted.Length;
                    byte[] encryptedLenInBytes = BitConverter.GetBytes(chunkLen);
                    SocketCommunication.GetInstance.Send(encryptedLenInBytes, sizeof(int), 0);
                    SocketCommunication.GetInstance.Send(encrypted, chunkLen, 0);
                }
                else
                {
                    SocketCommunication.GetInstance.Send(Compressed, chunkLength, 0);
                }
            }
        }

        /// <summary>
        /// Sends a compressed chunk on stream con. WebSocket frames carry the raw length, the
        /// compressed length and the compressed bytes. The other connection types also encrypt: raw
        /// length, compressed length, encrypted length, then the encrypted bytes. Nothing is sent
        /// after a stop.
        /// </summary>
        public void SendChunkForProcessingWithoutEncryption(byte[] fileContents, long dataLength, int con = 0)
        {
            if (App.stopFT == false)
            {
                if (App.connType == Constants.CLIENT_CONN_WS || App.connType == Constants.AGENT_CONN_WS)
                {
                    byte[] size = BitConverter.GetBytes(fileContents.Length);
                    SocketCommunication.GetInstance.Send(size, sizeof(int), con);
                    byte[] Compressed = compressTool.compressFileAndWriteToFile(fileContents);
                    int chunkLength = Compressed.Length;
                    byte[] chunkLenInBytes = BitConverter.GetBytes(chunkLength);
                    SocketCommunication.GetInstance.Send(chunkLenInBytes, sizeof(int), con);
                    if(_bufferSize == 153600)
                    {
                        Thread.Sleep(1);
                    }
                    SocketCommunication.GetInstance.Send(Compressed, chunkLength, con);
                }
                else
                {
                    byte[] size = BitConverter.GetBytes(fileContents.Length);
                    SocketCommunication.GetInstance.Send(size, sizeof(int), con);
                    byte[] Compressed = compressTool.compressFileAndWriteToFile(fileContents);
                    byte[] sizememory = BitConverter.GetBytes(Compressed.Length);
                    SocketCommunication.GetInstance.Send(sizememory, sizeof(int), con);
                    byte[] encrypted = encryptTool.EncryptData(Compressed);
                    int chunkLen = encrypted.Length;
                    byte[] encryptedLenInBytes = BitConverter.GetBytes(chunkLen);
                    SocketCommunication.GetInstance.Send(encryptedLenInBytes, sizeof(int), con);
                    if(_bufferSize == 153600)
                    {
                        Thread.Sleep(1);
                    }
                    SocketCommunication.GetInstance.Send(encrypted, chunkLen, con);
                }
            }
        }

        /// <summary>
        /// Stream-0 sender without compression. It sends the raw length and a 0 compressed length,
        /// then either the encrypted length and bytes or, on WebSocket connections, the raw bytes
        /// straight after the two lengths.
        /// </summary>
        public void SendChunkForProcessingWithoutCompress(byte[] fileContents, long dataLength)
        {
            if (App.stopFT == false)
            {
                int chunkLength = fileContents.Length;
                if(App.TestingLogEnable)
                {
                    RPCFTLog.WriteLogFile("WC: initial: " + chunkLength.ToString());
                }
                byte[] chunkLenInBytes = BitConverter.GetBytes(chunkLength);
                SocketCommunication.GetInstance.Send(chunkLenInBytes, sizeof(int), 0);

                int chunkLength1 = 0;
                if(App.TestingLogEnable)
                {
                    RPCFTLog.WriteLogFile("WC: Compression: " + chunkLength1.ToString());
                }
                byte[] chunkLenInBytes1 = BitConverter.GetBytes(chunkLength1);
                SocketCommunication.GetInstance.Send(chunkLenInBytes1, sizeof(int), 0);

                if (App.connType != Constants.CLIENT_CONN_WS && App.connType != Constants.AGENT_CONN_WS)
                {
                    byte[] encrypted = encryptTool.EncryptData(fileContents);
                    int chunkLength2 = encrypted.Length;
                    if(App.TestingLogEnable)
                    {
                        RPCFTLog.WriteLogFile("WC: encryption: " + chunkLength2.ToString());
                    }
                    byte[] chunkLenInBytes2 = BitConverter.GetBytes(chunkLength2);
                    SocketCommunication.GetInstance.Send(chunkLenInBytes2, sizeof(int), 0);
                    SocketCommunication.GetInstance.Send(encrypted, chunkLength2, 0);
                }
                else
                {
                    SocketCommunication.GetInstance.Send(fileContents, chunkLength, 0);
                }
            }
        }

        /// <summary>
        /// Receiving counterpart of the senders: it decrypts with encryptTool and passes the result
        /// to compressTool.uncompressFileAndWriteToFile. Nothing is returned.
        /// </summary>
        public void SendChunkForReverseProcessing(byte[] finalSourceData, long dataLength)
        {

            byte[] Uncompressed = encryptTool.DecryptData(finalSourceData);
            compressTool.uncompressFileAndWriteToFile(Uncompressed);


        }
    }
}
