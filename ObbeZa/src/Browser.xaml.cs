/*
 * Shows and edits two file panes in a WPF window. The left pane lists and changes the local file
 * system directly through System.IO. The right pane goes through remote calls such as
 * PopulateRemoteFolders, RemoteDeleteFolderAsync and RemoteNewFolderForAsync, and opening a remote
 * folder first checks the socket connection. The panes share LeftCurrentContextItem and
 * RightCurrentContextItem, the paths in RPCConstants, the rename flags and Mouse.OverrideCursor,
 * which most handlers set to Wait and then back to Arrow. Creating a folder follows a fixed order:
 * create it, select it, scroll to it, run a layout pass, then request edit mode; if edit mode
 * fails, the listing is refreshed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Etier.IconHelper;
using System.Windows.Interop;
using GongSolutions.Wpf.DragDrop;
using Borgstrup.EditableTextBlock;
using System.Linq;

namespace ObbeZa
{
    public partial class Browser : Window, INotifyPropertyChanged, IDropTarget
    {
        /// <summary>
        /// Rebuilds LeftFolderList from the directory at path. Visible subfolders are added first,
        /// then every top-level file, and the status text gets a folder and file count. Any failure
        /// is logged and not rethrown.
        /// </summary>
        public void RefreshFolderListing(string path)
        {
            try
            {
                // When the keyboard focus flag is set, it is swapped for IsRenameCallMultipletime.
                // That flag stays true for the rest of the rebuild and is cleared only at the end
                // of a run that succeeds.
                if (IsManualKeyBoardFocus)
                {
                    IsRenameCallMultipletime = true;
                    IsManualKeyBoardFocus = false;
                }

                // The list is emptied before the directory is read. If reading then throws, the
                // pane keeps whatever was added before the failure.
                LeftFolderList.Clear();

                int foldersCount = 0;
                int filesCount = 0;

                // Ensures a trailing separator. For example, "C:\Temp" becomes "C:\Temp\";
                // "C:\Temp\" stays as it is.
                if (path.EndsWith("\\") != true)
                {
                    path = path + "\\";
                }

                DirectoryInfo Dir = new DirectoryInfo(path);

                // Directory.GetDirectories returns full paths, such as "C:\Temp\Docs", not bare
                // names.
                string[] AllDirectories = Directory.GetDirectories(path);

                foreach (string AllDirectory in AllDirectories)
                {
                    // AllDirectory is already rooted, and Path.Combine returns its second argument
                    // when that argument is rooted. So abcd ends up equal to AllDirectory, for
                    // example "C:\Temp\Docs".
                    string abcd = System.IO.Path.Combine(path + "\\", AllDirectory);

                    DirectoryInfo di = new DirectoryInfo(abcd);
                    // Hidden directories are left out of the list and are not counted either.
                    if (((di.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden) == false)
                    {
                        // Path.GetFileName gives the last segment, so "C:\Temp\Docs" is shown as
                        // "Docs".
                        string folder = System.IO.Path.GetFileName(AllDirectory);

                        var FI = new FolderItem();
                        FI.Folder = folder;
                        FI.Path = abcd;
                        FI.isFolder = true;
                        FI.ModifiedDate = File.GetLastWriteTime(AllDirectory).ToString();
                        FI.Image = IconReader.GetFolderIcon(abcd, IconReader.IconSize.Small, IconReader.FolderType.Closed);
                        // Names are compared with ==, which is ordinal and case-sensitive. A
                        // duplicate name is not added twice, but foldersCount still goes up for
                        // it.
                        if (!(LeftFolderList.Where(m => m.Folder == folder)).Any())
                        {
                            LeftFolderList.Add(FI);
                        }

                        foldersCount++;
                    }
                }

                // "*.*" with TopDirectoryOnly returns every file directly in the folder. Unlike
                // the directory loop, nothing here filters out hidden files.
                foreach (FileInfo file in Dir.GetFiles("*.*", SearchOption.TopDirectoryOnly))
                {
                    var FI = new FolderItem();
                    FI.Folder = file.Name;
                    // SizeInBytes keeps the number, while Size is its plain decimal text. A
                    // 2048-byte file shows "2048", not a unit such as KB.
                    FI.SizeInBytes = file.Length;
                    FI.Size = file.Length.ToString();
                    FI.isFolder = false;
                    FI.ModifiedDate = file.LastWriteTime.ToString();
                    FI.Image = IconReader.GetFileIcon(file.FullName, IconReader.IconSize.Small, false);
                    FI.Path = file.FullName;

                    // The same name check runs against names already added, folders included. A
                    // file is skipped if an entry with its exact name is already present, yet it
                    // is still counted.
                    if (!(LeftFolderList.Where(m => m.Folder == file.Name)).Any())
                    {
                        LeftFolderList.Add(FI);
                    }
                    filesCount++;
                }

                // The counts pick the message. For example, 3 folders and 0 files gives "3
                // Folder(s)", 0 and 2 gives "2 File(s)", and 0 and 0 gives "No File(s) or
                // Folder(s)".
                if (foldersCount > 0)
                {
                    if (filesCount > 0)
                    {
                        ItemsCountMessage = foldersCount + " Folder(s), " + filesCount + " File(s)";
                    }
                    else
                    {
                        ItemsCountMessage = foldersCount.ToString(CultureInfo.CurrentCulture) + " Folder(s)";
                    }
                }
                else if (filesCount > 0)
                {
                    ItemsCountMessage = filesCount.ToString(CultureInfo.CurrentCulture) + " File(s)";
                }
                else
                {
                    ItemsCountMessage = "No File(s) or Folder(s)";
                }

                try
                {
                    // Scrolls back to the first row so a new listing opens at the top. The null
                    // check covers a call made before the list control exists.
                    if (LeftFolderListing != null && LeftFolderListing.Items.Count > 0)
                    {
                        LeftFolderListing.ScrollIntoView(LeftFolderListing.Items[0]);
                    }
                }
                catch (Exception)
                {
                    //ignored
                }

                // Clears the flag set at the start, so only the rebuild that took over the focus
                // flag sees it set.
                IsRenameCallMultipletime = false;
            }
            catch (Exception Ex)
            {
                // Errors such as a missing directory or denied access end up here.
                // ItemsCountMessage keeps its previous value if the failure happened before the
                // count was built.
                RPCFTLog.WriteLogFile("Exception in RefreshFolderListing  " + Ex);
            }
        }

        /// <summary>
        /// Opens the double-clicked left item. A folder becomes the new LeftSourcePath and is
        /// handed to EnumerateFolder; a file is passed to Process.Start. The wait cursor is shown
        /// while this runs.
        /// </summary>
        private void LeftFolderListing_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Clearing LeftEdit turns the type-ahead selection in LeftFolderListing_KeyDown back
            // on.
            LeftEdit = false;
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            if (LeftFolderListing.SelectedItem != null)
            {
                FolderItem FI = LeftFolderListing.SelectedItem as FolderItem;
                try
                {
                    // isFolder is read again from the disk attributes instead of trusting the
                    // value stored when the list was built, so the branch below follows the
                    // current state of the path.
                    if ((File.GetAttributes(FI.Path) & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        FI.isFolder = true;
                    }
                    else
                    {
                        FI.isFolder = false;
                    }
                }
                catch (Exception Ex)
                {
                    // If the path can no longer be read, for example because it was deleted, the
                    // handler logs the error, restores the cursor itself and returns before any
                    // navigation.
                    RPCFTLog.WriteLogFile("Exception in LeftFolderListing_MouseDoubleClick  " + Ex);
                    Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
                    return;
                }

                if (FI.isFolder)
                {
                    string path = (LeftFolderListing.SelectedItem as FolderItem).Path;
                    // The new path is stored in RPCConstants.LeftSourcePath before enumerating.
                    // Later refreshes after create, rename or delete read the current folder from
                    // there.
                    RPCConstants.LeftSourcePath = path;

                    EnumerateFolder(path);
                }
                else
                {
                    try
                    {
                        // Launch errors, such as a file with no associated program, are swallowed.
                        // The log line below is written either way.
                        Process.Start((LeftFolderListing.SelectedItem as FolderItem).Path);
                    }
                    catch (Exception)
                    {
                        //ignored
                    }
                    RPCFTLog.WriteLogFile(FI.Path + " is a file");
                }
            }

            Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
        }

        /// <summary>
        /// Opens a double-clicked remote folder, but only while no transfer in either direction is
        /// active. If the connection check fails, the socket or WebSocket is torn down and the
        /// status updated, and ExecuteWithDelay decides whether to try again. Double-clicking a
        /// remote file only logs it.
        /// </summary>
        private void RightFolderListing_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            RightEdit = false;
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;


            // While ViewerToHost or HostToViewer is set, the handler does nothing beyond setting
            // the wait cursor.
            if (ViewerToHost == false && HostToViewer == false)
            {
                if (RightFolderListing.SelectedItem != null)
                {
                    FolderItem FI = RightFolderListing.SelectedItem as FolderItem;
                    if (FI.isFolder)
                    {
                        string path = (RightFolderListing.SelectedItem as FolderItem).Path;
                        RPCConstants.RightSourcePath = path;
                        // RetryRemoteFileTransferCount is passed by ref to ExecuteWithDelay, which
                        // can change it between attempts.
                        int RetryRemoteFileTransferCount = 0;
                        bool isConnErrOccured = false;
                        // isConnErrOccured is cleared on the connected path, so a successful
                        // start ends the loop. Only the failure path can repeat it.
                        do
                        {
                            if (SocketCommunication.GetInstance.CheckIfConnected())
                            {
                                isConnErrOccured = false;
                                // The remote listing runs on its own thread in the single-threaded
                                // apartment model, so this handler does not wait for the listing
                                // to arrive.
                                var RemoteFolderListingThread = new Thread(() =>
                                {
                                    PopulateRemoteFolders(path);
                                });
                                RemoteFolderListingThread.SetApartmentState(ApartmentState.STA);
                                RemoteFolderListingThread.Start();
                            }
                            else
                            {
                                isConnErrOccured = true;
                                // The pipe message and its log line are written only when the app
                                // was not started in suite mode.
                                if (!App.suiteLaunch)
                                {
                                    ClientPipe.WriteMessage("105|network break down");
                                    RPCFTLog.WriteLogFile("network break down.....");
                                }

                                // The transport is closed according to App.connType. TCP types
                                // shut down handler, WebSocket types close webSock, and any other
                                // type closes nothing here.
                                if (App.connType == Constants.CLIENT_CONN_TCP || App.connType == Constants.AGENT_CONN_TCP)
                                {
                                    if (handler != null)
                                    {
                                        ShutdownAndCloseHandler();
                                    }


                                }
                                else if (App.connType == Constants.CLIENT_CONN_WS || App.connType == Constants.AGENT_CONN_WS)
                                {
                                    if (webSock != null)
                                    {
                                        webSock.CloseConnection();
                                    }
                                }
                                // Marks the session as down and shows "Connection failed" before
                                // any reconnection is attempted.
                                Connectionestablished = false;

                                UpdateConnectionStatus("Connection failed");

                                // The state is checked again after the close, so the reconnection
                                // decision below uses the state after teardown.
                                bool isCon = SocketCommunication.GetInstance.CheckIfConnected();

                                if (App.TestingLogEnable)
                                {
                                    RPCFTLog.WriteLogFile("suiteLaunch: " + App.suiteLaunch + " IsReconnecting: " + App.SuiteReconnect + " SocketConnected: " + isCon);
                                }

                                // A suite reconnection starts only in suite mode, when no
                                // reconnect is already flagged and the socket is still down. A new
                                // thread is made when none exists or the previous one has
                                // finished; a live thread is left alone and only logged.
                                if ((App.suiteLaunch == true) && (App.SuiteReconnect == false) && (isCon == false))
                                {
                                    if (SuiteReconnectionThread == null)
                                    {
                                        RPCFTLog.WriteLogFile("Suite Reconnection...");

                                        SuiteReconnectionThread = new Thread(StartSuiteReconnection);

                                        if (SuiteReconnectionThread != null)
                                        {
                                            SuiteReconnectionThread.Start();
                                        }
                                    }
                                    else if (SuiteReconnectionThread.IsAlive == false)
                                    {
                                        RPCFTLog.WriteLogFile("Suite reconnection...");

                                        SuiteReconnectionThread = new Thread(StartSuiteReconnection);

                                        if (SuiteReconnectionThread != null)
                                        {
                                            SuiteReconnectionThread.Start();
                                        }
                                    }
                                    else
                                    {
                                        RPCFTLog.WriteLogFile("Suite reconnection - Active");
                                    }
                                }

                                // ExecuteWithDelay gets isConnErrOccured and the retry count by
                                // ref. A true result leaves the loop for good; otherwise the loop
                                // runs again while isConnErrOccured is still true.
                                if (ExecuteWithDelay(ref isConnErrOccured, ref RetryRemoteFileTransferCount))
                                {
                                    RPCFTLog.WriteLogFile("Connection failed...Retried in Listing Remote Files");
                                    break;
                                }
                            }
                        } while (isConnErrOccured);

                        // The cursor goes back to Arrow once the listing thread has started or the
                        // retries have ended, not when the remote listing finishes.
                        Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
                    }
                    else
                    {
                        RPCFTLog.WriteLogFile(FI.Path + " is a file");
                        Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
                    }
                }
            }
        }

        private void BreadcrumbBar_PathConversion(object sender, Odyssey.Controls.PathConversionEventArgs e)
        {
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Media.Animation.DoubleAnimation slidePanel = new System.Windows.Media.Animation.DoubleAnimation(100, new Duration(TimeSpan.FromSeconds(2)));
            slidePanel.FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop;
        }

        private void bar_BreadcrumbItemDropDownOpened(object sender, Odyssey.Controls.BreadcrumbItemEventArgs e)
        {
        }

        private void bar_BreadcrumbRemoteItemDropDownOpened(object sender, Odyssey.Controls.BreadcrumbItemEventArgs e)
        {
        }

        /// <summary>
        /// Moves the remote pane up one level by cutting the last segment off RightHeader.Text. It
        /// then calls PopulateRemoteFolders directly on this thread, passing "Computer" once the
        /// drive root is passed.
        /// </summary>
        private void RemoteFolderUp_Click(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            UpdateProgress("");
            try
            {
                // Nothing happens at the "Computer" level, since there is no level above it.
                if (RightHeader.Text != "Computer")
                {
                    string sourceFoldertoUp = RightHeader.Text.TrimEnd('\\');
                    string SourcePath = string.Empty;

                    // Works out the parent folder. "D:\Data\Logs\" trims to "D:\Data\Logs", and
                    // the last separator at index 7 gives "D:\Data". "D:\Data" gives "D:". "D:\"
                    // trims to "D:", which has length 2 and so becomes "\".
                    if (sourceFoldertoUp.Length > 2)
                    {
                        if (sourceFoldertoUp.LastIndexOf("\\") > 0)
                        {
                            SourcePath = sourceFoldertoUp.Substring(0, sourceFoldertoUp.LastIndexOf("\\"));
                        }
                        else
                        {
                            // Reached when the trimmed text has no separator after index 0. The
                            // result "\" is later turned into the "Computer" level.
                            SourcePath = @"\";
                        }
                    }
                    else
                    {
                        SourcePath = @"\";
                    }

                    string Target = string.Empty;
                    // Adds a trailing separator, so "D:\Data" becomes "D:\Data\" and "D:" becomes
                    // "D:\". An input of "\" stays "\".
                    if (!SourcePath.EndsWith("\\"))
                    {
                        Target = SourcePath + "\\";
                    }
                    else
                    {
                        Target = SourcePath;
                    }

                    // "\" stands for going above a drive root, so the drive list under "Computer"
                    // is shown instead of a path.
                    if (Target == @"\")
                    {
                        PopulateRemoteFolders("Computer");
                    }
                    else
                    {
                        PopulateRemoteFolders(Target);
                    }
                }

            }
            catch (Exception Ex)
            {
                RPCFTLog.WriteLogFile("Exception in RemoteFolderUp_Click " + Ex);
            }

            Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
        }

        private void LeftBar_PathChanged(object sender, RoutedPropertyChangedEventArgs<string> e)
        {
        }

        private void RightBar_PathChanged(object sender, RoutedPropertyChangedEventArgs<string> e)
        {
        }

        /// <summary>
        /// Creates a new folder in the current left directory, selects it and opens its name for
        /// editing. On any exception the status bar shows that creation failed.
        /// </summary>
        private void LeftNewFolder_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try
            {
                LeftCurrentContextItem = LeftFolderListing.SelectedItem as FolderItem;
                string newFolderPath = string.Empty;
                if (LeftCurrentContextItem != null)
                {
                    if (LeftCurrentContextItem.isFolder)
                    {
                        // For a selected folder, the parent is its path up to and including the
                        // last separator. For example, "C:\Temp\Docs" gives "C:\Temp\", so the new
                        // folder lands next to the selected one.
                        newFolderPath = LeftCurrentContextItem.Path.Substring(0, (LeftCurrentContextItem.Path.LastIndexOf(System.IO.Path.DirectorySeparatorChar)) + 1);
                    }
                    else
                    {
                        // For a selected file, the header text is used as the parent.
                        newFolderPath = LeftHeader.Text;
                    }
                }
                else
                {
                    newFolderPath = LeftHeader.Text;
                }

                // An empty parent ends the handler before anything is created.
                if (string.IsNullOrEmpty(newFolderPath))
                {
                    return;
                }

                // A null result means the parent did not exist or creation failed.
                // CreateNewDirectory has already reported the error, so nothing is selected.
                FolderItem DirInfo = CreateNewDirectory(newFolderPath);

                if (DirInfo != null)
                {
                    LeftCurrentContextItem = DirInfo;
                    LeftFolderListing.SelectedItem = LeftCurrentContextItem;
                    LeftFolderListing.ScrollIntoView(LeftFolderListing.SelectedItem);
                    // ScrollIntoView followed by UpdateLayout forces a layout pass. The new row
                    // then has its visual container before edit mode is requested for it.
                    LeftFolderListing.UpdateLayout();
                    // If the row cannot be put into edit mode, the whole left listing is rebuilt
                    // from LeftSourcePath.
                    if (!SetCurrentItemInEditMode(true, sender))
                    {
                        RefreshFolderListing(RPCConstants.LeftSourcePath);
                    }
                    UpdateProgress("Folder created successfully : " + DirInfo.Path);
                }

            }
            catch (Exception Ex)
            {
                UpdateProgress("Folder creation failed");
                RPCFTLog.WriteLogFile("Exeception in LeftNewFolder_Click  " + Ex);
            }
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
        }

        /// <summary>
        /// On an Add, only the first new item is scrolled into view. Removals, resets and other
        /// actions are ignored.
        /// </summary>
        private void ListView_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if ((e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add))
            {
                LeftFolderListing.ScrollIntoView(e.NewItems[0]);
            }
        }

        /// <summary>
        /// Creates the first free "New Folder" name under parentFolder and returns a FolderItem for
        /// it. It returns null if the parent is missing, with no message, or if creation throws,
        /// with a logged error and a status message.
        /// </summary>
        private FolderItem CreateNewDirectory(string parentFolder)
        {
            string folderName = "New Folder";
            string orgFolderName = folderName;
            string newFolderPath = folderName;
            try
            {
                if (Directory.Exists(parentFolder) == false)
                {
                    return null;
                }

                newFolderPath = Path.Combine(parentFolder, folderName);
                int index = 1;
                // Tries suffixes until a free name is found. If "New Folder" and "New Folder 1"
                // exist, the loop tries "New Folder 1", then "New Folder 2", and creates that one.
                while (Directory.Exists(newFolderPath))
                {
                    folderName = string.Format("{0} {1}", orgFolderName, index);
                    newFolderPath = Path.Combine(parentFolder, folderName);
                    index++;
                }

                Directory.CreateDirectory(newFolderPath);

                FolderItem DI = new FolderItem();
                DI.Folder = folderName;
                DI.Path = newFolderPath;
                DI.Image = IconReader.GetFolderIcon(DI.Path, IconReader.IconSize.Small, IconReader.FolderType.Closed);
                // The shown date is the local clock at creation time in its default string form.
                // It is not read back from the file system.
                DI.ModifiedDate = DateTime.Now.ToString();

                // The new row joins the left list that the pane shows, so later refreshes of
                // that list stay on screen.
                LeftFolderList.Add(DI);
                return DI;
            }
            catch (Exception Ex)
            {
                RPCFTLog.WriteLogFile("Exeception in CreateNewDirectory  " + Ex);
                UpdateProgress("The folder  \"" + newFolderPath + "\"  could not be created: Access is denied");
            }
            return null;
        }

        /// <summary>
        /// Puts the selected left item's name into edit mode. The first EditableTextBlock whose
        /// text equals the item's Folder name is used, and the Name column is widened when needed.
        /// </summary>
        private void LeftRename_Click(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            if (LeftFolderListing.SelectedItem != null)
            {

                LeftCurrentContextItem = LeftFolderListing.SelectedItem as FolderItem;
                foreach (EditableTextBlock item in FindVisualChildren<EditableTextBlock>(LeftFolderListing))
                {
                    // Matching is by displayed text, so when two rows show the same text the first
                    // one in the visual tree is used.
                    if (item.Text == LeftCurrentContextItem.Folder)
                    {
                        // A read-only text block ends the search without editing. No other block
                        // is tried.
                        if (item.IsEditable == false)
                        {
                            break; ;
                        }

                        // The column width is saved before widening so it can be restored after
                        // the rename.
                        previousleftColumnWidth = LeftName.Width;
                        item.IsInEditMode = true;
                        _isFolderInRename = true;
                        // The column is widened to the block's width plus 30. With ActualWidth
                        // 150, a 160 column becomes 180 and a 200 column stays as it is.
                        if (LeftName.Width <= item.ActualWidth + 30)
                        {
                            LeftName.Width = item.ActualWidth + 30;
                        }
                        break;
                    }
                }

            }
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
        }

        /// <summary>
        /// Lazily walks the visual tree below depObj depth first. Each child of type T is yielded
        /// before its own descendants, and depObj itself is never yielded. A null root yields
        /// nothing. Because the walk is lazy, a caller that stops early never visits the rest of
        /// the tree.
        /// </summary>
        public IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    // Descent into child happens whether or not it matched, so controls of type T
                    // nested inside other T controls are found too.
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        /// <summary>
        /// Deletes every selected left item after a confirmation. Folders are deleted with their
        /// contents. Failures are counted, a status message is picked from the count, and the
        /// listing is rebuilt.
        /// </summary>
        private void LeftDelete_Click(object sender, RoutedEventArgs e)
        {
            if (LeftFolderListing.SelectedItems != null && LeftFolderListing.SelectedItems.Count > 0)
            {
                if (CommonUtilityFunctions.ShowMsgBox(this, "Are you sure you want to delete the selected file(s)/folder(s)?", 3, "CalvaBex"))
                {
                    System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                    int errorCount = 0;
                    foreach (var selectedItem in LeftFolderListing.SelectedItems)
                    {
                        LeftCurrentContextItem = selectedItem as FolderItem;
                        try
                        {
                            if (LeftCurrentContextItem.isFolder)
                            {
                                // Items already gone from the disk are skipped silently and not
                                // counted as errors.
                                if (Directory.Exists(LeftCurrentContextItem.Path))
                                {
                                    Directory.Delete(LeftCurrentContextItem.Path, true);
                                }
                            }
                            else
                            {
                                if (File.Exists(LeftCurrentContextItem.Path))
                                {
                                    File.Delete(LeftCurrentContextItem.Path);
                                }
                            }

                        }
                        catch (Exception Ex)
                        {
                            // Each item that throws adds one to the count, and the loop goes on
                            // with the rest. Two failures give "Could not delete
                            // folder(s)/file(s)".
                            errorCount = errorCount + 1;
                            RPCFTLog.WriteLogFile("Exeception in LeftDelete_Click  " + Ex);
                        }
                    }

                    if (errorCount > 0)
                    {
                        if (errorCount == 1)
                        {
                            UpdateProgress("Could not delete a folder/file");
                        }
                        else
                        {
                            UpdateProgress("Could not delete folder(s)/file(s)");
                        }
                    }
                    else
                    {
                        // The success wording uses the selection count, which at this point still
                        // holds the items just deleted.
                        if (LeftFolderListing.SelectedItems.Count > 1)
                        {
                            UpdateProgress("folder(s)/file(s) deleted sucessfully");
                        }
                        else
                        {
                            UpdateProgress("folder/file deleted sucessfully");
                        }


                    }
                    // Rebuilding from LeftSourcePath removes the deleted rows from the list.
                    RefreshFolderListing(RPCConstants.LeftSourcePath);
                }
            }
            // Also runs when the selection was empty or the user declined, and then it leaves the
            // cursor unchanged.
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
        }

        /// <summary>
        /// Deletes every selected remote item after a confirmation. Each item goes through a remote
        /// delete call that returns a code, and the remote listing is refreshed afterwards.
        /// </summary>
        private void RightDelete_Click(object sender, RoutedEventArgs e)
        {
            if (RightFolderListing.SelectedItems != null && RightFolderListing.SelectedItems.Count > 0)
            {
                if (CommonUtilityFunctions.ShowMsgBox(this, "Are you sure you want to delete the selected file(s)/folder(s)?", 3, "CalvaBex"))
                {
                    System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                    System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                    int errorCount = 0;
                    foreach (var selectedItem in RightFolderListing.SelectedItems)
                    {
                        RightCurrentContextItem = selectedItem as FolderItem;
                        int RetCode = 0;
                        try
                        {
                            if (RightCurrentContextItem.isFolder)
                            {
                                // The delete call returns its code directly. The check below
                                // treats 1 as success and any other value as a failure.
                                RetCode = RemoteDeleteFolderAsync(RightCurrentContextItem.Path);
                            }
                            else
                            {
                                RetCode = RemoteDeleteFileAsync(RightCurrentContextItem.Path);
                            }

                            if (RetCode != 1)
                            {
                                errorCount = errorCount + 1;
                            }
                        }
                        catch (Exception Ex)
                        {
                            // An exception is only logged. Unlike a failure code, it does not add
                            // to errorCount, so the success message can still appear.
                            RPCFTLog.WriteLogFile("Exception in RightDelete_Click  " + Ex);
                        }
                    }
                    System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
                    if (errorCount > 0)
                    {
                        if (errorCount == 1)
                        {
                            UpdateProgress("Could not delete folder/file");
                        }
                        else
                        {
                            UpdateProgress("Could not delete folder(s)/file(s)");
                        }
                    }
                    else
                    {
                        if (RightFolderListing.SelectedItems.Count > 1)
                        {
                            UpdateProgress("Folder(s)/file(s) deleted successfully");
                        }
                        else
                        {
                            UpdateProgress("Folder/file deleted successfully");
                        }
                    }
                    // Refreshes RightSourcePath so the deleted entries disappear from the right
                    // pane.
                    RefreshRemoteFolderListing(RPCConstants.RightSourcePath, false); ;

                }
            }
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
        }

        public static void ChangeItemNameAfterEdit()
        {
        }

        /// <summary>
        /// Same rename steps as LeftRename_Click, applied to the right list, the RightName column
        /// and previousRightColumnWidth.
        /// </summary>
        private void RightRename_Click(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            if (RightFolderListing.SelectedItem != null)
            {
                RightCurrentContextItem = RightFolderListing.SelectedItem as FolderItem;
                foreach (EditableTextBlock item in FindVisualChildren<EditableTextBlock>(RightFolderListing))
                {
                    if (item.Text == RightCurrentContextItem.Folder)
                    {
                        if (item.IsEditable == false)
                        {
                            break; ;
                        }
                        previousRightColumnWidth = RightName.Width;
                        item.IsInEditMode = true;
                        _isFolderInRename = true;
                        if (RightName.Width <= item.ActualWidth + 30)
                        {
                            RightName.Width = item.ActualWidth + 30;
                        }
                        break;
                    }
                }

            }
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
        }

        /// <summary>
        /// Creates a remote folder next to the selected one, or in the header folder. It then
        /// refreshes the right pane, finds the new entry by its returned path, selects it and opens
        /// it for editing. waitBeforeClose stays true for the length of the operation.
        /// </summary>
        private void RightNewFolder_Click(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            waitBeforeClose = true;
            try
            {
                RightCurrentContextItem = RightFolderListing.SelectedItem as FolderItem;
                string newFolderPath = string.Empty;
                if (RightCurrentContextItem != null)
                {
                    if (RightCurrentContextItem.isFolder)
                    {
                        // Same parent rule as on the left: "D:\Data\Logs" gives "D:\Data\".
                        newFolderPath = RightCurrentContextItem.Path.Substring(0, (RightCurrentContextItem.Path.LastIndexOf(System.IO.Path.DirectorySeparatorChar)) + 1);
                    }
                    else
                    {
                        newFolderPath = (RightHeader.Text).ToString();
                    }
                }
                else
                {
                    newFolderPath = (RightHeader.Text).ToString();
                }

                // The remote call always gets a path ending in a separator. "D:\Data" becomes
                // "D:\Data\".
                if (!newFolderPath.EndsWith("\\"))
                {
                    newFolderPath = newFolderPath + "\\";
                }

                if (string.IsNullOrEmpty(newFolderPath))
                {
                    return;
                }
                // The returned value is used as the full path of the new folder, and the lookup
                // below matches it against each item's Path.
                string newName = RemoteNewFolderForAsync(newFolderPath);

                // The refresh must come first, so the list already holds the new folder when it is
                // looked up.
                RefreshRemoteFolderListing(RightHeader.Text, false);

                RPCFTLog.WriteLogFile("remote new folder name: " + newName);

                FolderItem DirInfo = new FolderItem();

                // First() throws if no item has that exact Path. The catch below then logs the
                // error, and no row is selected or edited.
                DirInfo = RightFolderList.ToList().Cast<FolderItem>().Where(x => x.Path == newName).First();
                RPCFTLog.WriteLogFile("remote new folder name: " + DirInfo.Folder + " path: " + DirInfo.Path + " displayName: " + DirInfo.DisplayName);
                RightFolderListing.SelectedItem = RightCurrentContextItem = DirInfo;
                RightFolderListing.ScrollIntoView(RightFolderListing.SelectedItem);
                RightFolderListing.UpdateLayout();
                SetCurrentRightItemInEditMode(true, sender);
            }
            catch (Exception Ex)
            {
                RPCFTLog.WriteLogFile("Exeception in LeftNewFolder_Click  " + Ex);
            }

            waitBeforeClose = false;
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
        }

        private void RightPopUpButton_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Returns whether path is an existing directory. Null or empty input gives false without
        /// touching the disk, and an exception is logged and also gives false.
        /// </summary>
        public bool DirectoryPathExists(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            bool isPathExists = false;
            try
            {
                isPathExists = Directory.Exists(path);
            }
            catch (Exception Ex)
            {
                RPCFTLog.WriteLogFile("Exeception in DirectoryPathExists  " + Ex);
            }
            return isPathExists;
        }

        private void LeftPopUpButton_Click(object sender, RoutedEventArgs e)
        {

        }

        private void RightCancelCreateFolder_Click(object sender, RoutedEventArgs e)
        {

        }

        private void LeftCancelCreateFolder_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Keyboard handling for the left list. Delete removes the selection, F2 renames, and Enter
        /// opens the single selected item. Letter and digit keys move the selection to the next row
        /// whose name starts with that character.
        /// </summary>
        private void LeftFolderListing_KeyDown(object sender, KeyEventArgs e)
        {
            // Same confirmation, delete loop and messages as LeftDelete_Click. Here the cursor
            // reset runs for every Delete press.
            if (e.Key == (Key.Delete))
            {

                if (LeftFolderListing.SelectedItems != null && LeftFolderListing.SelectedItems.Count > 0)
                {
                    if (CommonUtilityFunctions.ShowMsgBox(this, "Are you sure you want to delete the selected file(s)/folder(s)?", 3, "CalvaBex"))
                    {
                        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                        int errorCount = 0;
                        foreach (var selectedItem in LeftFolderListing.SelectedItems)
                        {
                            LeftCurrentContextItem = selectedItem as FolderItem;
                            try
                            {
                                if (LeftCurrentContextItem.isFolder)
                                {
                                    if (Directory.Exists(LeftCurrentContextItem.Path))
                                    {
                                        Directory.Delete(LeftCurrentContextItem.Path, true);
                                    }
                                }
                                else
                                {
                                    if (File.Exists(LeftCurrentContextItem.Path))
                                    {
                                        File.Delete(LeftCurrentContextItem.Path);
                                    }
                                }

                            }
                            catch (Exception Ex)
                            {
                                errorCount = errorCount + 1;
                                RPCFTLog.WriteLogFile("Exeception in LeftDelete_Click  " + Ex);
                            }
                        }

                        if (errorCount > 0)
                        {
                            if (errorCount == 1)
                            {
                                UpdateProgress("Could not delete a folder/file");
                            }
                            else
                            {
                                UpdateProgress("Could not delete folder(s)/file(s)");
                            }
                        }
                        else
                        {
                            if (LeftFolderListing.SelectedItems.Count > 1)
                            {
                                UpdateProgress("folder(s)/file(s) deleted sucessfully");
                            }
                            else
                            {
                                UpdateProgress("folder/file deleted sucessfully");
                            }
                        }
                        RefreshFolderListing(RPCConstants.LeftSourcePath);
                    }
                }
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
            }


            if (e.Key == (Key.F2))
            {
                // Renaming is not offered at the "Computer" level. If edit mode cannot be entered,
                // the listing is rebuilt instead.
                if (LeftHeader.Text != "Computer")
                {
                    if (SetCurrentItemInEditMode(true, sender))
                    {

                    }
                    else
                    {
                        RefreshFolderListing(RPCConstants.LeftSourcePath);
                    }
                }
            }
            else if (e.Key == (Key.Enter) || e.Key == (Key.Return))
            {
                // Only a single selection is opened. Key.Return and Key.Enter have the same value
                // in WPF, so either test catches the key.
                if (LeftFolderListing.SelectedItems.Count == 1)
                {
                    // A set ignoreEnter consumes exactly one Enter press: it is cleared, and
                    // nothing is opened for that press.
                    if (ignoreEnter == false)
                    {
                        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                        if (LeftFolderListing.SelectedItem != null)
                        {
                            FolderItem FI = LeftFolderListing.SelectedItem as FolderItem;
                            if (FI.isFolder)
                            {
                                string path = (LeftFolderListing.SelectedItem as FolderItem).Path;
                                RPCConstants.LeftSourcePath = path;
                                // Unlike the double-click path, this also writes the new path into
                                // LeftHeader before enumerating.
                                LeftHeader.Text = path;
                                EnumerateFolder(path);
                            }
                            else
                            {
                                // As on the double-click path, shell launch failures are
                                // ignored.
                                try
                                {
                                    Process.Start((LeftFolderListing.SelectedItem as FolderItem).Path);
                                }
                                catch (Exception)
                                {
                                    //ignored
                                }
                                RPCFTLog.WriteLogFile(FI.Path + " is a file");
                            }
                        }

                        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
                    }
                    else
                    {
                        ignoreEnter = false;
                    }
                }
            }
            // Type-ahead runs only while LeftEdit is false. Other keys, including Delete, F2 and
            // Enter, fall outside both key ranges below.
            if (LeftEdit == false)
            {
                // For keys A to Z, Key.ToString() is the single letter. Both sides are lowercased,
                // so matching ignores case.
                if ((int)e.Key >= (int)Key.A && (int)e.Key <= (int)(Key.Z))
                {
                    int SelectedItemIndex = LeftFolderListing.SelectedIndex;
                    int loopIndex = 0;
                    int firstMatchItemIndex = -1;
                    int nextMatchItemIndex = -1;
                    // Rows up to the selected index supply the first match, used for wrapping; the
                    // first match after it wins. Items [apple, bob, avocado, cat] with bob
                    // selected and A pressed give avocado; with avocado selected, the search finds
                    // no match after it and wraps back to apple.
                    foreach (FolderItem item in LeftFolderListing.Items)
                    {
                        if (loopIndex <= SelectedItemIndex)
                        {
                            if (firstMatchItemIndex == -1)
                            {
                                if (item.Folder.ToLower().StartsWith(e.Key.ToString().ToLower()))
                                {
                                    firstMatchItemIndex = loopIndex;
                                }
                            }
                        }
                        else
                        {
                            if (item.Folder.ToLower().StartsWith(e.Key.ToString().ToLower()))
                            {
                                nextMatchItemIndex = loopIndex;
                                break;
                            }
                        }
                        loopIndex++;
                    }

                    // A later match is preferred. Only when none exists does the selection wrap
                    // back to the earliest match at or before the current row.
                    if (nextMatchItemIndex != -1)
                    {
                        LeftCurrentContextItem = LeftFolderListing.Items[nextMatchItemIndex] as FolderItem;
                        LeftFolderListing.SelectedItem = LeftCurrentContextItem;
                        LeftFolderListing.UpdateLayout();
                        LeftFolderListing.ScrollIntoView(LeftFolderListing.SelectedItem);
                    }
                    else if (firstMatchItemIndex != -1)
                    {
                        LeftFolderListing.SelectedIndex = firstMatchItemIndex;
                        LeftFolderListing.ScrollIntoView(LeftFolderListing.Items[firstMatchItemIndex]);
                    }
                }
                else if (((int)e.Key >= (int)Key.D0 && (int)e.Key <= (int)(Key.D9))
                    || ((int)e.Key >= (int)Key.NumPad0 && (int)e.Key <= (int)(Key.NumPad9)))
                {
                    // With nothing selected the index is -1, so every row counts as after it and
                    // the first match from the top is chosen.
                    int SelectedItemIndex = LeftFolderListing.SelectedIndex;
                    int loopIndex = 0;
                    int firstMatchItemIndex = -1;
                    int nextMatchItemIndex = -1;
                    int pressedNumber = -1;
                    // Turns the key into its digit by offset. For example, NumPad5 minus NumPad0
                    // gives 5, and D3 minus D0 gives 3. Both key rows therefore match names by the
                    // same digit.
                    if ((int)e.Key >= (int)Key.NumPad0 && (int)e.Key <= (int)(Key.NumPad9))
                    {
                        pressedNumber = (int)e.Key - (int)Key.NumPad0;
                    }
                    else if ((int)e.Key >= (int)Key.D0 && (int)e.Key <= (int)(Key.D9))
                    {
                        pressedNumber = (int)e.Key - (int)Key.D0;
                    }

                    if (pressedNumber != -1)
                    {
                        // Same next-match-then-wrap search as for letters, comparing each name's
                        // start with the digit's text.
                        foreach (FolderItem item in LeftFolderListing.Items)
                        {
                            if (loopIndex <= SelectedItemIndex)
                            {
                                if (firstMatchItemIndex == -1)
                                {
                                    if (item.Folder.StartsWith(pressedNumber.ToString()))
                                    {
                                        firstMatchItemIndex = loopIndex;
                                    }
                                }
                            }
                            else
                            {
                                if (item.Folder.StartsWith(pressedNumber.ToString()))
                                {
                                    nextMatchItemIndex = loopIndex;
                                    break;
                                }
                            }
                            loopIndex++;
                        }

                        if (nextMatchItemIndex != -1)
                        {
                            // The digit branch sets only SelectedIndex. LeftCurrentContextItem is
                            // left as it was.
                            LeftFolderListing.SelectedIndex = nextMatchItemIndex;
                            LeftFolderListing.ScrollIntoView(LeftFolderListing.Items[nextMatchItemIndex]);
                        }
                        else if (firstMatchItemIndex != -1)
                        {
                            LeftFolderListing.SelectedIndex = firstMatchItemIndex;
                            LeftFolderListing.ScrollIntoView(LeftFolderListing.Items[firstMatchItemIndex]);
                        }
                    }
                }
            }
        }

    }
}
