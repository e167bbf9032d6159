/*
 * Moves files between the local machine and the remote host for the Browser window. The two click
 * handlers check the paths held in RPCConstants and clear the shared App stop, abort and error
 * flags. They then build m_InputList from the selected FolderItems, marking folders with a
 * trailing backslash, lock the panels and start a worker thread. Uploads pass m_InputList to a
 * CFileTransfer. Downloads run through H2VRestoreThread into StartH2VBackup, which asks about
 * existing files, sorts by size and downloads on one or two threads. It then sends a one-byte
 * message to the host, may wait for a four-byte acknowledgement, and reports the result.
 */
using GongSolutions.Wpf.DragDrop;
using ObbeZa;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using WebSocketClient;
using WebSocketClient_Con2;
    using System.Runtime.CompilerServices;
    using System.Windows.Markup;

namespace ObbeZa
{
    /// <summary>
    /// Interaction logic for Browser.xaml
    /// </summary>
    public partial class Browser : Window, INotifyPropertyChanged, IDropTarget
    {
        /// <summary>
        /// Starts an upload from the left (source) listing to the right (destination) path. A path
        /// is rejected when it is empty, a lone backslash, or "Computer" with or without trailing
        /// backslashes; for example "Computer\\" trims to "Computer" and shows the source-path
        /// message instead of transferring.
        /// </summary>
        private void viewerToHost_Click(object sender, RoutedEventArgs e)
        {

            if (RPCConstants.LeftSourcePath != "\\" && RPCConstants.LeftSourcePath.TrimEnd('\\') != "Computer" && RPCConstants.LeftSourcePath != "")
            {
                if (RPCConstants.RightSourcePath != "" && RPCConstants.RightSourcePath.TrimEnd('\\') != "Computer" && RPCConstants.RightSourcePath != "\\")
                {
                    if (LeftFolderListing.SelectedItems.Count != 0)
                    {
                        // These flags are static App state that the transfer loops poll, so they
                        // are cleared here; otherwise a Stop or failure from the previous run
                        // would end this one at once.
                        App.abortInsufficientSpace = false;
                        App.abortFT = false;
                        App.stopFT = false;
                        App.H2VStop = false;
                        App.error = false;
                        App.V2HDestPerIssue = false;
                        App.V2HPartialTransferFailure = false;
                        App.V2HReadFailure = false;
                        ViewerToHost = true;
                        // A fresh list on every click keeps entries from an earlier transfer from
                        // being sent again.
                        m_InputList = new CArchiveList();

                        // After a single-item drag, m_iLeftListIndex names the dragged row, and
                        // that row is used instead of SelectedItems. Both drag fields are reset
                        // afterwards so the next click falls back to the selection.
                        if (m_bIsDragSingle && m_iLeftListIndex >= 0 && LeftFolderListing.SelectedItems.Count == 1)
                        {
                            try
                            {
                                // If the row is not a FolderItem, the cast yields null and the
                                // exception is only logged; the worker below still starts with
                                // whatever the list holds.
                                FolderItem item = LeftFolderListing.Items[m_iLeftListIndex] as FolderItem;
                                if (item.isFolder)
                                {
                                    // The trailing backslash is the only thing in the list that
                                    // separates a folder entry from a file entry, e.g. "C:\\Docs"
                                    // becomes "C:\\Docs\\".
                                    string fileName = item.Path + "\\";
                                    m_InputList.add(fileName);
                                }
                                else
                                    m_InputList.add(item.Path);

                                m_bIsDragSingle = false;
                                m_iLeftListIndex = -1;
                            }
                            catch (Exception ex)
                            {
                                RPCFTLog.WriteLogFile("Exception : viewerToHost_Click :" + ex);
                            }
                        }
                        else
                        {
                            foreach (FolderItem item in LeftFolderListing.SelectedItems)
                            {
                                if (item.isFolder)
                                {
                                    string fileName = item.Path + "\\";
                                    m_InputList.add(fileName);
                                }
                                else
                                    m_InputList.add(item.Path);
                            }

                            m_bIsDragSingle = false;
                            m_iLeftListIndex = -1;
                        }

                        // An upload thread still running from an earlier click is aborted before
                        // the field is replaced, so this field tracks a single upload worker.
                        if (ViewerTohostThread != null && ViewerTohostThread.IsAlive)
                            ViewerTohostThread.Abort();

                        ViewerTohostThread = new Thread(StartFTV2H);
                        // The worker is set to a single-threaded apartment before Start, because
                        // the apartment state can only be set before the thread runs.
                        ViewerTohostThread.SetApartmentState(ApartmentState.STA);
                        ViewerTohostThread.Start();

                        // Both listings, top panels and refresh buttons stop taking input, and
                        // both direction buttons are disabled while the transfer runs; only Stop
                        // is made visible.
                        LeftTopPanel.IsHitTestVisible = false;
                        RightTopPanel.IsHitTestVisible = false;
                        LocalRefresh.IsHitTestVisible = false;
                        RemoteRefresh.IsHitTestVisible = false;
                        RightFolderListing.IsHitTestVisible = false;
                        LeftFolderListing.IsHitTestVisible = false;

                        viewerToHost.IsEnabled = false;
                        hostToViewer.IsEnabled = false;
                        Stop.Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        // With nothing selected, a hint is shown in ReconnectionMessage, and
                        // backupTimer clears it through backupTimer_Tick after 3000 ms.
                        this.Dispatcher.Invoke((Action)(() =>
                        {   // Use BeginInvoke or Invoke as required.
                            ReconnectionMessage.Text = "Select files / folders to transfer";

                            if (backupTimer != null)
                            {
                                backupTimer.Interval = TimeSpan.FromMilliseconds(3000);
                                backupTimer.IsEnabled = true;
                                backupTimer.Tick += backupTimer_Tick;
                            }
                        }));

                    }
                }
                else
                    this.Dispatcher.Invoke((Action)(() =>
                    {
                        // The source is valid but the destination path failed the same
                        // empty/root/"Computer" test.
                        CommonUtilityFunctions.ShowSmallMsgBox(this, "Select valid destination path", 1, "");
                    }));

            }
            else
                this.Dispatcher.Invoke((Action)(() =>
                {
                    CommonUtilityFunctions.ShowSmallMsgBox(this, "Select valid source path(s)", 1, "");
                }));

        }

        /// <summary>
        /// Body of ViewerTohostThread: DoUpload runs on this thread with the shared handler and
        /// webSock. Once it returns, the "remember for all" choices for override and skip are
        /// cleared so the next upload prompts again.
        /// </summary>
        private void StartFTV2H()
        {
            ft = new CFileTransfer(this);
            ft.DoUpload(m_InputList, handler, webSock, true);
            isRemAllChkdForOvrride_VTH = false;
            isRemAllChkdForSkip_VTH = false;
        }

        /// <summary>
        /// Drag-and-drop upload variant. Any exception is swallowed, and when any of the drag or
        /// copy/paste App modes is set, the window is closed through CloseAfterDragAndDrop.
        /// </summary>
        private void StartFTV2HForDragAndDrop()
        {
            
                try
                {
                    ft = new CFileTransfer(this);
                    ft.DoUploadForDragAndDrop(m_InputList, handler, webSock, true);
                }
                catch (Exception)
                {
                    if (App.dragAndDrop || App.CopyAndPaste || App.H2VCopyAndPaste)
                    {
                        this.CloseAfterDragAndDrop();
                    }
                }
            
            
        }

        /// <summary>
        /// Copy-and-paste upload variant. On an exception it closes the window only when
        /// App.dragAndDrop is set; the copy/paste flags alone do not close it.
        /// </summary>
        private void StartFTV2HForCopyAndPaste()
        {
            RPCFTLog.WriteLogFile("started StartFTV2HForCopyAndPaste");
            
                try
                {
                    ft = new CFileTransfer(this);
                    ft.DoUploadForCopyAndPaste(m_InputList, handler, webSock, true);
                }
                catch (Exception)
                {
                    if (App.dragAndDrop)
                    {
                        this.CloseAfterDragAndDrop();
                    }
                }
            
            
        }


        /// <summary>
        /// Resumes the existing CFileTransfer only when one exists and at least one of handler,
        /// webSock or webSock2 is set; all three are passed as they are, even if some are null.
        /// </summary>
        private void StartFTV2HForResume()
        {
            if (ft != null)
            {
                if (handler != null || webSock != null || webSock2 != null)
                    ft.ResumeV2h(handler, webSock, webSock2);
            }
        }

        /// <summary>
        /// Tests write access by creating a randomly named file with a one-byte buffer and
        /// DeleteOnClose, so the file is removed when the stream is disposed. Any exception counts
        /// as not writable: it returns false, or rethrows when throwIfFails is true.
        /// </summary>
        public bool IsDirectoryWritable(string dirPath, bool throwIfFails = false)
        {
            try
            {
                using (var fs = File.Create(
                    System.IO.Path.Combine(
                        dirPath,
                        System.IO.Path.GetRandomFileName()
                    ),
                    1,
                    FileOptions.DeleteOnClose)
                )
                { RPCFTLog.WriteLogFile("Dir: " + dirPath + " is writable"); }

                return true;
            }
            catch
            {
                RPCFTLog.WriteLogFile("Dir: " + dirPath + " doesn't have write permissions");
                if (throwIfFails)
                    throw;
                else
                    return false;
            }
        }

        /// <summary>
        /// Starts a download from the right (host) listing into the left path. The right path is
        /// the source and gets the same empty/root/"Computer" test. Isprogressbaropen is set before
        /// validation, so it stays true even when the click is rejected.
        /// </summary>
        private void hostToViewer_Click(object sender, RoutedEventArgs e)
        {
            Isprogressbaropen = true;
            if (RPCConstants.RightSourcePath != "" && RPCConstants.RightSourcePath.TrimEnd('\\') != "Computer" && RPCConstants.RightSourcePath != "\\")
            {
                // H2VPartialTransferFailure is cleared here because StartH2VBackup reads it to
                // choose between the success and partial-failure messages.
                App.abortInsufficientSpace = false;
                App.abortFT = false;
                App.stopFT = false;
                App.H2VStop = false;
                App.error = false;
                App.H2VPartialTransferFailure = false;
                if (RPCConstants.LeftSourcePath != "\\" && RPCConstants.LeftSourcePath.TrimEnd('\\') != "Computer" && RPCConstants.LeftSourcePath != "")
                {
                    // The destination must accept a file before anything is requested from the
                    // host. Trimming then appending one backslash turns both "C:\\Data" and
                    // "C:\\Data\\" into "C:\\Data\\". On failure it returns before HostToViewer is
                    // set or any panel is locked.
                    if (!IsDirectoryWritable(RPCConstants.LeftSourcePath.TrimEnd('\\') + "\\", false))
                    {
                        UpdateProgress("An error occurred while transferring files as the destination doesn't have write permission");
                        return;
                    }

                    // New list per click, as in the upload handler.
                    m_InputList = new CArchiveList();

                    if (RightFolderListing.SelectedItems.Count != 0)
                    {
                        HostToViewer = true;

                        // Same single-drag shortcut as the upload handler, using m_iRightListIndex
                        // for the row dragged from the host listing.
                        if (m_bIsDragSingle && m_iRightListIndex >= 0 && RightFolderListing.SelectedItems.Count == 1)
                        {
                            try
                            {
                                FolderItem item = RightFolderListing.Items[m_iRightListIndex] as FolderItem;
                                if (item.isFolder)
                                {
                                    string fileName = item.Path + "\\";
                                    m_InputList.add(fileName);
                                }
                                else
                                    m_InputList.add(item.Path);

                                m_bIsDragSingle = false;
                                m_iRightListIndex = -1;
                            }
                            catch (Exception ex)
                            {
                                RPCFTLog.WriteLogFile("Exception : hostToViewer_Click : " + ex);
                            }
                        }
                        else
                        {
                            foreach (FolderItem item in RightFolderListing.SelectedItems)
                            {
                                RPCFTLog.WriteLogFile("DROP : Path :" + item.Path);
                                if (item.isFolder)
                                {
                                    string fileName = item.Path + "\\";
                                    m_InputList.add(fileName);
                                }
                                else
                                    m_InputList.add(item.Path);
                            }

                            m_bIsDragSingle = false;
                            m_iRightListIndex = -1;
                        }

                        // An earlier download thread that is still alive is aborted before the
                        // field is replaced.
                        if (HostToViewerThread != null && HostToViewerThread.IsAlive)
                            HostToViewerThread.Abort();

                        // The parameterized start is called without an argument, so
                        // H2VRestoreThread receives null and works only from m_InputList and
                        // shared fields.
                        HostToViewerThread = new Thread(new ParameterizedThreadStart(this.H2VRestoreThread));

                        HostToViewerThread.SetApartmentState(ApartmentState.STA);
                        HostToViewerThread.Start();
                        LeftTopPanel.IsHitTestVisible = false;
                        RightTopPanel.IsHitTestVisible = false;
                        LocalRefresh.IsHitTestVisible = false;
                        RemoteRefresh.IsHitTestVisible = false;
                        RightFolderListing.IsHitTestVisible = false;
                        LeftFolderListing.IsHitTestVisible = false;
                        hostToViewer.IsEnabled = false;

                        viewerToHost.IsEnabled = false;
                         Stop.Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        // Nothing selected on the host side: same hint and 3000 ms clearing timer
                        // as the upload path.
                        this.Dispatcher.Invoke((Action)(() =>
                        {   // Use BeginInvoke or Invoke as required.
                            ReconnectionMessage.Text = "Select files / folders to transfer";

                            if (backupTimer != null)
                            {
                                backupTimer.Interval = TimeSpan.FromMilliseconds(3000);
                                backupTimer.IsEnabled = true;
                                backupTimer.Tick += backupTimer_Tick;
                            }
                        }));
                    }
                }
                else
                    this.Dispatcher.Invoke((Action)(() =>
                    {
                        CommonUtilityFunctions.ShowSmallMsgBox(this, "Select valid destination path", 1, "");
                    }));
            }
            else
                this.Dispatcher.Invoke((Action)(() =>
                {
                    CommonUtilityFunctions.ShowSmallMsgBox(this, "Select valid source path(s)", 1, "");
                }));
        }

        /// <summary>
        /// Clears the hint placed in ReconnectionMessage by the click handlers.
        /// </summary>
        private void backupTimer_Tick(object sender, EventArgs e)
        {
            ReconnectionMessage.Text = string.Empty;
        }

        /// <summary>
        /// Works as a one-shot connection timeout: the timer is disabled first, so the check runs
        /// once. If IsWSConnSuccess is still false, WSFailed is set, the failure is shown and
        /// webSock is closed; errors while closing are ignored.
        /// </summary>
        private void PrintTimer_Tick(object sender, EventArgs e)
        {
            printTimer.IsEnabled = false;
            RPCFTLog.WriteLogFile("TimeOutForWSPrint Start"); 
            if (!IsWSConnSuccess)
            {
                RPCFTLog.WriteLogFile("WebSock Timeout");
                WSFailed = true;
                try
                {
                    UpdateConnectionStatus("Connection Failed");
                    if (webSock != null)
                        webSock.CloseConnection();
                }
                catch (Exception)
                {
                }
            }
            else
                RPCFTLog.WriteLogFile("WebSock Connec Success : timeout check");
        }



        /// <summary>
        /// Body of HostToViewerThread. H2VBackupList is cleared first so entries from a previous
        /// download cannot leak into StartH2VBackup, which reads it after InitiateBackupFromHost
        /// succeeds.
        /// </summary>
        private void H2VRestoreThread(object obj)
        {
            try
            {
                H2VBackupList.Clear();
                UpdateProgress("Acquiring file details...");
                if (InitiateBackupFromHost(m_InputList))
                {
                    UpdateProgress("Transferring file(s)");
                    // The flags are checked again here, so a Stop pressed while file details are
                    // being gathered skips the whole download.
                    if (!App.abortFT && !App.H2VStop)
                        StartH2VBackup();
                    else
                    {
                        UpdateProgress("File transfer aborted");
                    }
                }
                else
                {
                    UpdateProgress("File transfer aborted");
                }

                // Button and local-list refresh run whichever branch was taken, and HostToViewer
                // is cleared before the window is re-enabled.
                UpdateButtonVisibility();
                UpdateButtonVisibilityv();
                UpdateLocalList();
                HostToViewer = false;
                this.Dispatcher.Invoke((Action)(() =>
                {
                    // Every end of the download, a partly failed one too, gives the window back.
                    ftp?.FTP_Close();
                    FTGrid.IsEnabled = true;
                    FTGrid.Opacity = 1;
                    LeftTopPanel.IsHitTestVisible = true;
                    RightTopPanel.IsHitTestVisible = true;
                    LocalRefresh.IsHitTestVisible = true;
                    RemoteRefresh.IsHitTestVisible = true;
                    RightFolderListing.IsHitTestVisible = true;
                    LeftFolderListing.IsHitTestVisible = true;
                }));
            }
            catch (Exception exc)
            {
                // Any exception from the steps above is reported as a disconnection and logged in
                // full.
                UpdateProgress("File transfer Disconnected");
                RPCFTLog.WriteLogFile("FT exception " + exc.ToString());
            }
        }

        /// <summary>
        /// Turns a host path into Windows form. Forward slashes become backslashes, leading
        /// backslashes are trimmed, and a drive colon is inserted when none is present. For example
        /// "/C/Users" becomes "\\C\\Users", then "C\\Users", then "C:\\Users"; "D" becomes "D:\\";
        /// a lone "\\" is returned unchanged.
        /// </summary>
        public string WindowsPath(string filepath)
        {
            if (filepath.Contains('/'))
            {
                // For slash-style paths, existing backslashes and colons are stripped before
                // conversion, so "/C:/x" does not end up with two colons.
                filepath = filepath.Replace("\\", "").Replace(":", "");
            }

            filepath = filepath.Replace('/', '\\');

            if (filepath != "\\")
            {
                filepath = filepath.TrimStart('\\');

                // For this product name with a Mac host, the path is returned after trimming, with
                // no drive colon added.
                if (App.strProductname == "Helpdesk" && App.ISHostMAC)
                {
                    return filepath;
                }

                if (!filepath.Contains(':'))
                {
                    // The colon goes before the first backslash; a multi-letter segment with no
                    // backslash, such as "Users", is left unchanged.
                    int index = filepath.IndexOf('\\');
                    if (index != -1)
                        filepath = filepath.Insert(index, ":");
                    else if (filepath.Length == 1)
                    {
                        filepath = filepath.Insert(1, ":");
                        filepath = filepath.Insert(2, "\\");
                    }
                }
            }
            return filepath;
        }



        /// <summary>
        /// Prompts for conflicts, totals the selected sizes, and downloads every kept item through
        /// Download_File. It then tells the host the transfer ended and turns the host's
        /// acknowledgement into the final message. It runs on HostToViewerThread and uses
        /// Dispatcher.Invoke for all UI work.
        /// </summary>
        private void StartH2VBackup()
        {
            if (H2VBackupList != null)
            {
                var reverseBackupList = H2VBackupList.Reverse();
            }

            // Set true when the destination drive's free space exceeds TotalBackupSetSize, and
            // passed to every Download_File call.
            bool ignoreAvailableSizeCheck = false;
            //Check if machine has enough space to hold the data being transferred.
            //In case of Full volume backup: Calculated total size doesn't include size of locked files.
            //So we need to ignore available space check if the destination has enough space.
            string drive = string.Empty;

            try
            {
                if (H2VBackupList.Count > 0)
                {
                    string destinationDir = RPCConstants.LeftSourcePath;
                    // For host-to-viewer copy and paste, the destination comes from
                    // RPCSettings.ini; an empty value or the placeholder text falls back to the
                    // user's Desktop.
                    if (App.H2VCopyAndPaste)
                    {
                        IniFile iniFile = new IniFile("RPCSettings.ini");
                        destinationDir = iniFile.Read("H2VCopiedDestinationPath", "General Settings");

                        if (string.IsNullOrEmpty(destinationDir) || destinationDir == "<not a directory>")
                        {
                            destinationDir = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                        }
                    }

                    // The drive is the first path segment after normalising slashes, e.g.
                    // "C:\\Temp\\a" gives "C:" and "/D/a" gives "D". It is assigned before
                    // DriveInfo runs, so it keeps that value even if the drive query throws.
                    drive = destinationDir.Replace('/', '\\').TrimStart('\\').Split('\\')[0];
                    DriveInfo info = new DriveInfo(drive);
                    if (info.AvailableFreeSpace > TotalBackupSetSize)
                    {
                        ignoreAvailableSizeCheck = true;
                    }
                }


                // An empty list in a drag or copy mode shows success at once and pauses 3 s so the
                // text can be read; the steps below then run with no items.
                if (H2VBackupList.Count == 0)
                {
                    if (App.H2VdragAndDrop || App.dragAndDrop || App.CopyAndPaste || App.H2VCopyAndPaste)
                    {
                        this.Dispatcher.Invoke(DispatcherPriority.DataBind, (System.Windows.Forms.MethodInvoker)delegate
                        {
                            DnDCenterProgress.Text = "File transfer successfully completed";
                            DnDProgress.Text = "File transfer successfully completed";
                            DnDFile.Text = "";
                        });
                        Thread.Sleep(3000);
                    }
                }

            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception getting Initial drive data " + ex.Message);
            }

            // temp_FTDict collects the paths that survive the conflict prompts, and numItems sums
            // their sizes for the parallel-transfer decision.
            Dictionary<string, long> temp_FTDict = new Dictionary<string, long>();
            long numItems = 0;

            for (int i = H2VBackupList.Count - 1; i >= 0; i--)
            {
                string path = H2VBackupList.ElementAt(i).Key;
                bool Override = true;
                bool ifOverSkip = false;

                // A path missing from ExistingItemDictionary leaves ifOverSkip false, so no prompt
                // is shown for it.
                ExistingItemDictionary.TryGetValue(path, out ifOverSkip);
                if (ifOverSkip)
                {
                    if (!isRemAllChkdForOvrride)
                    {
                        // The prompt runs on the UI thread and blocks this worker until answered.
                        // Its "remember" checkbox writes back through ref into
                        // isRemAllChkdForOvrride, so later conflicts reuse remDlgResultForOvrride
                        // without asking. The return statements leave only the lambda, not the
                        // loop.
                        this.Dispatcher.Invoke((Action)(() =>
                        {   
                            if (!CommonUtilityFunctions.ShowMsgBoxWithRemAll(null, path + " exists in this Computer. Do you want to override the existing file?", ref isRemAllChkdForOvrride, 3, "CalvaBex"))
                            {
                                remDlgResultForOvrride = false;
                                Override = false;
                                bOverrideCancelled = true;
                                UpdateProgress("Skipped : " + path);
                                return;
                            }
                            else
                            {
                                // The Yes is stored too, so a remembered Yes applies to later
                                // conflicts.
                                remDlgResultForOvrride = true;
                                bOverrideCancelled = false;
                                return;
                            }

                        }));
                    }
                    else
                    {
                        // A remembered answer is applied without a dialog, and the matching skip
                        // message is still reported.
                        Override = remDlgResultForOvrride;
                        if (!Override)
                        {
                            bOverrideCancelled = true;
                            UpdateProgress("Skipped : " + path);
                        }
                        else
                        {
                            bOverrideCancelled = false;
                        }
                    }
                }

                // Paths in skipFileListH2V get a second, separate prompt with its own remembered
                // answer. A No in either check removes the path from the download.
                if (skipFileListH2V.Contains(path))
                {
                    if (!isRemAllChkdForSkip)
                    {
                        this.Dispatcher.Invoke((Action)(() =>
                        {   
                            if (!CommonUtilityFunctions.ShowMsgBoxWithRemAll(null, path + " exists in this Computer. Do you want to replace the existing file?", ref isRemAllChkdForSkip, 3, "CalvaBex"))
                            {
                                remDlgResultForskip = false;
                                Override = false;
                                bOverrideCancelled = true;
                                UpdateProgress("Skipped : " + path);
                                return;
                            }
                            else
                            {
                                remDlgResultForskip = true;
                                bOverrideCancelled = false;
                            }

                        }));
                    }
                    else
                    {
                        Override = remDlgResultForskip;
                        if (!Override)
                        {
                            bOverrideCancelled = true;
                            UpdateProgress("Skipped : " + path);
                        }
                        else
                        {
                            bOverrideCancelled = false;
                        }
                    }
                }

                if (Override)
                {
                    // Only kept items count toward numItems, so skipped files do not push a
                    // download into parallel mode.
                    numItems = numItems + (long)H2VBackupList.ElementAt(i).Value;
                    temp_FTDict.Add(path, H2VBackupList.ElementAt(i).Value);
                }

                // A stop or abort ends the scan; items not yet examined are never added to
                // temp_FTDict.
                if (App.stopFT || App.abortFT || App.H2VStop)
                {
                    if (App.TestingLogEnable == true)
                        RPCFTLog.WriteLogFile("For Loop Break...");
                    break;
                }
            }

            RPCFTLog.WriteLogFile("Total size to be download : " + numItems);
            try
            {
                // Items are ordered largest first, e.g. sizes {a:5, b:50, c:20} give b, c, a; the
                // even/odd split below alternates down this order.
                temp_FTDict = temp_FTDict.OrderByDescending(c => c.Value).ToDictionary(x => x.Key, x => x.Value);

                App.previousFile1 = string.Empty;
                App.previousFile2 = string.Empty;
                try
                {
                    // The progress window is created once and reused across downloads; failures
                    // here are logged and the transfer continues.
                    if (ftp == null)
                    {
                        ftp = new FTProgress(this);
                    }
                    FTGridDisable();
                    ftp.OnProgressBarStatusChanged("Start", 0, "0", 0);
                    ftp.FTP_Show();
                }
                catch (Exception ex) { RPCFTLog.WriteLogFile(" exception while intializing ftp " + ex.ToString()); }

                //dual engin transfer
                if (numItems > 10 * 1048576L && temp_FTDict.Count() > 1 && VersionCheckForDualEngine() >= 0)
                {
                    RPCFTLog.WriteLogFile("Parallel transfer  H to V" + App.connType);
                    // For the two WebSocket connection types, when the second connection is
                    // missing or not connected, a one-byte message is sent on the main socket and
                    // a second connection is started.
                    if ((App.connType == Constants.CLIENT_CONN_WS || App.connType == Constants.AGENT_CONN_WS) && (webSock2 == null || (webSock2 != null && (!webSock2.isConnected_Con2))))
                    {
                        byte[] byteSend = new byte[1];
                        byteSend[0] = 231;
                        SocketCommunication.GetInstance.Send(byteSend, 1, 0);
                        StartParallel_SecTCPConnection();
                    }

                    // Stays true while the second thread downloads; that thread clears it only
                    // when its loop finishes without an exception.
                    Flag_NeedWebSock2 = true;

                    stopwatch.Reset();
                    stopwatch.Start();

                    //Check if machine has enough space to hold the data being transferred.
                    //ignoreAvailableSizeCheck is used when destination has space but not enough to save locked files.
                    Thread Thread_FT = new Thread(() => this.StartThreadforFT_HToV(temp_FTDict, drive, ignoreAvailableSizeCheck));
                    Thread_FT.SetApartmentState(ApartmentState.STA);
                    Thread_FT.Start();

                    for (int i = 0; i < temp_FTDict.Count(); i += 2)
                    {
                        Download_File(temp_FTDict.ElementAt(i).Key, drive, ignoreAvailableSizeCheck, 0);
                        if (App.stopFT || App.abortFT || App.H2VStop)
                        {
                            if (App.TestingLogEnable == true)
                                RPCFTLog.WriteLogFile("For Loop Break...");
                            break;
                        }
                    }
                    RPCFTLog.WriteLogFile("Parallel transfer half part finished");
                    try
                    {
                        // Joining waits for the odd-index half, so the completion message to the
                        // host is not sent while the second thread is still downloading.
                        if (Thread_FT.ThreadState != System.Threading.ThreadState.Unstarted)
                        {
                            if (Thread_FT.IsAlive)
                                Thread_FT.Join();
                        }
                    }
                    catch (Exception)
                    {
                        RPCFTLog.WriteLogFile("exception while joining threads");
                    }
                    RPCFTLog.WriteLogFile("after join");

                }
                else
                {
                    RPCFTLog.WriteLogFile("Normal transfer block");
                    //Check if machine has enough space to hold the data being transferred.
                    //ignoreAvailableSizeCheck is used when destination has space but not enough to save locked files.                    
                    stopwatch.Reset();
                    stopwatch.Start();
                    // Single-channel path: every item in size order on channel 0, stopping after
                    // the item during which a stop flag was set.
                    for (int i = 0; i < temp_FTDict.Count(); i++)
                    {
                        Download_File(temp_FTDict.ElementAt(i).Key, drive, ignoreAvailableSizeCheck, 0);
                        if (App.stopFT || App.abortFT || App.H2VStop)
                        {
                            if (App.TestingLogEnable == true)
                                RPCFTLog.WriteLogFile("For Loop Break...");
                            break;
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception while H to V download : " + ex.Message);
            }

            // Cleared so the next download prompts for conflicts again; the stored answers are
            // ignored while these flags are false.
            isRemAllChkdForOvrride = false;
            isRemAllChkdForSkip = false;

            // The local listing is reloaded on the UI thread with a wait cursor, so newly
            // downloaded files appear.
            this.Dispatcher.Invoke((Action)(() =>
            {   // Use BeginInvoke or Invoke as required.
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                RefreshFolderListing(RPCConstants.LeftSourcePath);
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
            }));

            if (!App.stopFT && !App.abortFT && !App.H2VStop)
            {
                // Sent only when the run was not stopped or aborted.
                byte[] byteSend = new byte[1];
                byteSend[0] = 52;
                SocketCommunication.GetInstance.Send(byteSend, 1, 0);

                // Dots are removed from the host version and the result is compared as an integer,
                // e.g. "7.4.0" gives 740 and waits for an acknowledgement, while "7.3.1" gives 731
                // and does not. Without an acknowledgement, no result message is produced here.
                if (Convert.ToInt32(App.hostVersion.Replace(".", "").Trim()) > 731)
                {
                    byte[] ByteReceived = new byte[4];
                    RPCFTLog.WriteLogFile("Waiting for ack from host");
                    SocketCommunication.GetInstance.Receive(ref ByteReceived, 4, -1, 0);
                    // The four received bytes are read with BitConverter, which uses this
                    // machine's byte order.
                    int ack = BitConverter.ToInt32(ByteReceived, 0);
                    RPCFTLog.WriteLogFile("got ack from host : " + ack);
                    if (ack == 0) /*0 - host -success, 1 - host failure, 2 - viewer - failure*/
                    {
                        // The host reports success, but a viewer-side partial failure still
                        // produces the failure message.
                        if (!App.H2VPartialTransferFailure)
                        {
                            this.Dispatcher.Invoke(DispatcherPriority.DataBind, (System.Windows.Forms.MethodInvoker)delegate
                            {
                                ftp.FTP_Close();
                                FTGrid.IsEnabled = true;
                                FTGrid.Opacity = 1;
                            });
                            // bOverrideCancelled holds the answer to the last conflict examined,
                            // so "Skipped" is shown only when that last answer was No.
                            if (bOverrideCancelled)
                                UpdateProgress("Skipped File transfer");
                            else
                                UpdateProgress("File transfer successfully completed");
                            RPCFTLog.WriteLogFile("File transfer successfully completed");
                            if (App.H2VdragAndDrop || App.dragAndDrop || App.CopyAndPaste || App.H2VCopyAndPaste)
                            {
                                this.Dispatcher.Invoke(DispatcherPriority.DataBind, (System.Windows.Forms.MethodInvoker)delegate
                                {
                                    DnDCenterProgress.Text = "File transfer successfully completed";
                                    DnDProgress.Text = "File transfer successfully completed";
                                    DnDFile.Text = "";
                                });
                                // The pause keeps the drag/copy status text visible before the
                                // window is closed below.
                                Thread.Sleep(3000);
                            }
                            RPCFTLog.WriteLogFile("File transfer successfully completed");
                        }
                        else
                        {
                            UpdateProgress("One or more file(s) didn't transfer sucessfully");
                            if (App.H2VdragAndDrop || App.dragAndDrop || App.CopyAndPaste || App.H2VCopyAndPaste)
                            {
                                this.Dispatcher.Invoke(DispatcherPriority.DataBind, (System.Windows.Forms.MethodInvoker)delegate
                                {
                                    DnDCenterProgress.Text = "One or more file(s) didn't transfer sucessfully";
                                    DnDProgress.Text = "One or more file(s) didn't transfer sucessfully";
                                    DnDFile.Text = "";
                                });
                                Thread.Sleep(2000);
                            }
                            RPCFTLog.WriteLogFile(" Viewer issue: One or more file(s) didn't transfer successfully");
                        }
                    }
                    else
                    {
                        UpdateProgress("One or more file(s) didn't transfer sucessfully");
                        RPCFTLog.WriteLogFile("Host Issue: One or more file(s) didn't transfer successfully");
                    }
                }
            }
            else
            {
                UpdateProgress("File transfer aborted");
            }

            // The stopwatch is stopped for stopped, aborted and completed runs alike.
            if (stopwatch.IsRunning)
            {
                stopwatch.Stop();
            }
            
            // Copy-and-paste and drag sessions close their window here; App.CopyAndPaste alone
            // does not trigger it.
            if (App.H2VCopyAndPaste || App.dragAndDrop || App.H2VdragAndDrop)
            {
                this.CloseCopyAndPaste();
            }
        }

        /// <summary>
        /// Second worker in parallel mode: downloads the odd indices of the same sorted dictionary
        /// on channel 1 and polls the same stop flags as the main loop. Exceptions are only logged,
        /// which leaves Flag_NeedWebSock2 set.
        /// </summary>
        private void StartThreadforFT_HToV(Dictionary<string, long> temp_FTDict, string drive, bool ignoreAvailableSizeCheck)
        {
            RPCFTLog.WriteLogFile("Entered in H to V parallel transfer files");
            try
            {
                for (int i = 1; i < temp_FTDict.Count(); i += 2)
                {
                    Download_File(temp_FTDict.ElementAt(i).Key, drive, ignoreAvailableSizeCheck, 1);
                    if (App.stopFT || App.abortFT || App.H2VStop)
                    {
                        if (App.TestingLogEnable == true)
                            RPCFTLog.WriteLogFile("For Loop Break...");
                        break;
                    }
                }
                Flag_NeedWebSock2 = false;
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile(" Exception in 2nd thread" + ex.ToString());
            }
            RPCFTLog.WriteLogFile("parallel thread H to V ended");
        }
    }
}
