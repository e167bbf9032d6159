/*
 * Reports file-transfer progress in the Browser window and runs the personal-key handshake that
 * opens a transfer session. UpdateComment receives the bytes moved and the elapsed time, adds them
 * into CurrentBackedUpSize, measures that against TotalBackupSetSize, formats the result with
 * ConvertSize and ConvertTime, and marshals the text to the Comments box or, in drag-and-drop and
 * copy-and-paste modes, to the DnD labels. ShowFileCopyRate instead polls RPCSettings.ini once a
 * second to drive a native progress dialog, and sends an abort signal on the active channel when
 * the user confirms cancelling. The UpdateButtonVisibility methods clear the direction flags and
 * zero the size counters, so the next transfer's totals start from zero. Authentication runs over
 * the SocketCommunication connection: HostKeyAuthentication exchanges the key first, then protocol
 * values are traded, and any fatal reply shuts the process down.
 */
using GongSolutions.Wpf.DragDrop;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Printing;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Timers;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using WS = WebSocketClient;

namespace ObbeZa
{
    /// <summary>
    /// Interaction logic for Browser.xaml
    /// </summary>
    public partial class Browser : Window, System.ComponentModel.INotifyPropertyChanged, IDropTarget
    {
        /// <summary>
        /// Adds currentSize to the running CurrentBackedUpSize, so each call must pass only the
        /// bytes moved since the previous call, while time is the elapsed time of the whole
        /// transfer. con picks which of two path slots this path fills: previousFile1 for 0,
        /// previousFile2 for any other value. That lets two concurrent streams be listed together.
        /// originalSize is not read here; the totals come from TotalBackupSetSize. callback is
        /// invoked only when a drag-and-drop transfer reaches its total.
        /// </summary>
        public void UpdateComment(string path, Int64 currentSize, Int64 originalSize, TimeSpan time, int con,
            Action<string, Int64, string, int> callback = null)
        {
            Int64 rate = 0;
            // Stored on every call in both modes; ShowFileCopyRate reads App.CurrentPath for the
            // second line of its dialog.
            App.CurrentPath = path;
            string strPercentage = string.Empty;
            //code to resolve flickering due to upadation of progress bar from multiple thread.
            if (!App.dragAndDrop && !App.CopyAndPaste && !App.H2VCopyAndPaste && !App.H2VdragAndDrop)
            {
                try
                {
                    // The lock serializes this add with any other code that takes
                    // _lockObject_size, since progress can be reported from several threads.
                    lock (_lockObject_size)
                    {
                        CurrentBackedUpSize = CurrentBackedUpSize + currentSize;
                    }
                    string DisplayString = String.Empty;

                    // Sums the TimeSpan parts into whole elapsed seconds and drops the
                    // milliseconds; 1 minute 30.7 seconds gives 90. A result of zero means less
                    // than a second has passed, which selects the plain "Transferring file(s)"
                    // text below.
                    Int64 i_tt = time.Seconds + (time.Minutes * 60) + (time.Hours * 60 * 60) + (time.Days * 60 * 60 * 24);

                    // Three cases follow: still in progress with at least one second elapsed,
                    // under one second elapsed, or the running total has reached
                    // TotalBackupSetSize, which is treated as finished.
                    if ((CurrentBackedUpSize < TotalBackupSetSize) && i_tt != 0)
                    {
                        // Average throughput in bytes per second over the whole transfer, in
                        // integer arithmetic. For example, 500 bytes done after 10 s gives 50.
                        Int64 i_divide = (CurrentBackedUpSize / i_tt);

                        if (prevbackupPath == string.Empty || prevbackupPath.Trim() != path.Trim())
                        {
                            prevbackupPath = path.Trim();
                        }

                        Int64 remainedTime = 0;
                        // Remaining seconds at the average rate. Continuing the example with a
                        // total of 2000: (2000 - 500) / 50 = 30 s. When this truncates to 0,
                        // nothing is built or shown for this call.
                        remainedTime = (TotalBackupSetSize - CurrentBackedUpSize) / i_divide;
                        if (remainedTime > 0)
                        {
                            // Integer percentage, truncated: 500 * 100 / 2000 = 25. Multiplying
                            // before dividing keeps whole-percent precision, but it needs
                            // CurrentBackedUpSize * 100 to fit in Int64.
                            rate = (CurrentBackedUpSize * 100) / TotalBackupSetSize;
                            string timeremained = ConvertTime(remainedTime);
                            string remainedsize = ConvertSize(CurrentBackedUpSize, TotalBackupSetSize);
                            DisplayString = "Transferring….." + rate.ToString() + "%     " +
                                "Size:" + remainedsize + Environment.NewLine;
                            // Slot 0 lists its own path first and the other slot's last path
                            // second. Other slots list previousFile1 first, so the two lines keep
                            // the same order whichever stream reports.
                            if (con == 0)
                            {
                                App.previousFile1 = path;

                                DisplayString += "File path : " + path + Environment.NewLine;
                                if (App.previousFile2 != string.Empty)
                                {
                                    DisplayString += "File path : " + App.previousFile2 + Environment.NewLine;
                                }
                            }
                            else
                            {
                                App.previousFile2 = path;
                                if (App.previousFile1 != string.Empty)
                                {
                                    DisplayString += "File path : " + App.previousFile1 + Environment.NewLine;
                                }
                                DisplayString += "File path : " + path + Environment.NewLine;
                            }
                            DisplayString += "Time remaining: " + timeremained;
                            strPercentage = remainedsize + "  " + timeremained + " remaining";

                            try
                            {
                                // Invoke at ApplicationIdle blocks this thread until the UI thread
                                // has nothing more urgent, so forwarding waits behind input and
                                // rendering. ftp is tested on the UI thread at the moment the
                                // delegate runs.
                                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, (System.Windows.Forms.MethodInvoker)delegate ()
                                {
                                    if (ftp != null)
                                        ftp.OnProgressBarStatusChanged(path, rate, strPercentage, con);
                                });
                            }
                            catch (Exception e)
                            {
                                // A failure to forward progress is only logged; the Comments text
                                // below is still updated.
                                RPCFTLog.WriteLogFile("Call to progressbar status change" + e.ToString());
                            }
                        }
                    }
                    else if (i_tt == 0)
                    {
                        // With under one second elapsed there is no rate to compute, so only a
                        // generic line is shown.
                        DisplayString = "Transferring file(s)";
                    }
                    else
                    {
                        // The finished case reports 100 percent, a fixed time of one second, and
                        // the size as the total out of the total.
                        Int64 TransferTimeinSecs = 1;
                        if (TransferTimeinSecs > 0)
                        {
                            rate = 100;
                            string TransferTime = ConvertTime(TransferTimeinSecs);
                            string BackedUpSize = ConvertSize(TotalBackupSetSize, TotalBackupSetSize);
                            DisplayString = "Transferring….." + rate.ToString() + "%     " +
                            "Size:" + BackedUpSize + Environment.NewLine;
                            if (con == 0)
                            {
                                App.previousFile1 = path;
                                DisplayString += "File path : " + path + Environment.NewLine;
                                if (App.previousFile2 != string.Empty)
                                {
                                    DisplayString += "File path : " + App.previousFile2 + Environment.NewLine;
                                }
                            }
                            else
                            {
                                App.previousFile2 = path;
                                if (App.previousFile1 != string.Empty)
                                {
                                    DisplayString += "File path : " + App.previousFile1 + Environment.NewLine;
                                }
                                DisplayString += "File path : " + path + Environment.NewLine;
                            }

                            strPercentage = BackedUpSize + "  " + TransferTime + " remaining";
                            try
                            {
                                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, (System.Windows.Forms.MethodInvoker)delegate ()
                                {
                                    if (ftp != null)
                                        ftp.OnProgressBarStatusChanged(path, rate, strPercentage, con);
                                });
                            }
                            catch (Exception e)
                            {
                                RPCFTLog.WriteLogFile("Call to progressbar status change" + e.ToString());
                            }
                        }
                        RPCFTLog.WriteLogFile("File(s) Transferred");
                        // If one of these flags is set, the process ends here. Environment.Exit
                        // does not return normally, and any exception from the shutdown calls is
                        // swallowed.
                        if (App.CopyAndPaste || App.H2VCopyAndPaste || App.H2VdragAndDrop)
                        {
                            try
                            {
                                Environment.Exit(1);
                                Application.Current.Shutdown();
                                System.Diagnostics.Process.GetCurrentProcess().Kill();
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }

                    try
                    {
                        // Text is written only when some case produced it, so a computed remaining
                        // time of zero leaves the previous text on screen.
                        if (!string.IsNullOrEmpty(DisplayString))
                        {
                            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)delegate ()
                            {
                                Comments.Text = DisplayString;
                            });
                        }
                    }
                    catch (Exception)
                    {

                    }
                }
                catch (Exception e)
                {
                    // Any error in this branch, including one thrown by ConvertSize or
                    // ConvertTime, is logged with its message only, and the UI is not updated for
                    // this call.
                    RPCFTLog.WriteLogFile(" exception while updating comments : " + e.Message);
                }
            }
            else
            {
                // for updating state label
                try
                {
                    // These modes use the compact DnD labels instead of the Comments box:
                    // DisplayString1 is the status line and DisplayString2 the file name.
                    string displayFileName = string.Empty;
                    CurrentBackedUpSize = CurrentBackedUpSize + currentSize;

                    string DisplayString1 = String.Empty;
                    string DisplayString2 = String.Empty;

                    // Same whole-seconds sum as the branch above; zero again means under one
                    // second.
                    Int64 i_tt = time.Seconds + (time.Minutes * 60) + (time.Hours * 60 * 60) + (time.Days * 60 * 60 * 24);
                    if ((CurrentBackedUpSize < TotalBackupSetSize) && i_tt != 0)
                    {
                        // While progress can be computed, the center drop status is hidden. It
                        // becomes visible again when nothing is measurable yet or the transfer has
                        // finished.
                        this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind, (System.Windows.Forms.MethodInvoker)delegate ()
                        {
                            CenterDropStatus.Visibility = Visibility.Collapsed;
                        });
                        Int64 i_divide = (CurrentBackedUpSize / i_tt);
                        if (prevbackupPath == string.Empty || prevbackupPath.Trim() != path.Trim())
                        {
                            prevbackupPath = path.Trim();
                        }

                        // Takes the text after the last backslash, so C:\data\a.txt gives a.txt. A
                        // path with no backslash gives LastIndexOf -1, and the whole path is used.
                        displayFileName = path.Substring(path.LastIndexOf('\\') + 1);
                        // Same truncating percentage as above; no remaining time is shown in these
                        // modes.
                        rate = (CurrentBackedUpSize * 100) / TotalBackupSetSize;
                        string remainedsize = ConvertSize(CurrentBackedUpSize, TotalBackupSetSize);

                        // If both a drag flag and a copy flag are set, the copy wording wins
                        // because it is assigned last.
                        if (App.dragAndDrop || App.H2VdragAndDrop)
                        {
                            DisplayString1 = "Transferring files  - " + rate.ToString() + "%";
                        }

                        if (App.CopyAndPaste || App.H2VCopyAndPaste)
                        {
                            DisplayString1 = "Copying - " + rate.ToString() + "%";
                        }

                        DisplayString2 = displayFileName;
                    }
                    else if (i_tt == 0)
                    {
                        this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind, (System.Windows.Forms.MethodInvoker)delegate ()
                        {
                            CenterDropStatus.Visibility = Visibility.Visible;
                        });

                        if (App.dragAndDrop || App.H2VdragAndDrop)
                        {
                            DisplayString1 = "Transferring files...";
                        }
                        else if (App.CopyAndPaste || App.H2VCopyAndPaste)
                        {
                            DisplayString1 = "Transferring files......";
                        }
                    }
                    else
                    {
                        this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind, (System.Windows.Forms.MethodInvoker)delegate ()
                        {
                            CenterDropStatus.Visibility = Visibility.Visible;
                        });
                        // In this finished case displayFileName is never assigned, so the file
                        // label ends up empty.
                        Int64 TransferTimeinSecs = 1;
                        string totalBkpSize = ConvertSize(TotalBackupSetSize, TotalBackupSetSize);
                        if (App.dragAndDrop || App.H2VdragAndDrop)
                        {
                            if (TransferTimeinSecs > 0)
                            {
                                rate = 100;
                                string TransferTime = ConvertTime(TransferTimeinSecs);
                                string BackedUpSize = ConvertSize(TotalBackupSetSize, TotalBackupSetSize);
                                DisplayString1 = "Transferring….." + rate.ToString() + "%     " +
                                "Size:" + totalBkpSize + Environment.NewLine +
                                " File path: " + path + Environment.NewLine +
                                "Time remaining: " + TransferTime + " remaining";
                                // The callback gets the path, a rate of 100, the total size text
                                // joined directly to the time text, and 0 as its last argument.
                                if (callback != null)
                                {
                                    callback(path, rate, BackedUpSize + TransferTime, 0);
                                }
                            }
                            DisplayString1 = "Transferring...";
                            DisplayString2 = displayFileName;
                            // Only the drag-and-drop finish is logged here; the copy-and-paste
                            // finish below is not.
                            RPCFTLog.WriteLogFile("Drag and Drop Transfer Finished");
                        }
                        else if (App.CopyAndPaste || App.H2VCopyAndPaste)
                        {
                            if (TransferTimeinSecs > 0)
                            {
                                rate = 100;
                                string TransferTime = ConvertTime(TransferTimeinSecs);
                                string BackedUpSize = ConvertSize(TotalBackupSetSize, TotalBackupSetSize);

                                DisplayString1 = "Copying - " + rate.ToString() + "%     " +
                                "Size:" + totalBkpSize + Environment.NewLine +
                                " File path: " + path + Environment.NewLine +
                                "Time remaining: " + TransferTime;
                            }
                            DisplayString1 = "Copying...";
                            DisplayString2 = displayFileName;
                        }
                    }

                    try
                    {
                        // Labels change only when a status was chosen, so with no mode flag set
                        // nothing is shown. The center label and the side progress label always
                        // get the same text.
                        if (!string.IsNullOrEmpty(DisplayString1))
                        {
                            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind, (System.Windows.Forms.MethodInvoker)delegate ()
                            {
                                DnDCenterProgress.Text = DisplayString1;
                                DnDProgress.Text = DisplayString1;
                                DnDFile.Text = DisplayString2;
                            });
                        }
                    }
                    catch (Exception)
                    {

                    }
                }
                catch (Exception e)
                {
                    // Unlike the other branch, the full exception, including its stack trace, is
                    // logged.
                    RPCFTLog.WriteLogFile("Exception updating comments: error " + e.ToString());
                }
            }
        }

        /// <summary>
        /// Runs a modal native progress dialog and polls once a second until the percent read from
        /// RPCSettings.ini reaches 100 or the user confirms an abort. Every value shown comes from
        /// the CurrentFileTransferRate, ProgressFilePath and FTProgress keys of that file. It
        /// sleeps in a loop and reaches UI elements through Dispatcher.Invoke, so running it on the
        /// UI thread would freeze the window.
        /// </summary>
        void ShowFileCopyRate(string path)
        {
            try
            {
                IniFile progressPercent = new IniFile("RPCSettings.ini");
                path = progressPercent.Read("ProgressFilePath", "General Settings");
                pd = new NativeProgressDialog();
                pd.Title = "File transfer in progress";
                pd.CancelMessage = "Please wait while the operation is cancelled";
                pd.Maximum = 100;
                string displayFileName = string.Empty;
                // Trailing backslashes are trimmed first, so a folder path such as C:\data\docs\
                // shows "docs" rather than an empty name.
                string ftpath = path.ToString().TrimEnd('\\');
                int index = ftpath.LastIndexOf('\\');
                string itemcopyfilename = ftpath.Substring(index + 1);
                pd.Line1 = "Copy file  " + itemcopyfilename;
                string shortenedPath = string.Empty;
                string currentLocation = RPCConstants.RightSourcePath;
                // A location longer than 100 characters is cut to its first 90 plus an ellipsis to
                // fit the dialog line.
                if (currentLocation.ToString().Length > 100)
                {
                    shortenedPath = currentLocation.Substring(0, 90) + "...";
                }
                else
                    shortenedPath = currentLocation;
                pd.Line2 = shortenedPath;
                pd.Line3 = progressPercent.Read("FTProgress", "General Settings");

                int value = 0;
                pd.ShowDialog(NativeProgressDialog.PROGDLG.Modal, NativeProgressDialog.PROGDLG.NoTime, NativeProgressDialog.PROGDLG.Normal);

                // The dialog ends at 100 percent, or when the user confirms the abort.
                while (value < 100)
                {
                    Thread.Sleep(1000);
                    string strrate = progressPercent.Read("CurrentFileTransferRate", "General Settings");
                    path = progressPercent.Read("ProgressFilePath", "General Settings");
                    string strSpeed = progressPercent.Read("FTProgress", "General Settings");

                    RPCFTLog.WriteLogFile("strrate" + strrate.ToString() + "CurrentPath [" + App.CurrentPath.ToString() + "]");

                    // An empty rate leaves value unchanged. A non-numeric value throws, and the
                    // outer catch logs it and ends the method.
                    if (!string.IsNullOrEmpty(strrate))
                    {
                        value = Convert.ToInt32(strrate);
                    }

                    string ftpath2 = path.ToString().TrimEnd('\\');
                    int index2 = ftpath2.LastIndexOf('\\');
                    string itemcopyfilename2 = ftpath2.Substring(index2 + 1);
                    pd.Line1 = "Copy file  " + itemcopyfilename2;

                    string shortenedPath2 = string.Empty;

                    // On each poll the second line switches to App.CurrentPath, cut to 95
                    // characters without an ellipsis when it is longer than 100.
                    if (App.CurrentPath.ToString().Length > 100)
                    {
                        shortenedPath2 = App.CurrentPath.Substring(0, 95);
                    }
                    else
                    {
                        shortenedPath2 = App.CurrentPath;
                    }
                    pd.Line2 = shortenedPath2;
                    pd.Line3 = strSpeed;
                    // Convert.ToUInt32 throws for a negative value, which would also end the
                    // method through the outer catch.
                    pd.Value = Convert.ToUInt32(value);

                    if (pd.HasUserCancelled == true)
                    {
                        RPCFTLog.WriteLogFile("User cancelled Operation");
                        bool bCancel = false;
                        // Invoke runs the confirmation on the UI thread and returns only after
                        // that delegate finishes, so bCancel is already set when it is tested
                        // after this call.
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            Window win = null;
                            // In drag-and-drop and copy-and-paste modes the message box gets no
                            // owner window; otherwise this window owns it.
                            if (!App.dragAndDrop && !App.CopyAndPaste && !App.H2VCopyAndPaste)
                                win = this;
                            if (CommonUtilityFunctions.ShowMsgBox(win, "File transfer is in progress. Do you want to abort File Transfer?", MessageDialogButton.YesNo, "CalvaBex"))
                            {
                                bCancel = true;
                                // Confirming re-enables hit testing on the panels, refresh buttons
                                // and listings so the user can browse again.
                                LeftTopPanel.IsHitTestVisible = true;
                                RightTopPanel.IsHitTestVisible = true;
                                LocalRefresh.IsHitTestVisible = true;
                                RemoteRefresh.IsHitTestVisible = true;
                                RightFolderListing.IsHitTestVisible = true;
                                LeftFolderListing.IsHitTestVisible = true;
                                RPCFTLog.WriteLogFile("FileTransfer aborted by user");

                                // The stop signal depends on direction. Host-to-viewer sends the
                                // single byte 45 (the text "45" on web sockets) and sets
                                // App.H2VStop. Viewer-to-host sets App.stopFT and sends the same
                                // value.
                                if (HostToViewer == true)
                                {
                                    // The byte is first sent on the main SocketCommunication
                                    // channel when VersionCheckForAckFix returns zero or more,
                                    // then again on the transport-specific channel below.
                                    if (VersionCheckForAckFix() >= 0)
                                    {
                                        byte[] arrH2Vaborted = new byte[1];
                                        arrH2Vaborted[0] = Convert.ToByte(45);
                                        SocketCommunication.GetInstance.Send(arrH2Vaborted, 1, 0);
                                    }
                                    // On TCP the second LAN socket carries the signal. If that
                                    // socket exists but is no longer connected, the host-to-viewer
                                    // thread is aborted instead and the buttons are reset.
                                    if (App.connType == Constants.CLIENT_CONN_TCP || App.connType == Constants.AGENT_CONN_TCP)
                                    {
                                        if (LANSecondSocket != null)
                                        {
                                            if (LANSecondSocket.Connected)
                                            {
                                                App.H2VStop = true;
                                                byte[] arr = new byte[1];
                                                arr[0] = Convert.ToByte(45);
                                                LANSecondSocket.Send(arr, 1, SocketFlags.None);
                                                RPCFTLog.WriteLogFile("LAN: H2V FileTransfer aborted by user");
                                            }
                                            else if (HostToViewerThread != null && HostToViewerThread.IsAlive)
                                            {
                                                HostToViewerThread.Abort();
                                                UpdateButtonVisibility();
                                            }
                                        }
                                    }
                                    else if (App.connType == Constants.CLIENT_CONN_WS || App.connType == Constants.AGENT_CONN_WS)
                                    {
                                        // On a web socket connection, the same choice is made
                                        // between sending "45" and aborting the thread; the
                                        // trailing log line is written either way.
                                        if (webSock != null)
                                        {
                                            if (webSock.isConnected == true)
                                            {
                                                App.H2VStop = true;
                                                webSock.SendData("45");
                                                RPCFTLog.WriteLogFile("WS: H2V FileTransfer aborted by user");
                                            }
                                            else if (HostToViewerThread != null && HostToViewerThread.IsAlive)
                                            {
                                                HostToViewerThread.Abort();
                                                UpdateButtonVisibility();
                                            }
                                        }
                                        RPCFTLog.WriteLogFile("websock connection");
                                    }
                                }
                                else if (ViewerToHost == true)
                                {
                                    RPCFTLog.WriteLogFile("V2H FileTransfer aborted by user");
                                    App.stopFT = true;
                                    if (App.connType == Constants.CLIENT_CONN_TCP || App.connType == Constants.AGENT_CONN_TCP)
                                    {
                                        if (LANSecondSocket != null && LANSecondSocket.Connected)
                                        {
                                            byte[] arr = new byte[1];
                                            arr[0] = Convert.ToByte(45);
                                            LANSecondSocket.Send(arr, 1, SocketFlags.None);
                                            RPCFTLog.WriteLogFile("LAN: H2V FileTransfer aborted by user");
                                        }
                                    }
                                    else if (App.connType == Constants.CLIENT_CONN_WS || App.connType == Constants.AGENT_CONN_WS)
                                    {
                                        if (webSock != null && webSock.isConnected)
                                        {
                                            webSock.SendData("45");
                                            RPCFTLog.WriteLogFile("WS: H2V FileTransfer aborted by user");
                                        }
                                    }
                                    // When the main channel has dropped, the local transfer object
                                    // is stopped directly and the buttons are reset.
                                    if (SocketCommunication.GetInstance.CheckIfConnected() == false && ft != null)
                                    {
                                        ft.AbortThread();
                                        UpdateButtonVisibility();
                                    }
                                }
                                else
                                {
                                    // With neither direction flag set, the abort is only logged,
                                    // although the panels were still re-enabled above.
                                    RPCFTLog.WriteLogFile("UNKNOWN Stop.");
                                }
                            }
                        }));

                        // Declining the abort leaves the loop polling. Confirming clears
                        // bProgressDailog, closes the dialog and leaves the loop without the
                        // 100-percent close below.
                        if (bCancel)
                        {
                            bProgressDailog = false;
                            pd.CloseDialog();
                            break;
                        }
                    }
                }
                if (value >= 100)
                {
                    pd.CloseDialog();
                }
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("Exception @ ShowFileCopyRate" + e.ToString());
            }
        }

        /// <summary>
        /// Shows strErrorMsg in the center progress label and clears the side progress and file
        /// labels, after hiding the center drop status. The two Invoke calls run one after the
        /// other on the UI thread.
        /// </summary>
        public void UpdateDnDnCnPErrorMessage(string strErrorMsg)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind, (System.Windows.Forms.MethodInvoker)delegate ()
            {
                CenterDropStatus.Visibility = Visibility.Collapsed;
            });

            //State Label
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind, (System.Windows.Forms.MethodInvoker)delegate ()
            {
                DnDCenterProgress.Text = strErrorMsg;
                DnDProgress.Text = string.Empty;
                DnDFile.Text = string.Empty;
            });
        }

        /// <summary>
        /// Shows the drop status and a finished message for drag-and-drop or copy-and-paste, then
        /// starts the timer described below. If neither flag is set, the labels keep their old text
        /// but the timer still starts.
        /// </summary>
        public void EndOfDragAndDrop()
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind, (System.Windows.Forms.MethodInvoker)delegate ()
            {
                CenterDropStatus.Visibility = Visibility.Visible;
            });

            string totalBkpSize = ConvertSize(TotalBackupSetSize, TotalBackupSetSize);

            string DisplayString1 = string.Empty;
            if (App.dragAndDrop == true)
            {
                DisplayString1 = "Drag and Drop Transfer Finished";
            }
            else if(App.CopyAndPaste==true)
            {
                DisplayString1 = "Copy Transfer Finished";
            }
            string DisplayString2 = "";

            RPCFTLog.WriteLogFile("Drag N Drop File(s) Transferred");

            // The window shows the finished message for 5 s; TimerCloseAfterDragAndDrop then ends
            // the process. The timer is kept in a field so that it lives until it fires.
            setStandbyTimer = new System.Threading.Timer(TimerCloseAfterDragAndDrop, null, 5000, Timeout.Infinite);
            try
            {
                if (!string.IsNullOrEmpty(DisplayString1))
                {
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind, (System.Windows.Forms.MethodInvoker)delegate ()
                    {
                        DnDCenterProgress.Text = DisplayString1;
                        DnDProgress.Text = DisplayString1;
                        DnDFile.Text = DisplayString2;
                    });
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Re-enables the viewer-to-host button, hides Stop, clears both direction flags, and
        /// zeroes the totals and the CurrentBackedUpSize that UpdateComment accumulates. It differs
        /// from UpdateButtonVisibility only in which direction button it enables.
        /// </summary>
        public void UpdateButtonVisibilityv()
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)delegate ()
            {
                viewerToHost.IsEnabled = true;
                Stop.Visibility = Visibility.Collapsed;
                HostToViewer = false;
                ViewerToHost = false;
                TotalBackupSetSize = 0;
                TotalBackupFileCount = 0;
                CurrentBackedUpSize = 0;
                RemoteFolderUp.IsHitTestVisible = true;
            });
        }

        /// <summary>
        /// Same reset as UpdateButtonVisibilityv but re-enables the host-to-viewer button;
        /// ShowFileCopyRate calls this after aborting a transfer thread.
        /// </summary>
        public void UpdateButtonVisibility()
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)delegate ()
            {

                hostToViewer.IsEnabled = true;
                Stop.Visibility = Visibility.Collapsed;
                HostToViewer = false;
                ViewerToHost = false;
                TotalBackupSetSize = 0;
                TotalBackupFileCount = 0;
                CurrentBackedUpSize = 0;
                RemoteFolderUp.IsHitTestVisible = true;
            });
        }

        /// <summary>
        /// Only re-enables the host-to-viewer button; direction flags and size counters are left
        /// unchanged.
        /// </summary>
        public void UpdateButtonVisibilityForV2H()
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)delegate ()
            {
                hostToViewer.IsEnabled = true;
            });
        }

        /// <summary>
        /// Formats seconds at one of three scales and drops the smallest unit once hours appear. 45
        /// gives "45 Seconds". 125 gives 125 % 60 = 5 and 125 / 60 = 2, so "2 Minute(s) 5 Seconds".
        /// 3725 keeps 62 minutes, then 62 % 60 = 2 and 62 / 60 = 1, so "1 Hour(s) 2 Minute(s)".
        /// Days are not split out, so 90000 gives "25 Hour(s) 0 Minute(s)". Negative input takes
        /// the first branch.
        /// </summary>
        public string ConvertTime(Int64 timeValue)
        {
            string result = string.Empty;

            if (timeValue < 60) // less than 60 seconds
                result = timeValue.ToString() + " Seconds";
            else
            {
                Int64 seconds = timeValue % 60;
                timeValue = timeValue / 60;
                if (timeValue < 60)
                {
                    result = timeValue.ToString() + " Minute(s) " + seconds.ToString() + " Seconds";
                }
                else
                {
                    Int64 minutes = timeValue % 60;
                    timeValue = timeValue / 60;
                    result = timeValue.ToString() + " Hour(s) " + minutes.ToString() + " Minute(s)";
                }
            }
            return result;
        }

        /// <summary>
        /// Builds "X out of Y." with each size scaled by 1024 through B, KB, MB and GB, rounding to
        /// two decimals after each division. For example, 1536 and 3145728 give 1.5 KB, then 3072
        /// KB reduced to 3 MB. Values of 1024 GB or more stay in GB. The decimals follow the
        /// current culture's separator.
        /// </summary>
        public string ConvertSize(Int64 currentSize, Int64 originalSize)
        {
            string strResult = string.Empty;
            StringBuilder Progressstring = new StringBuilder();
            // Either size zero, or the current size above the original, leaves the builder empty,
            // so the result becomes "unable to calculate."
            if (currentSize != 0 && originalSize != 0 && currentSize <= originalSize)
            {
                #region CurrentSize
                //Convert current size
                Int64 remainingsize = currentSize;
                if (remainingsize < 1024)
                {
                    Progressstring.Append(remainingsize.ToString() + " B out of ");
                }
                else
                {
                    decimal dec_remsize = Convert.ToDecimal(remainingsize);
                    dec_remsize = Math.Round((dec_remsize / 1024), 2);
                    // Each comparison uses the already rounded value, so anything that rounds to
                    // 1024.00 moves up to the next unit.
                    if (dec_remsize < 1024)
                    {
                        Progressstring.Append(dec_remsize.ToString() + " KB out of ");
                    }
                    else
                    {
                        dec_remsize = Math.Round((dec_remsize / 1024), 2);
                        if (dec_remsize < 1024)
                        {
                            Progressstring.Append(dec_remsize.ToString() + " MB out of ");
                        }
                        else
                        {
                            dec_remsize = Math.Round((dec_remsize / 1024), 2);
                            Progressstring.Append(dec_remsize.ToString() + " GB out of ");
                        }
                    }
                }
                #endregion

                #region OriginalSize
                //Convert original size
                Int64 remainedsize = originalSize;
                if (remainedsize < 1024)
                {
                    Progressstring.Append(remainedsize.ToString() + " B.");
                }
                else
                {
                    decimal dec_remsize = Convert.ToDecimal(remainedsize);
                    dec_remsize = Math.Round((dec_remsize / 1024), 2);
                    if (dec_remsize < 1024)
                    {
                        Progressstring.Append(dec_remsize.ToString() + " KB.");
                    }
                    else
                    {
                        dec_remsize = Math.Round((dec_remsize / 1024), 2);
                        if (dec_remsize < 1024)
                        {
                            Progressstring.Append(dec_remsize.ToString() + " MB.");
                        }
                        else
                        {
                            dec_remsize = Math.Round((dec_remsize / 1024), 2);
                            Progressstring.Append(dec_remsize.ToString() + " GB.");
                        }
                    }
                }

                #endregion
            }
            strResult = Progressstring.ToString();
            if (strResult == string.Empty)
            {
                strResult = "unable to calculate.";
            }
            return strResult;
        }


        //Authentication Authentication is done during the transfer operation, so we use the same socket for the same.
        private bool Authentication()
        {
            // Runs the key exchange first, then always sends the byte 223 and a four-byte protocol
            // value of 1, whether or not the key step succeeded. Integers go out through
            // BitConverter in the machine's byte order. The method returns the key step's result
            // unless the host replies 0.
            bool returnValue = true;

            // Perform the authentication by sending the hostkey
            returnValue = HostKeyAuthentication(returnValue);

            byte[] buf = new byte[1];
            buf[0] = Convert.ToByte(223);
            SocketCommunication.GetInstance.Send(buf, 1, 0);
            int seedB = 1;// entering version = 1 
            SocketCommunication.GetInstance.Send(BitConverter.GetBytes(seedB), sizeof(Int32), 0);
            RPCFTLog.WriteLogFile("FT-Initiator : Authentication : Viewer Protocol Value [" + seedB + "]");

            byte[] ProtocolBuf = new byte[4];
            // Blocks until the host's four-byte protocol reply arrives.
            SocketCommunication.GetInstance.Receive(ref ProtocolBuf, sizeof(Int32), 0);
            int hostProtocol = BitConverter.ToInt32(ProtocolBuf, 0);
            RPCFTLog.WriteLogFile("FT-Initiator : Authentication : Host Protocol Value : " + hostProtocol);
            // A reply of 0 marks AuthFailed, shows an error on the UI thread, then shuts down and
            // kills the process.
            if (hostProtocol == 0)
            {
                //Protocol mismatch
                App.AuthFailed = true;
                RPCFTLog.WriteLogFile("Protocol Mismatch");
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)delegate ()
                {
                    CommonUtilityFunctions.ShowMsgBox(this, "An error occurred. Try again.", MessageDialogButton.OK, "CalvaBex");
                    Application.Current.Shutdown();
                    System.Diagnostics.Process.GetCurrentProcess().Kill();
                });
                return false;
            }
            else if (hostProtocol == 2 || hostProtocol == 4)
            {
                // Replies 2 and 4 both mark the host as a Mac, and 2 also turns off the
                // insufficient-space check. Any other nonzero reply continues with no flags
                // changed.
                if(hostProtocol == 2)
                    App.CheckForInsufficientSpace = false;
                App.ISHostMAC = true;
                RPCFTLog.WriteLogFile("MAC Host");
            }
            //else continue this Authentication process
            RPCFTLog.WriteLogFile("FT-Initiator : Protocol Matched");

            return returnValue;
        }

        // Personal key authentication code
        private bool HostKeyAuthentication(bool returnValue)
        {
            // Sends the personal key and reads a four-byte acknowledgment, asking again on
            // failure. The host version with its dots removed is parsed as an integer, so "7.2.5"
            // gives 725. On a parse failure versionNumber stays 727, which selects the newer
            // exchange.
            string versionString = App.hostVersion.Replace(".", "");
            int versionNumber = 727;
            int historical = 726;
            int firstPrompt = 0;
            try
            {
                // A host whose MAC id contains a colon lowers the threshold to 723. A null
                // hostMacID throws in Trim, is logged, and leaves the threshold at 726.
                if (!string.IsNullOrEmpty(App.hostMacID.Trim()) && App.hostMacID.Contains(":"))
                {
                    historical = 723;
                }
            }
            catch (Exception)
            {
                RPCFTLog.WriteLogFile("Couldn't check if mac before auth");
            }
            try
            {
                versionNumber = Convert.ToInt32(versionString.Trim());
            }
            catch (Exception)
            {
                RPCFTLog.WriteLogFile("Couldn't get host version. Assuming latest host...");
            }
            if (App.TestingLogEnable == true)
            {
                RPCFTLog.WriteLogFile("Version: " + App.hostVersion);
            }
            bool shouldAskAgain = false;
            // Newer hosts get three tries with 0 for accepted, 1 for rejected, 2 for an
            // OS-credential attempt and 3 for the credential reply handled below.
            int Retries = 3;
            int SuccessCode = 0;
            int FailCode = 1;
            int CredentialAttemptCode = 2;
            int CredentialSuccessCode = 3;

            // Hosts at or below the threshold get a single try with the success and failure codes
            // swapped: 1 accepted, 0 rejected. With threshold 726, version 726 takes this path and
            // 727 does not.
            if (versionNumber < (historical + 1))
            {
                Retries = 1;
                SuccessCode = 1;
                FailCode = 0;
            }

            if (App.TestingLogEnable == true)
            {
                RPCFTLog.WriteLogFile("Retries: " + Retries);
            }

            for (int i = 0; i < Retries; i++)
            {
                // On newer hosts the first try sends the stored key without asking. An empty or
                // "0000" key is replaced by the first four characters of App.username, or the
                // whole name if it is shorter. Later tries, and every try on older hosts, go
                // through EnterHostKey.
                if (versionNumber > historical && i == 0)
                {
                    if (String.IsNullOrEmpty(App.hostkey) || (App.hostkey == "0000"))
                    {
                        App.hostkey = App.username.Substring(0, Math.Min(4, App.username.Length)); //Use the OS username to take the first four characters
                    }
                }
                else
                {
                    // After a plain rejection the request asks for a valid key. On the first
                    // request, or after a credential-attempt reply, the message is blank.
                    if (firstPrompt == 1)
                    {
                        App.hostkey = EnterHostKey(val: App.hostdesc, message: "Enter valid personal key", shouldReturn: ref shouldAskAgain);
                    }
                    else
                    {
                        App.hostkey = EnterHostKey(val: App.hostdesc, message: "", shouldReturn: ref shouldAskAgain);
                    }
                }

                // EnterHostKey sets shouldAskAgain through its ref parameter; true leads to the
                // cancel branch below. On a try that does not ask, the flag keeps its previous
                // value.
                if (shouldAskAgain == false)
                {
                    IniFile ini = new IniFile("RPCSettings.ini");
                    // The OS-credential flag in the settings file is reset to 0 before each
                    // attempt and set to 1 only on the credential reply below.
                    ini.Write("FTOSCred Valid", "0", "General Settings");
                    byte[] buf = new byte[1];
                    buf[0] = Convert.ToByte(222);
                    // Frame: one byte 222, a four-byte length, then the UTF-8 key bytes. The
                    // length counts bytes, not characters, so a non-ASCII key is longer on the
                    // wire.
                    SocketCommunication.GetInstance.Send(buf, 1, SocketFlags.None);
                    byte[] passwordBuf = Encoding.UTF8.GetBytes(App.hostkey);
                    int passwordLength = passwordBuf.Length;
                    byte[] passwordLenBuf = BitConverter.GetBytes(passwordLength);
                    SocketCommunication.GetInstance.Send(passwordLenBuf, sizeof(Int32), SocketFlags.None);
                    SocketCommunication.GetInstance.Send(passwordBuf, passwordLength, SocketFlags.None);
                    byte[] ackbuff = new byte[4];
                    // Blocks for the host's four-byte acknowledgment, which is compared with the
                    // codes chosen above.
                    SocketCommunication.GetInstance.Receive(ref ackbuff, sizeof(Int32), SocketFlags.None);
                    int ack = BitConverter.ToInt32(ackbuff, 0);
                    if (ack == FailCode)
                    {
                        firstPrompt = 1;
                        // The last try's failure ends the session, also for an older host's single try.
                        if (i == Retries - 1)
                        {
                            // AddToHostDescriptionXML gets an empty key for this host before the
                            // session is closed.
                            AddToHostDescriptionXML(App.hostdesc, "");
                            // The closing frame reuses the key framing: byte 222, length 4, then
                            // the bytes of "EXIT".
                            buf[0] = Convert.ToByte(222);
                            SocketCommunication.GetInstance.Send(buf, 1, SocketFlags.None);
                            string exitString = "EXIT";
                            byte[] exitStringBuf = Encoding.UTF8.GetBytes(exitString);
                            int exitStringLength = exitStringBuf.Length;
                            byte[] exitStringLenBuf = BitConverter.GetBytes(exitStringLength);
                            SocketCommunication.GetInstance.Send(exitStringLenBuf, sizeof(Int32), SocketFlags.None);
                            SocketCommunication.GetInstance.Send(exitStringBuf, exitStringLength, SocketFlags.None);
                            App.AuthFailed = true;
                            RPCFTLog.WriteLogFile("HostKey Mismatch");
                            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)delegate ()
                            {
                                CommonUtilityFunctions.ShowMsgBox(this, "Invalid Personal Key", MessageDialogButton.OK, "CalvaBex");
                                Application.Current.Shutdown();
                                System.Diagnostics.Process.GetCurrentProcess().Kill();
                            });
                            returnValue = false;
                        }
                    }
                    else if (ack == SuccessCode)
                    {
                        firstPrompt = 0;
                        // The log line distinguishes success without OS user and password from
                        // success with them.
                        if (String.IsNullOrEmpty(App.hostOSUser) && String.IsNullOrEmpty(App.hostOSPass))
                        {
                            RPCFTLog.WriteLogFile("Credentials Matched");
                        }
                        else
                        {
                            RPCFTLog.WriteLogFile("HostKey Matched");
                        }
                        ini = new IniFile("RPCSettings.ini");
                        // The key is stored with the host description only when no OS credentials
                        // are in use and RememberKey under Advanced Settings reads "1".
                        if (String.IsNullOrEmpty(App.hostOSUser) && String.IsNullOrEmpty(App.hostOSPass) && ini.Read("RememberKey", "Advanced Settings") == "1")
                        {
                            AddToHostDescriptionXML(App.hostdesc, App.hostkey);
                        }
                        returnValue = true;
                        break;
                    }
                    else if (ack == CredentialAttemptCode)
                    {
                        // A credential-attempt reply retries like a rejection but with a blank
                        // request message, and on the last try it ends the session the same way.
                        firstPrompt = 2;
                        // Invalid password provided and OS user and pass is being used
                        if (i == Retries - 1)
                        {
                            AddToHostDescriptionXML(App.hostdesc, "");
                            buf[0] = Convert.ToByte(222);
                            SocketCommunication.GetInstance.Send(buf, 1, SocketFlags.None);
                            string exitString = "EXIT";
                            byte[] exitStringBuf = Encoding.UTF8.GetBytes(exitString);
                            int exitStringLength = exitStringBuf.Length;
                            byte[] exitStringLenBuf = BitConverter.GetBytes(exitStringLength);
                            SocketCommunication.GetInstance.Send(exitStringLenBuf, sizeof(Int32), SocketFlags.None);
                            SocketCommunication.GetInstance.Send(exitStringBuf, exitStringLength, SocketFlags.None);
                            App.AuthFailed = true;
                            RPCFTLog.WriteLogFile("HostKey Mismatch");
                            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)delegate ()
                            {
                                CommonUtilityFunctions.ShowMsgBox(this, "Invalid Personal Key", MessageDialogButton.OK, "CalvaBex");
                                Application.Current.Shutdown();
                                System.Diagnostics.Process.GetCurrentProcess().Kill();
                            });
                            returnValue = false;
                        }
                    }
                    else if (ack == CredentialSuccessCode)
                    {
                        // This reply records the credential flag as 1, passes an empty key to
                        // AddToHostDescriptionXML, sends EXIT, and shuts down after the
                        // username-or-password message.
                        ini.Write("FTOSCred Valid", "1", "General Settings");
                        AddToHostDescriptionXML(App.hostdesc, "");
                        buf[0] = Convert.ToByte(222);
                        SocketCommunication.GetInstance.Send(buf, 1, SocketFlags.None);
                        string exitString = "EXIT";
                        byte[] exitStringBuf = Encoding.UTF8.GetBytes(exitString);
                        int exitStringLength = exitStringBuf.Length;
                        byte[] exitStringLenBuf = BitConverter.GetBytes(exitStringLength);
                        SocketCommunication.GetInstance.Send(exitStringLenBuf, sizeof(Int32), SocketFlags.None);
                        SocketCommunication.GetInstance.Send(exitStringBuf, exitStringLength, SocketFlags.None);
                        App.AuthFailed = true;
                        RPCFTLog.WriteLogFile("OSCred Mismatch");
                        this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)delegate ()
                        {
                            CommonUtilityFunctions.ShowMsgBox(this, "Invalid username or password", MessageDialogButton.OK, "CalvaBex");
                            Application.Current.Shutdown();
                            System.Diagnostics.Process.GetCurrentProcess().Kill();
                        });
                        returnValue = false;
                    }
                    else
                    {
                        // An unrecognized reply is only logged and the next try begins. If it was
                        // the last try, returnValue keeps the value passed in.
                        RPCFTLog.WriteLogFile("Unknown acknowledgement for Personal Key autentication");
                    }
                }
                else
                {
                    // Cancelling the request sets AuthFailed, sends EXIT and shuts the application
                    // down without a message, then leaves the loop.
                    App.AuthFailed = true;
                    RPCFTLog.WriteLogFile("User cancelled");
                    byte[] buf = new byte[1];
                    buf[0] = Convert.ToByte(222);
                    SocketCommunication.GetInstance.Send(buf, 1, SocketFlags.None);
                    string exitString = "EXIT";
                    byte[] exitStringBuf = Encoding.UTF8.GetBytes(exitString);
                    int exitStringLength = exitStringBuf.Length;
                    byte[] exitStringLenBuf = BitConverter.GetBytes(exitStringLength);
                    SocketCommunication.GetInstance.Send(exitStringLenBuf, sizeof(Int32), SocketFlags.None);
                    SocketCommunication.GetInstance.Send(exitStringBuf, exitStringLength, SocketFlags.None);
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)delegate ()
                    {
                        Application.Current.Shutdown();
                        System.Diagnostics.Process.GetCurrentProcess().Kill();
                    });
                    returnValue = false;
                    break;
                }
            }
            // True after an accepted key. False after a fatal reply or a cancel, though the
            // process is being shut down in those cases.
            return returnValue;
        }
    }
}
