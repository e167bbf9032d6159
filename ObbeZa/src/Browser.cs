/*
 * Handles in-place renaming, keyboard deletion, folder opening and first-letter selection in the
 * window's left and right file listings. It also sends the request that creates a folder on the
 * remote side. Left-side renames move entries on the local disk with Directory.Move. Right-side
 * renames, deletes and folder creation go through remote calls and the shared SocketCommunication
 * instance. The edit-mode helpers put the matching EditableTextBlock into edit mode and widen the
 * name column. The KeyDown handlers then commit the rename on Enter, reset the column to 140,
 * refresh the listing and reselect the entry by path. Fields such as LeftCurrentContextItem,
 * RightCurrentContextItem, rightRemoteRename and the LeftEdit/RightEdit flags carry state between
 * these handlers. When the connection is lost during remote work, the code reports the break,
 * marks the connection failed and may start a suite reconnection thread. In some paths it also
 * retries through ExecuteWithDelay.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Borgstrup.EditableTextBlock;
using GongSolutions.Wpf.DragDrop;
using Microsoft.Win32;
using Border = System.Windows.Controls.Border;
using Brushes = System.Windows.Media.Brushes;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;
using System.Windows.Controls.Primitives;
using Clipboard = System.Windows.Clipboard;
using DragDrop = System.Windows.DragDrop;
using Path = System.IO.Path;
using TextBox = System.Windows.Controls.TextBox;
using WebSocketClient;
using static ObbeZa.CommonUtilityFunctions;


namespace ObbeZa
{
    public partial class Browser : Window, INotifyPropertyChanged, IDropTarget
    {
        #region EditableFolderListingName Control


        /// <summary>
        /// Finds the EditableTextBlock in the left listing whose Text equals the selected item's
        /// Folder and switches it to edit mode if it is editable. Returns true only when edit mode
        /// was entered. It returns false when no FolderItem is selected, when no visible block
        /// matches, or when the first matching block is not editable.
        /// </summary>
        private bool SetCurrentItemInEditMode(bool EditMode, object sender)
        {
            bool isModified = false;
            if (LeftFolderListing.SelectedItem is FolderItem folder)
            {
                // Records the selected item so that LocalRename can later read its original Path,
                // DisplayName and isFolder. The rename commit depends on this having been set
                // here.
                LeftCurrentContextItem = LeftFolderListing.SelectedItem as FolderItem;

                // Matching is by displayed text alone, so when two blocks show the same text only
                // the first one found in the visual tree is considered.
                foreach (EditableTextBlock item in this.FindVisualChildren<EditableTextBlock>(LeftFolderListing))
                {
                    if (item.Text == LeftCurrentContextItem.Folder)
                    {
                        if (item.IsEditable == true)
                        {
                            item.IsInEditMode = true;
                            isModified = true;
                            // Marks that a rename is in progress. Nothing in this method clears
                            // the flag again.
                            _isFolderInRename = true;
                            // Keeps the column width as it was before any widening below.
                            previousleftColumnWidth = LeftName.Width;

                            // Widens the column only when it is not already more than 30 wider
                            // than the block. Example: a block 150 wide in a 140 column gives a
                            // new width of 180, while a column of 200 stays unchanged.
                            if (LeftName.Width <= ((EditableTextBlock)item).ActualWidth + 30)
                            {
                                LeftName.Width = ((EditableTextBlock)item).ActualWidth + 30;
                            }

                            // Stops at the first text match after entering edit mode.
                            break;
                        }
                        else
                        {
                            // A non-editable match also ends the search, so a later editable block
                            // with the same text is never tried.
                            break;
                        }
                    }
                }
            }

            return isModified;
        }

        /// <summary>
        /// Right-listing counterpart of SetCurrentItemInEditMode. It stores RightCurrentContextItem
        /// for RemoteRename, saves the old width in previousRightColumnWidth and widens RightName
        /// the same way, but it returns nothing.
        /// </summary>
        private void SetCurrentRightItemInEditMode(bool EditMode, object sender)
        {
            if (RightFolderListing.SelectedItem is FolderItem folder)
            {
                RightCurrentContextItem = RightFolderListing.SelectedItem as FolderItem;

                foreach (var item in this.FindVisualChildren<EditableTextBlock>(RightFolderListing))
                {
                    if (item.Text == RightCurrentContextItem.Folder)
                    {
                        if (item.IsEditable == true)
                        {
                            item.IsInEditMode = true;
                            _isFolderInRename = true;
                            previousRightColumnWidth = RightName.Width;
                            // Same widening rule as on the left. Example: a block 95 wide needs
                            // 125, so a column of 120 grows to 125 and a column of 140 is left as
                            // it is.
                            if (RightName.Width <= ((EditableTextBlock)item).ActualWidth + 30)
                            {
                                RightName.Width = ((EditableTextBlock)item).ActualWidth + 30;
                            }

                            break;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Any key pressed in a left name block sets LeftEdit. Enter clears it, commits the rename
        /// through LocalRename, puts the column back to a fixed 140 instead of the saved width, and
        /// raises ignoreEnter.
        /// </summary>
        private void EditableTextBlock_KeyDown(object sender, KeyEventArgs e)
        {
            LeftEdit = true;
            if (e.Key == Key.Enter)
            {
                LeftEdit = false;

                LocalRename(sender);
                LeftName.Width = 140;
                ignoreEnter = true;
            }
        }

        /// <summary>
        /// Renames the left-side entry held in LeftCurrentContextItem to the text of the edited
        /// block. The new path keeps everything up to and including the last separator of the old
        /// path. Example: C:\Data\old.txt renamed to new.txt gives C:\Data\new.txt. After the
        /// attempt it refreshes the left listing from RPCConstants.LeftSourcePath. It then
        /// reselects the entry at the new path on success, or at the old path on failure.
        /// </summary>
        private void LocalRename(object sender)
        {
            bool isSelect = false;
            string sourceDirectory = string.Empty;
            string destinationDirectory = string.Empty;
            bool flagChange = false;
            string folderNewName = (sender as EditableTextBlock).Text;
            // flagChange only decides whether a success message is shown. A commit with an
            // unchanged name still refreshes and reselects, but stays silent.
            if (LeftCurrentContextItem.DisplayName != folderNewName)
            {
                flagChange = true;
            }
            if (LeftCurrentContextItem.isFolder)
            {
                sourceDirectory = LeftCurrentContextItem.Path;
                // When the path has no separator, LastIndexOf gives -1, the substring is empty and
                // the destination becomes just the new name.
                string parentDirectory = LeftCurrentContextItem.Path.Substring(0, (LeftCurrentContextItem.Path.LastIndexOf(Path.DirectorySeparatorChar) + 1));
                destinationDirectory = parentDirectory + folderNewName;
                try
                {
                    // The paths are compared after trimming, so names that differ only in leading
                    // or trailing spaces cause no move.
                    if (sourceDirectory.Trim() != destinationDirectory.Trim())
                    {
                        // Folders and files both go through Directory.Move in this method.
                        Directory.Move(sourceDirectory, destinationDirectory);
                    }
                    // Set even when no move was needed, so selection later targets
                    // destinationDirectory.
                    isSelect = true;
                }
                catch (Exception ex)
                {
                    // On failure for a folder, the user is told and the listing is refreshed here.
                    // It is refreshed again after the branch.
                    CommonUtilityFunctions.ShowSmallMsgBox(this, "Could not rename the folder", 1);
                    RPCFTLog.WriteLogFile("Exception in EditableTextBlock_KeyDown  " + ex.ToString());
                    try
                    {
                        RefreshFolderListing(RPCConstants.LeftSourcePath);
                    }
                    catch (Exception)
                    {
                        RPCFTLog.WriteLogFile("Exception in EditableTextBlock_KeyDown refresh: " + ex.ToString());
                    }
                }


            }
            else
            {
                // File branch: same destination rule as for folders. In addition, after a
                // successful move the selected item's Folder is updated to the new name.
                sourceDirectory = LeftCurrentContextItem.Path;
                string parentDirectory = LeftCurrentContextItem.Path.Substring(0, LeftCurrentContextItem.Path.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                destinationDirectory = parentDirectory + folderNewName;
                try
                {
                    if (sourceDirectory.Trim() != destinationDirectory.Trim())
                    {
                        Directory.Move(sourceDirectory, destinationDirectory);
                        (LeftFolderListing.SelectedItem as FolderItem).Folder = folderNewName;
                    }
                    // Reached only when no exception was thrown, either after a move or when the
                    // names already matched.
                    isSelect = true;
                }
                catch (Exception ex)
                {
                    // A failed file rename shows a message and logs, but does not refresh here.
                    // The refresh below still runs.
                    CommonUtilityFunctions.ShowSmallMsgBox(this, "Could not rename the file", 1);
                    RPCFTLog.WriteLogFile("Exeception in EditableTextBlock_KeyDown  " + ex.ToString());
                }
            }

            // The refresh must come before the lookup below, because the lookup searches
            // LeftFolderList by path and needs the renamed entry in it.
            RefreshFolderListing(RPCConstants.LeftSourcePath);


            try
            {
                // isSelect is false only when the move threw, so the original entry is reselected
                // by its old path.
                if (isSelect == false)
                {
                    FolderItem folder = new FolderItem();
                    // First throws when no entry has that path. The empty catch below absorbs
                    // this, and the selection is left as the refresh set it.
                    folder = LeftFolderList.Cast<FolderItem>().ToList().Where(x => x.Path == sourceDirectory).First();
                    LeftFolderListing.SelectedItem = LeftCurrentContextItem = folder;
                    // UpdateLayout lets the listing lay out the refreshed items before
                    // ScrollIntoView brings the selection into view.
                    LeftFolderListing.UpdateLayout();
                    LeftFolderListing.ScrollIntoView(LeftFolderListing.SelectedItem);
                }
                else
                {
                    FolderItem folder = LeftFolderList.Cast<FolderItem>().ToList().Where(x => x.Path == destinationDirectory).First();
                    LeftFolderListing.SelectedItem = LeftCurrentContextItem = folder;
                    LeftFolderListing.UpdateLayout();
                    LeftFolderListing.ScrollIntoView(LeftFolderListing.SelectedItem);
                    // The success message appears only when the typed name differed from the old
                    // display name.
                    if (flagChange)
                    {
                        UpdateProgress("Successfully renamed the file/folder");
                    }
                }
            }
            catch (Exception)
            {

            }




            // Restores the normal cursor in every case, including after a failed move.
            Mouse.OverrideCursor = Cursors.Arrow;
        }

        /// <summary>
        /// Key handler for the right listing. Delete removes the selection remotely. F2 starts a
        /// rename. Enter opens a single selected folder. Letter and digit keys jump to entries by
        /// their first character. Delete is checked on its own, and the F2/Enter and type-ahead
        /// checks still run after it.
        /// </summary>
        void RightFolderListing_KeyDown(object sender, KeyEventArgs e)
        {
            // Delete needs a non-empty selection and a confirmed prompt. Each selected item is
            // removed through the folder or file call that matches its type.
            if (e.Key == Key.Delete)
            {
                if (RightFolderListing.SelectedItems != null)
                {
                    if (RightFolderListing.SelectedItems.Count > 0)
                    {
                        // The deletions run only when the prompt returns true.
                        if (CommonUtilityFunctions.ShowMsgBox(this, "Are you sure you want to delete the selected file(s)/folder(s)?",
                            3, "CalvaBex") == true)
                        {
                            Mouse.OverrideCursor = Cursors.Wait;
                            Mouse.OverrideCursor = Cursors.Wait;
                            int failCount = 0;
                            foreach (var item in RightFolderListing.SelectedItems)
                            {
                                // RightCurrentContextItem is overwritten for each item, so after
                                // the loop it holds the last selected item.
                                RightCurrentContextItem = item as FolderItem;
                                int status = 0;
                                try
                                {
                                    if (RightCurrentContextItem.isFolder)
                                    {
                                        status = RemoteDeleteFolderAsync(RightCurrentContextItem.Path);
                                    }
                                    else
                                    {
                                        status = RemoteDeleteFileAsync(RightCurrentContextItem.Path);
                                    }

                                    // A status of 1 counts as success. Any other value counts as
                                    // one failure.
                                    if (status != 1)
                                    {
                                        failCount++;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // An exception is logged but not added to failCount.
                                    RPCFTLog.WriteLogFile("Exception in RightDelete_Click  " + ex.ToString());
                                }

                            }

                            Mouse.OverrideCursor = Cursors.Arrow;
                            // The message wording depends on whether one or several deletions
                            // failed.
                            if (failCount > 0)
                            {
                                if (failCount == 1)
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
                                // The success wording uses the selection count read here, after
                                // the deletions and before the refresh.
                                if (RightFolderListing.SelectedItems.Count > 1)
                                {
                                    UpdateProgress("Folder(s)/file(s) deleted successfully");
                                }
                                else
                                {
                                    UpdateProgress("Folder/file deleted successfully");
                                }
                            }

                            // Reloads the current right folder so deleted entries disappear.
                            RefreshRemoteFolderListing(RPCConstants.RightSourcePath, false);
                        }
                    }
                }

                // The cursor is reset even when the user cancels the prompt.
                Mouse.OverrideCursor = Cursors.Arrow;
            }

            // F2 starts a remote rename, except while the right header shows "Computer".
            if (e.Key == Key.F2)
            {
                if (RightHeader.Text != "Computer")
                {
                    SetCurrentRightItemInEditMode(true, sender);
                }
            }
            else if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                // While rightRemoteRename is set (RemoteRename sets it), an Enter only clears the
                // flag and does not open anything.
                if (!rightRemoteRename)
                {
                    // Opening needs exactly one selected item and neither the HostToViewer nor the
                    // ViewerToHost flag set.
                    if (RightFolderListing.SelectedItems.Count == 1)
                    {
                        Mouse.OverrideCursor = Cursors.Wait;
                        if (!HostToViewer && !ViewerToHost)
                        {
                            if (RightFolderListing.SelectedItem != null)
                            {
                                FolderItem folder = RightFolderListing.SelectedItem as FolderItem;

                                if (folder.isFolder)
                                {
                                    string folderPath = (RightFolderListing.SelectedItem as FolderItem).Path;
                                    // RightSourcePath takes the new folder before the connection
                                    // is checked, so it already points there even if listing
                                    // fails.
                                    RPCConstants.RightSourcePath = folderPath;
                                    int retryConnCount = 0;
                                    bool isReconnected = false;

                                    // If connected, shows and lists the folder, isReconnected
                                    // stays false and the loop runs once. If not, the connection
                                    // is torn down and reported, isReconnected is set, and
                                    // ExecuteWithDelay decides through its ref arguments whether
                                    // to loop again. A true result from it ends the loop.
                                    do
                                    {
                                        if (SocketCommunication.GetInstance.CheckIfConnected())
                                        {
                                            RightHeader.Text = folderPath;
                                            RefreshRemoteFolderListing(folderPath, false);
                                            PopulateRemoteFolders(folderPath);
                                        }
                                        else
                                        {
                                            isReconnected = true;

                                            // The pipe notice is sent only when the app was not
                                            // launched as a suite.
                                            if (App.suiteLaunch == false)
                                            {
                                                ClientPipe.WriteMessage("105|network break down");
                                                RPCFTLog.WriteLogFile("network break down.....");
                                            }
                                            // TCP connection types close the socket handler, and
                                            // WebSocket types close the web socket.
                                            if (App.connType == Constants.CLIENT_CONN_TCP || App.connType == Constants.AGENT_CONN_TCP)
                                            {
                                                if (handler != null)
                                                {
                                                    ShutdownAndCloseHandler();
                                                }
                                            }
                                            else if (App.connType == Constants.CLIENT_CONN_WS || App.connType == Constants.AGENT_CONN_WS)
                                            {
                                                webSock?.CloseConnection();
                                            }

                                            Connectionestablished = false;
                                            UpdateConnectionStatus("Connection failed");
                                            // The connection is checked again after teardown. This
                                            // result is logged and gates the suite reconnection
                                            // below.
                                            bool isConneceted = SocketCommunication.GetInstance.CheckIfConnected();
                                            if (App.TestingLogEnable)
                                            {
                                                RPCFTLog.WriteLogFile("suiteLaunch: " + App.suiteLaunch + " IsReconnecting: " + App.SuiteReconnect + " SocketConnected: " + isConneceted);
                                            }
                                            // A reconnection thread is started only when none
                                            // exists or the previous one has finished. A thread
                                            // that is still alive is left running and only logged.
                                            if (App.suiteLaunch && !App.SuiteReconnect && isConneceted == false)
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
                                                else if (!SuiteReconnectionThread.IsAlive)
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

                                            // A true result means retrying is over. It is logged
                                            // and the loop is left.
                                            if (ExecuteWithDelay(ref isReconnected, ref retryConnCount) == true)
                                            {
                                                RPCFTLog.WriteLogFile("Connection failed...Retried in Listing Remote Files");
                                                break;
                                            }
                                        }
                                    }
                                    while (isReconnected);
                                    Mouse.OverrideCursor = Cursors.Arrow;
                                }
                                else
                                {
                                    // Enter on a file does nothing beyond this log line.
                                    RPCFTLog.WriteLogFile(folder.Path + " is a file");
                                }

                            }
                        }
                        // Restores the cursor after navigation, whether or not the loop succeeded.
                        Mouse.OverrideCursor = Cursors.Arrow;
                    }
                }
                else
                {
                    rightRemoteRename = false;
                }
            }

            // Type-ahead selection is skipped while a right-side name is being edited.
            if (!RightEdit)
            {
                // In WPF's Key enumeration this range is A through Z. The key's name is compared,
                // lowercased, with the start of each lowercased DisplayName.
                if ((int)e.Key >= 0x2C && (int)e.Key <= 0x45)
                {
                    int selectedIndex = RightFolderListing.SelectedIndex;
                    int itemsCount = RightFolderListing.Items.Count;
                    int ix = 0;
                    int loIndex = -1;
                    int hiIndex = -1;

                    // loIndex becomes the first match at or before the current selection, and
                    // hiIndex the first match after it. A match after the selection wins;
                    // otherwise the search wraps to the first match from the top. Example:
                    // Apple(0), Box(1), Avocado(2) with Apple selected; pressing A moves to
                    // Avocado. Pressing A again finds nothing after index 2 and wraps to Apple.
                    // With nothing selected the index is -1, so the first match becomes hiIndex.
                    foreach (var i in RightFolderListing.Items)
                    {
                        FolderItem item = i as FolderItem;

                        if (ix <= selectedIndex)
                        {
                            if (loIndex == -1)
                            {
                                if (item.DisplayName.ToLower().StartsWith((e.Key).ToString().ToLower()))
                                {
                                    loIndex = ix;
                                }
                            }
                        }
                        else
                        {
                            if (item.DisplayName.ToLower().StartsWith((e.Key).ToString().ToLower()))
                            {
                                hiIndex = ix;
                                break;
                            }
                        }

                        ix++;
                    }

                    // The next match below the selection takes priority, and return skips the
                    // wrap-around case.
                    if (hiIndex != -1)
                    {
                        RightFolderListing.SelectedIndex = hiIndex;
                        RightFolderListing.ScrollIntoView(RightFolderListing.Items[hiIndex]);
                        return;
                    }

                    // No match below the selection, so the search wraps to the first match from
                    // the top. With no match at all, the selection is unchanged.
                    if (loIndex != -1)
                    {
                        RightFolderListing.SelectedIndex = loIndex;
                        RightFolderListing.ScrollIntoView(RightFolderListing.Items[loIndex]);
                        return;
                    }
                }
                else if (((int)e.Key >= 0x22 && (int)e.Key <= 0x2B) || ((int)e.Key >= 0x4A && (int)e.Key <= 0x53))
                {
                    int selectedIndex = RightFolderListing.SelectedIndex;
                    int itemsCount = RightFolderListing.Items.Count;
                    int ix = 0;
                    int loIndex = -1;
                    int hiIndex = -1;

                    int number = -1;
                    if ((int)e.Key >= 0x4A && (int)e.Key <= 0x53)
                    {
                        // The key value minus the start of its range gives the digit. Example:
                        // NumPad7 is 81, and 81 - 74 = 7. D3 is 37, and 37 - 34 = 3.
                        number = ((int)e.Key - 74);
                    }
                    else if ((int)e.Key >= 0x22 && (int)e.Key <= 0x2B)
                    {
                        number = ((int)e.Key - 34);
                    }

                    if (number != -1)
                    {
                        foreach (var i in RightFolderListing.Items)
                        {
                            FolderItem item = i as FolderItem;

                            if (ix <= selectedIndex)
                            {
                                if (loIndex == -1)
                                {
                                    // Same lo/hi search and wrap-around as for letters, matching
                                    // the digit's text against the start of DisplayName without
                                    // changing case.
                                    if (item.DisplayName.StartsWith(number.ToString()))
                                    {
                                        loIndex = ix;
                                    }
                                }
                            }
                            else
                            {
                                if (item.DisplayName.StartsWith(number.ToString()))
                                {
                                    hiIndex = ix;
                                    break;
                                }
                            }

                            ix++;
                        }
                        if (hiIndex != -1)
                        {
                            RightFolderListing.SelectedIndex = hiIndex;
                            RightFolderListing.ScrollIntoView(RightFolderListing.Items[hiIndex]);
                            return;
                        }

                        if (loIndex != -1)
                        {
                            RightFolderListing.SelectedIndex = loIndex;
                            RightFolderListing.ScrollIntoView(RightFolderListing.Items[loIndex]);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Right-side counterpart of EditableTextBlock_KeyDown. Any key sets RightEdit, which turns
        /// off type-ahead. Enter clears it, commits through RemoteRename and resets the column to
        /// 140.
        /// </summary>
        private void EditableTextBlockRight_KeyDown(object sender, KeyEventArgs e)
        {
            RightEdit = true;
            if (e.Key == Key.Enter)
            {
                RightEdit = false;
                RemoteRename(sender);
                RightName.Width = 140;
            }
        }
        #endregion

        #region Remote

        /// <summary>
        /// Renames the right-side entry held in RightCurrentContextItem on the remote side. It
        /// builds the destination as LocalRename does, but compares paths exactly, without
        /// trimming. The Boolean result of the remote folder or file call becomes isSelect.
        /// Afterwards it refreshes the listing and reselects the entry by its new or old path.
        /// </summary>
        private void RemoteRename(object sender)
        {
            bool isSelect = false;
            string sourceDirectory = string.Empty;
            string destinationDirectory = string.Empty;

            // Raised so that the next Enter reaching RightFolderListing_KeyDown only clears it and
            // does not open a folder.
            rightRemoteRename = true;

            bool flagChange = false;
            // The new name is kept in the RemotefolderNewName field as well as being used locally.
            RemotefolderNewName = (sender as EditableTextBlock).Text;
            if (RightCurrentContextItem.DisplayName != RemotefolderNewName)
            {
                flagChange = true;
            }
            if (RightCurrentContextItem.isFolder)
            {
                sourceDirectory = RightCurrentContextItem.Path;
                // The remote path is split on the local separator. Example: D:\Share\a renamed to
                // b gives D:\Share\b.
                string parentDirectory = RightCurrentContextItem.Path.Substring(0, RightCurrentContextItem.Path.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                destinationDirectory = parentDirectory + RemotefolderNewName;
                try
                {
                    if (sourceDirectory != destinationDirectory)
                    {
                        // A false result leaves isSelect false, and the old path is reselected
                        // afterwards.
                        isSelect = RemoteRenameFolderAsync(sourceDirectory, destinationDirectory);
                    }
                    else
                        isSelect = true;
                }
                catch (SocketException ex)
                {
                    // A socket failure is not retried here. The break is reported, the connection
                    // is marked failed, a suite reconnection thread may start, and isSelect stays
                    // false.
                    if (App.suiteLaunch == false)
                    {
                        ClientPipe.WriteMessage("105|network break down");
                        RPCFTLog.WriteLogFile("network break down....." + ex.ToString());
                    }
                    Connectionestablished = false;
                    UpdateConnectionStatus("Connection failed");
                    if (App.suiteLaunch && !App.SuiteReconnect)
                    {
                        if (SuiteReconnectionThread == null)
                        {
                            RPCFTLog.WriteLogFile("Suite Reconnection..." + ex.ToString());
                            SuiteReconnectionThread = new Thread(StartSuiteReconnection);
                            if (SuiteReconnectionThread != null)
                            {
                                SuiteReconnectionThread.Start();
                            }
                        }
                        else if (!SuiteReconnectionThread.IsAlive)
                        {
                            RPCFTLog.WriteLogFile("Suite reconnection..." + ex.ToString());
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
                }
                catch (ObjectDisposedException ex)
                {
                    // A disposed connection is handled exactly like a socket failure.
                    if (App.suiteLaunch == false)
                    {
                        ClientPipe.WriteMessage("105|network break down");
                        RPCFTLog.WriteLogFile("network break down....." + ex.ToString());
                    }
                    Connectionestablished = false;
                    UpdateConnectionStatus("Connection failed");
                    if (App.suiteLaunch && !App.SuiteReconnect)
                    {
                        if (SuiteReconnectionThread == null)
                        {
                            RPCFTLog.WriteLogFile("Suite Reconnection..." + ex.ToString());
                            SuiteReconnectionThread = new Thread(StartSuiteReconnection);
                            if (SuiteReconnectionThread != null)
                            {
                                SuiteReconnectionThread.Start();
                            }
                        }
                        else if (!SuiteReconnectionThread.IsAlive)
                        {
                            RPCFTLog.WriteLogFile("Suite reconnection ..." + ex.ToString());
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
                }
                catch (Exception ex)
                {
                    // Other folder-rename errors show a message and reload the whole remote view
                    // through RemoteRefresh_Click with null arguments.
                    CommonUtilityFunctions.ShowSmallMsgBox(this, "Could not rename the Remote folder", 1);
                    RPCFTLog.WriteLogFile("Exception in EditableTextBlockRight_KeyDown  " + ex.ToString());
                    try
                    {
                        RemoteRefresh_Click(null, null);
                    }
                    catch (Exception exce)
                    {
                        RPCFTLog.WriteLogFile("Exception in EditableTextBlockRight_KeyDown refresh: " + exce.ToString());
                    }
                }
            }
            else
            {
                sourceDirectory = RightCurrentContextItem.Path;
                string parentDirectory = RightCurrentContextItem.Path.Substring(0, RightCurrentContextItem.Path.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                destinationDirectory = parentDirectory + RemotefolderNewName;
                try
                {
                    if (sourceDirectory != destinationDirectory)
                    {
                        // The entry's Folder takes the new name whenever the call returns,
                        // whatever it returned.
                        isSelect = RemoteRenameFileAsync(sourceDirectory, destinationDirectory);
                        (RightFolderListing.SelectedItem as FolderItem).Folder = RemotefolderNewName;
                    }
                    else
                        isSelect = true;
                }
                catch (SocketException ex)
                {
                    // Same connection-loss handling as in the folder branch, with no retry.
                    if (App.suiteLaunch == false)
                    {
                        ClientPipe.WriteMessage("105|network break down");
                        RPCFTLog.WriteLogFile("network break down....." + ex.ToString());
                    }
                    Connectionestablished = false;
                    UpdateConnectionStatus("Connection failed");
                    if (App.suiteLaunch && !App.SuiteReconnect)
                    {
                        if (SuiteReconnectionThread == null)
                        {
                            RPCFTLog.WriteLogFile("Suite Reconnection..." + ex.ToString());
                            SuiteReconnectionThread = new Thread(StartSuiteReconnection);
                            if (SuiteReconnectionThread != null)
                            {
                                SuiteReconnectionThread.Start();
                            }
                        }
                        else if (!SuiteReconnectionThread.IsAlive)
                        {
                            RPCFTLog.WriteLogFile("Suite reconnection..." + ex.ToString());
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
                }
                catch (ObjectDisposedException ex)
                {
                    // A disposed connection is treated like a socket failure.
                    if (App.suiteLaunch == false)
                    {
                        ClientPipe.WriteMessage("105|network break down");
                        RPCFTLog.WriteLogFile("network break down..." + ex.ToString());
                    }
                    Connectionestablished = false;
                    UpdateConnectionStatus("Connection failed");
                    if (App.suiteLaunch && !App.SuiteReconnect)
                    {
                        if (SuiteReconnectionThread == null)
                        {
                            RPCFTLog.WriteLogFile("Suite Reconnection..." + ex.ToString());
                            SuiteReconnectionThread = new Thread(StartSuiteReconnection);
                            if (SuiteReconnectionThread != null)
                            {
                                SuiteReconnectionThread.Start();
                            }
                        }
                        else if (!SuiteReconnectionThread.IsAlive)
                        {
                            RPCFTLog.WriteLogFile("Suite reconnection..." + ex.ToString());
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
                }
                catch (Exception ex)
                {
                    // Other file-rename errors show a message, and the general refresh below
                    // follows.
                    CommonUtilityFunctions.ShowSmallMsgBox(this, "Could not rename the Remote file", 1);
                    RPCFTLog.WriteLogFile("Exception in EditableTextBlockRight_KeyDown  " + ex.ToString());
                }


            }

            // Runs after every outcome, so the listing always reflects what the remote side now
            // reports.
            RPCFTLog.WriteLogFile("Refresh RemoteList for   [" + RPCConstants.RightSourcePath + "]");
            RefreshRemoteFolderListing(RPCConstants.RightSourcePath, false);

            try
            {
                // When the rename did not succeed, the entry is reselected at its old path. If it
                // is missing, First throws and the catch below logs the exception.
                if (isSelect == false)
                {
                    FolderItem folder = RightFolderList.Cast<FolderItem>().ToList().Where(x => x.Path == sourceDirectory).First();
                    RightFolderListing.SelectedItem = RightCurrentContextItem = folder;
                    RightFolderListing.UpdateLayout();
                    RightFolderListing.ScrollIntoView(RightFolderListing.SelectedItem);
                }
                else
                {
                    FolderItem folder = new FolderItem();
                    // The selection is only changed when the refreshed list has entries. A missing
                    // destination path is logged by the catch.
                    if (RightFolderList.Count > 0)
                    {
                        folder = RightFolderList.Cast<FolderItem>().ToList().Where(x => x.Path == destinationDirectory).First();
                        RightFolderListing.SelectedItem = RightCurrentContextItem = folder;
                        RightFolderListing.UpdateLayout();
                        RightFolderListing.ScrollIntoView(RightFolderListing.SelectedItem);
                    }

                    // The message is shown only when the typed name differed from the old display
                    // name.
                    if (flagChange)
                    {
                        UpdateProgress("Successfully renamed the file/folder");
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception while RemoteRename [" + ex.ToString() + "]");
            }


            // Restores the normal cursor after every outcome.
            Mouse.OverrideCursor = Cursors.Arrow;
        }

        /// <summary>
        /// Asks the remote side to create a folder named folderName. It sends a one-byte request
        /// code of 40, a 4-byte length and the UTF-8 bytes of the name. A 4-byte reply of 11 is
        /// followed by a 4-byte length and the created folder's name, which is returned after
        /// WindowsPath. Any other reply, or an error, returns an empty string.
        /// </summary>
        string RemoteNewFolderForAsync(string folderName)
        {
            string retFolderName = string.Empty;
            // Starts true so that the loop runs once. A completed exchange or a non-socket
            // exception sets it false. Socket-level failures leave it true, and the loop retries
            // until ExecuteWithDelay returns true.
            bool isSocketError = true;
            int retryConnCount = 0;
            do
            {
                try
                {
                    byte repCode;
                    repCode = (byte)40;
                    byte[] bytesToSend = new byte[1];
                    bytesToSend[0] = repCode;

                    // The length sent is the UTF-8 byte count, not the character count. Example:
                    // "Docs" is 4 bytes, while a name with one é among 4 characters is 5 bytes.
                    byte[] folderNameBytes = Encoding.UTF8.GetBytes(folderName);
                    int folderNameSizeInBytes = folderNameBytes.Length;

                    SocketCommunication.GetInstance.Send(bytesToSend, 1, 0);
                    // BitConverter writes the int in the machine's byte order. On little-endian
                    // machines a length of 4 goes out as 04 00 00 00.
                    SocketCommunication.GetInstance.Send(BitConverter.GetBytes(folderNameSizeInBytes), 4, 0);
                    SocketCommunication.GetInstance.Send(folderNameBytes, folderNameSizeInBytes, 0);

                    byte[] repCodeBytes = new byte[4];
                    SocketCommunication.GetInstance.Receive(ref repCodeBytes, 4, 0, 0);
                    int repCodeServer = BitConverter.ToInt32(repCodeBytes, 0);

                    // Only reply 11 is treated as success, and only then are a length and a name
                    // read.
                    if (repCodeServer == 11)
                    {
                        int receiveByteSize = 0;
                        byte[] receiveSizeBytes = new byte[4];

                        SocketCommunication.GetInstance.Receive(ref receiveSizeBytes, 4, 0, 0);
                        receiveByteSize = BitConverter.ToInt32(receiveSizeBytes, 0);

                        // A negative length is rejected. The InvalidDataException lands in the
                        // general catch, which ends the loop and returns an empty string. A zero
                        // length reads nothing and yields an empty name.
                        if (receiveByteSize < 0)
                        {
                            throw new InvalidDataException("Invalid folder name length received: " + receiveByteSize);
                        }

                        byte[] receiveFolderNameBytes;
                        using (MemoryStream receivedStream = new MemoryStream())
                        {
                            // Reads in pieces of at most 4096 bytes and appends exactly count
                            // bytes each time. Example: 5000 bytes arrive as 4096 and then 904.
                            byte[] chunk = new byte[4096];
                            int remaining = receiveByteSize;
                            while (remaining > 0)
                            {
                                int count = Math.Min(remaining, chunk.Length);
                                SocketCommunication.GetInstance.Receive(ref chunk, count, 0, 0);
                                receivedStream.Write(chunk, 0, count);
                                remaining -= count;
                            }
                            receiveFolderNameBytes = receivedStream.ToArray();
                        }
                        String receiveFolderName = Encoding.UTF8.GetString(receiveFolderNameBytes, 0, receiveFolderNameBytes.Length);
                        // The remote path is passed through WindowsPath before it is reported and
                        // returned.
                        receiveFolderName = WindowsPath(receiveFolderName);
                        retFolderName = receiveFolderName;
                        RPCFTLog.WriteLogFile("Remote New Folder Creation Success: " + receiveFolderName);
                        UpdateProgress("Folder created successfully : " + receiveFolderName);
                    }
                    else
                    {
                        // Any reply other than 11 is reported to the user as access denied, and an
                        // empty string is returned.
                        RPCFTLog.WriteLogFile("Remote New Folder Creation failed at location....." + folderName);
                        RPCFTLog.WriteLogFile("Acknowledgement Received: " + repCodeServer);
                        UpdateProgress("The folder  \"" + folderName + "\"  could not be created: Access is denied");
                    }
                    // A completed exchange ends the loop whatever reply code came back.
                    isSocketError = false;
                }
                catch (SocketException se)
                {
                    if (App.suiteLaunch == false)
                    {
                        ClientPipe.WriteMessage("105|network break down");
                        RPCFTLog.WriteLogFile("network break down....." + se.ToString());
                    }

                    // Only the CLIENT_CONN_TCP and CLIENT_CONN_WS types are torn down here. Agent
                    // connection types are not matched in this method.
                    if (App.connType == Constants.CLIENT_CONN_TCP)
                    {
                        if (handler != null)
                        {
                            handler.Shutdown(SocketShutdown.Both);
                            handler.Close();
                        }
                    }
                    else if (App.connType == Constants.CLIENT_CONN_WS)
                    {
                        if (webSock != null)
                        {
                            webSock.CloseConnection();
                        }
                    }

                    Connectionestablished = false;
                    UpdateConnectionStatus("Connection failed");
                    // The connection state after teardown is logged and gates the suite
                    // reconnection below.
                    bool isConneceted = SocketCommunication.GetInstance.CheckIfConnected();
                    if (App.TestingLogEnable)
                    {
                        RPCFTLog.WriteLogFile("suiteLaunch: " + App.suiteLaunch + " IsReconnecting: " + App.SuiteReconnect + " SocketConnected: " + isConneceted);
                    }
                    // A new reconnection thread is started only when none exists or the previous
                    // one has finished.
                    if (App.suiteLaunch && !App.SuiteReconnect && isConneceted == false)
                    {
                        if (SuiteReconnectionThread == null)
                        {
                            RPCFTLog.WriteLogFile("Suite Reconnection..." + se.ToString());
                            SuiteReconnectionThread = new Thread(StartSuiteReconnection);
                            if (SuiteReconnectionThread != null)
                            {
                                SuiteReconnectionThread.Start();
                            }
                        }
                        else if (!SuiteReconnectionThread.IsAlive)
                        {
                            RPCFTLog.WriteLogFile("Exception in RemoteNewFolderForAsync" + se.ToString());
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

                    // A true result ends the retries, and an empty name is returned.
                    if (ExecuteWithDelay(ref isSocketError, ref retryConnCount) == true)
                    {
                        RPCFTLog.WriteLogFile("Connection failed...Retried in Remote New Folder");
                        break;
                    }
                }
                catch (ObjectDisposedException se)
                {
                    // A disposed connection gets the same teardown, reporting and retry as a
                    // socket failure.
                    if (App.suiteLaunch == false)
                    {
                        ClientPipe.WriteMessage("105|network break down");
                        RPCFTLog.WriteLogFile("network break down....." + se.ToString());
                    }
                    if (App.connType == Constants.CLIENT_CONN_TCP)
                    {
                        if (handler != null)
                        {
                            ShutdownAndCloseHandler();
                        }
                    }
                    else if (App.connType == Constants.CLIENT_CONN_WS)
                    {
                        if (webSock != null)
                        {
                            webSock.CloseConnection();
                        }
                    }

                    Connectionestablished = false;
                    UpdateConnectionStatus("Connection failed");
                    bool isConneceted = SocketCommunication.GetInstance.CheckIfConnected();
                    if (App.TestingLogEnable)
                    {
                        RPCFTLog.WriteLogFile("suiteLaunch: " + App.suiteLaunch + " IsReconnecting: " + App.SuiteReconnect + " SocketConnected: " + isConneceted);
                    }
                    if (App.suiteLaunch && !App.SuiteReconnect && isConneceted == false)
                    {
                        if (SuiteReconnectionThread == null)
                        {
                            RPCFTLog.WriteLogFile("Suite Reconnection..." + se.ToString());
                            SuiteReconnectionThread = new Thread(StartSuiteReconnection);
                            if (SuiteReconnectionThread != null)
                            {
                                SuiteReconnectionThread.Start();
                            }
                        }
                        else if (!SuiteReconnectionThread.IsAlive)
                        {
                            RPCFTLog.WriteLogFile("Exception in RemoteNewFolderForAsync" + se.ToString());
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

                    if (ExecuteWithDelay(ref isSocketError, ref retryConnCount) == true)
                    {
                        RPCFTLog.WriteLogFile("Connection failed...Retried in Remote New Folder");
                        break;
                    }
                }
                catch (Exception ex)
                {
                    isSocketError = false;
                    RPCFTLog.WriteLogFile("Exception in RemoteNewFolderForAsync" + ex.ToString());
                }
            } while (isSocketError);

            // An empty result means no folder was reported as created.
            return retFolderName;
        }

        #endregion Remote
    }
}
