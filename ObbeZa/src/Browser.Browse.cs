using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace ObbeZa
{
    /// <summary>
    /// Browsing of both panes: opening a folder or the drive list on this computer, listing a
    /// remote folder, and the remote rename and delete requests.
    /// </summary>
    public partial class Browser
    {
        // Requests of the remote file operations, on the main stream, in the form of the new
        // folder request (byte 40): the command byte, then int32 length and UTF-8 path (a rename
        // then the new path the same way). The host answers int32 1 when the operation was done.
        private const byte RPC_FT_CMD_RENAME_FOLDER = 41;
        private const byte RPC_FT_CMD_RENAME_FILE = 42;
        private const byte RPC_FT_CMD_DELETE_FOLDER = 43;
        private const byte RPC_FT_CMD_DELETE_FILE = 44;
        private const int RPC_FT_REMOTE_OP_SUCCESS = 1;

        // Layout of one 792-byte listing record: int32 type, then zero-padded UTF-8 fields.
        private const int HtoVRecordSize = 792;
        private const int HtoVNameOffset = 4;
        private const int HtoVNameSize = 260;
        private const int HtoVFullPathOffset = HtoVNameOffset + HtoVNameSize;
        private const int HtoVFullPathSize = 464;
        private const int HtoVLmdOffset = HtoVFullPathOffset + HtoVFullPathSize;
        private const int HtoVLmdSize = 32;
        private const int HtoVSizeOffset = HtoVLmdOffset + HtoVLmdSize;
        private const int HtoVSizeSize = 32;

        /// <summary>The remote folder whose listing the right pane shows.</summary>
        private string listedRemotePath;

        #region This computer

        /// <summary>
        /// Shows a local folder in the left pane; "Computer" shows the drives of this computer.
        /// </summary>
        private void EnumerateFolder(string path)
        {
            if (string.IsNullOrEmpty(path) || path == "Computer")
            {
                RPCConstants.LeftSourcePath = "Computer";
                LeftHeader.Text = "Computer";
                ListLocalDrives();
                return;
            }
            RPCConstants.LeftSourcePath = path;
            LeftHeader.Text = path;
            RefreshFolderListing(path);
        }

        /// <summary>The drives of this computer as rows of the left pane.</summary>
        private void ListLocalDrives()
        {
            LeftFolderList.Clear();
            int drives = 0;
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (!drive.IsReady)
                    {
                        continue;
                    }
                    FolderItem item = new FolderItem();
                    item.Folder = drive.Name.TrimEnd('\\');
                    item.Path = drive.RootDirectory.FullName;
                    item.isFolder = true;
                    item.Image = Etier.IconHelper.IconReader.GetFolderIcon(drive.RootDirectory.FullName, Etier.IconHelper.IconReader.IconSize.Small, Etier.IconHelper.IconReader.FolderType.Closed);
                    LeftFolderList.Add(item);
                    drives++;
                }
                catch (IOException ex)
                {
                    RPCFTLog.WriteLogFile("Drive " + drive.Name + " not readable: " + ex.Message);
                }
            }
            ItemsCountMessage = drives > 0 ? drives + " Folder(s)" : "No File(s) or Folder(s)";
        }

        /// <summary>Lists the current local folder again.</summary>
        private void LocalRefresh_Click(object sender, RoutedEventArgs e)
        {
            EnumerateFolder(RPCConstants.LeftSourcePath);
        }

        /// <summary>Lists the parent of the current local folder; at a drive's root, the drives.</summary>
        private void LocalFolderUp_Click(object sender, RoutedEventArgs e)
        {
            string current = RPCConstants.LeftSourcePath;
            DirectoryInfo parent = string.IsNullOrEmpty(current) || current == "Computer" ? null : new DirectoryInfo(current).Parent;
            EnumerateFolder(parent == null ? "Computer" : parent.FullName);
        }

        #endregion

        #region Remote computer

        /// <summary>
        /// Shows a remote folder in the right pane ("Computer": the drives of the remote
        /// computer) and lists it, unless the pane already shows its listing. Called on the
        /// window's thread, the listing runs on a worker thread so that the window stays
        /// responsive; on any other thread it runs on that thread.
        /// </summary>
        private void PopulateRemoteFolders(string path)
        {
            string shown = string.IsNullOrEmpty(path) ? "Computer" : path;
            RPCConstants.RightSourcePath = shown;
            bool alreadyListed = false;
            Dispatcher.Invoke(new Action(() =>
            {
                alreadyListed = RightHeader.Text == shown && listedRemotePath == ListingPath(shown);
                RightHeader.Text = shown;
            }));
            if (alreadyListed)
            {
                return;
            }
            if (Dispatcher.CheckAccess())
            {
                Thread listing = new Thread(() => RefreshRemoteFolderListing(shown, false));
                listing.IsBackground = true;
                listing.SetApartmentState(ApartmentState.STA);
                listing.Start();
            }
            else
            {
                RefreshRemoteFolderListing(shown, false);
            }
        }

        /// <summary>
        /// Lists a remote folder into the right pane ("Computer": the drives). wait lets the
        /// listing wait for the host without a time-out (after a transfer the host may still be
        /// busy).
        /// </summary>
        private void RefreshRemoteFolderListing(string path, bool wait)
        {
            string listingPath = ListingPath(path);
            listedRemotePath = null;
            if (ListFiles(listingPath, wait))
            {
                listedRemotePath = listingPath;
            }
        }

        /// <summary>The path of the listing request: "\" for the drive list, else the folder with a trailing "\".</summary>
        private static string ListingPath(string path)
        {
            if (string.IsNullOrEmpty(path) || path == "Computer" || path == "\\")
            {
                return "\\";
            }
            return path.EndsWith("\\") ? path : path + "\\";
        }

        /// <summary>Lists the current remote folder again.</summary>
        private void RemoteRefresh_Click(object sender, RoutedEventArgs e)
        {
            if (HostToViewer || ViewerToHost)
            {
                return;
            }
            UpdateProgress("");
            RefreshRemoteFolderListing(string.IsNullOrEmpty(RPCConstants.RightSourcePath) ? "Computer" : RPCConstants.RightSourcePath, false);
        }

        /// <summary>
        /// At the end of a listing (nType 3): shows the folders, then the files, each sorted by
        /// name, and enables the download button again unless a transfer runs.
        /// </summary>
        private void RefreshRemoteListview(int nType)
        {
            if (nType != 3)
            {
                return;
            }
            Dispatcher.Invoke(new Action(() =>
            {
                List<FolderItem> ordered = RFoldersList.OrderBy(f => f.Folder, StringComparer.CurrentCultureIgnoreCase)
                    .Concat(RFilesList.OrderBy(f => f.Folder, StringComparer.CurrentCultureIgnoreCase))
                    .ToList();
                RightFolderList.Clear();
                foreach (FolderItem item in ordered)
                {
                    RightFolderList.Add(item);
                }
                if (RightFolderList.Count > 0)
                {
                    RightFolderListing.ScrollIntoView(RightFolderList[0]);
                }
                if (!HostToViewer && !ViewerToHost)
                {
                    hostToViewer.IsEnabled = true;
                }
            }));
        }

        /// <summary>
        /// Reads one 792-byte listing record: int32 type at 0, then zero-padded UTF-8 fields:
        /// name (260 bytes at 4), full path (464 at 264), last modified date (32 at 728) and size
        /// as a decimal string (32 at 760).
        /// </summary>
        private void DeSerialize(byte[] record, ref HtoVStruct hv)
        {
            if (record == null || record.Length < HtoVRecordSize)
            {
                throw new InvalidDataException("Listing record shorter than " + HtoVRecordSize + " bytes");
            }
            hv.nType = BitConverter.ToInt32(record, 0);
            hv.m_name = RecordString(record, HtoVNameOffset, HtoVNameSize);
            hv.m_FullPath = RecordString(record, HtoVFullPathOffset, HtoVFullPathSize);
            hv.m_lmd = RecordString(record, HtoVLmdOffset, HtoVLmdSize);
            hv.lsize = RecordString(record, HtoVSizeOffset, HtoVSizeSize);
        }

        private static string RecordString(byte[] record, int offset, int size)
        {
            int length = Array.IndexOf(record, (byte)0, offset, size);
            length = length < 0 ? size : length - offset;
            return Encoding.UTF8.GetString(record, offset, length);
        }

        /// <summary>Renames a remote folder; true when the host did it.</summary>
        private bool RemoteRenameFolderAsync(string sourcePath, string destinationPath)
        {
            return RemoteOperation(RPC_FT_CMD_RENAME_FOLDER, sourcePath, destinationPath) == RPC_FT_REMOTE_OP_SUCCESS;
        }

        /// <summary>Renames a remote file; true when the host did it.</summary>
        private bool RemoteRenameFileAsync(string sourcePath, string destinationPath)
        {
            return RemoteOperation(RPC_FT_CMD_RENAME_FILE, sourcePath, destinationPath) == RPC_FT_REMOTE_OP_SUCCESS;
        }

        /// <summary>Deletes a remote folder with its contents; 1 when the host did it.</summary>
        private int RemoteDeleteFolderAsync(string remotePath)
        {
            return RemoteOperation(RPC_FT_CMD_DELETE_FOLDER, remotePath.TrimEnd('\\'), null);
        }

        /// <summary>Deletes a remote file; 1 when the host did it.</summary>
        private int RemoteDeleteFileAsync(string remotePath)
        {
            return RemoteOperation(RPC_FT_CMD_DELETE_FILE, remotePath, null);
        }

        /// <summary>
        /// Sends a remote file operation and returns the host's int32 reply. A broken connection
        /// comes out as SocketException or ObjectDisposedException.
        /// </summary>
        private int RemoteOperation(byte command, string path, string secondPath)
        {
            SocketCommunication.GetInstance.Send(new byte[] { command }, 1, 0);
            SendRemoteString(path);
            if (secondPath != null)
            {
                SendRemoteString(secondPath);
            }
            byte[] reply = new byte[4];
            SocketCommunication.GetInstance.Receive(ref reply, 4, 0, 0);
            int result = BitConverter.ToInt32(reply, 0);
            RPCFTLog.WriteLogFile("Remote operation " + command + " on " + path + " : " + result);
            return result;
        }

        private static void SendRemoteString(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            SocketCommunication.GetInstance.Send(BitConverter.GetBytes(bytes.Length), 4, 0);
            SocketCommunication.GetInstance.Send(bytes, bytes.Length, 0);
        }

        #endregion
    }
}
