/*
 * Lists a remote machine's folder over the shared socket connection and loads the results into the
 * right-hand pane. It also provides small helpers that push status, progress and refresh updates
 * onto the window's dispatcher. ListFiles sends a length-prefixed path request and reads the reply
 * in chunks. It slices each chunk into 792-byte records and turns folder, drive and file records
 * into FolderItem entries, added to RFoldersList, RFilesList and RightFolderList on the UI thread,
 * until a type-3 record ends the listing. Icons are converted once, frozen and cached in
 * localIconCollection. Socket failures close the transport and report "Connection failed" through
 * UpdateConnectionStatus, which also closes both WebSocket objects; they may start a suite
 * reconnection thread and leave the retry decision to ExecuteWithDelay.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Windows;
using System.ComponentModel;
using System.Collections.Generic;
using Etier.IconHelper;
using System.Threading;
using System.Collections.ObjectModel;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Text;
using System.Windows.Shell;



using GongSolutions.Wpf.DragDrop;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using System.Linq;

using Button = System.Windows.Controls.Button;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using ListViewItem = System.Windows.Controls.ListViewItem;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace ObbeZa
{
    /// <summary>
    /// Interaction logic for Browser.xaml
    /// </summary>
    public partial class Browser : Window, INotifyPropertyChanged, GongSolutions.Wpf.DragDrop.IDropTarget
    {
        #region Methods

        /// <summary>
        /// List Files of Remote Machine
        /// </summary>
        bool ListFiles(String filePath, Boolean wait = false)
        {
            // bRetValue becomes true only after a reply ends with a type-3 record, and every other
            // exit leaves it false. retryListFiles drives the outer retry loop, and
            // retryListFilescount is handed to ExecuteWithDelay with it.
            bool bRetValue = false; 
            bool retryListFiles = true;
            int retryListFilescount = 0;
            // Foldercount and FileCount are declared outside both loops, so they accumulate over
            // every chunk of the reply and feed the item-count text shown after each chunk.
            int Foldercount = 0;
            int FileCount = 0;

            // Locks the remote pane's top panel and toolbar for the whole call. The block after
            // the retry loop re-enables them on every exit, including the breaks out of the socket
            // handlers.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(() => {
                RightTopPanel.IsEnabled = false;
                RightTopTopbar.IsEnabled = false;
            }));

            // Fresh collections are assigned at the start of each call, so items from an earlier
            // listing are not carried into this one. Entries are appended to them on the UI thread
            // as records are parsed.
            RFilesList = new ObservableCollection<FolderItem>();
            RFoldersList = new ObservableCollection<FolderItem>();

                {
                    // Outer retry loop that repeats only while retryListFiles stays true. Success
                    // and the general exception handler both clear it, and ExecuteWithDelay can
                    // change it through its ref parameter after a socket failure.
                    do
                    {
                        // The Wait cursor replaces only an Arrow override, so any other override
                        // cursor is left alone. The list stops taking mouse input while it is
                        // rebuilt.
                        this.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(() => {
                            if (System.Windows.Input.Mouse.OverrideCursor == System.Windows.Input.Cursors.Arrow)
                            {
                                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                            }
                            RightFolderListing.IsHitTestVisible = false;
                        }));

                        byte[] data;
                        try
                        {
                            int nType = 3;
                            // remoteFileList is emptied, or created on first use, at the start of
                            // each attempt.
                            if (remoteFileList != null)
                            {
                                remoteFileList.Clear();
                            }
                            else
                            {
                                remoteFileList = new List<FileAttributeStruct>();
                            }

                            // The path always ends with a backslash before it is sent: "C:"
                            // becomes "C:\", and an empty path becomes "\", which the root checks
                            // below compare against. Because filePath itself is reassigned, a
                            // retry reuses the terminated path without adding a second backslash.
                            if (!filePath.EndsWith(@"\"))
                            {
                                filePath = filePath + @"\";
                            }

                            // The request is one command byte 0x6, then the UTF-8 byte count as a
                            // 4-byte integer in BitConverter's machine byte order, then the UTF-8
                            // bytes. For "C:\" that is 0x6, then 03 00 00 00 on a little-endian
                            // machine, then three path bytes. The count is of bytes, not
                            // characters, so non-ASCII names give a prefix larger than the string
                            // length.
                            byte byCmd = 0x6;

                            byte[] byPathLen = Encoding.UTF8.GetBytes(filePath);
                            byte[] filePathLength = BitConverter.GetBytes(byPathLen.Length);
                            SocketCommunication.GetInstance.Send(new byte[] { byCmd }, sizeof(byte), 0);
                            SocketCommunication.GetInstance.Send(filePathLength, 4, 0);
                            SocketCommunication.GetInstance.Send(byPathLen, byPathLen.Length, 0);
                            // Before any reply is read, the up-folder control and hostToViewer are
                            // disabled and RightFolderList is emptied, so the pane shows only
                            // entries from this reply.
                            this.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(() => {
                                RemoteFolderUp.IsHitTestVisible = false;
                                hostToViewer.IsEnabled = false;
                                RightFolderList.Clear();
                            }));
                            // Reply loop: each pass reads one chunk and parses every record in it.
                            // It ends only once a type-3 record has been seen, so one listing may
                            // span several chunks.
                            do
                            {
                                // hv is created once per chunk and reused for every record in it,
                                // passed by ref to DeSerialize. After the record loop, its nType
                                // tells whether the chunk ended on the end marker.
                                HtoVStruct hv = new HtoVStruct();
                                byte[] FolderDataSize = new byte[4];
                                int iSizeofStructure = 0;
                                // The wait flag changes only the third argument given to Receive
                                // (-1 instead of 0 on some reads) and which message-box helper
                                // shows the access prompt. Parsing afterwards is identical.
                                if (wait)
                                {
                                    // On TCP client or agent connections, or when App.ISHostMAC is
                                    // set, each chunk is length-prefixed: a 4-byte integer is read
                                    // first, then exactly that many bytes.
                                    if (App.connType == Constants.CLIENT_CONN_TCP || App.connType == Constants.AGENT_CONN_TCP || App.ISHostMAC)
                                    {
                                        SocketCommunication.GetInstance.Receive(ref FolderDataSize, 4, -1, 0);
                                        iSizeofStructure = BitConverter.ToInt32(FolderDataSize, 0);
                                        if (App.TestingLogEnable)
                                        {
                                            RPCFTLog.WriteLogFile("wait length RECEIVED: " + iSizeofStructure.ToString());
                                        }
                                        // A prefix of -7 is a status value rather than a length.
                                        // It shows the user a prompt to grant folder access on the
                                        // remote machine.
                                        if (iSizeofStructure == -7)
                                        {
                                            this.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(() => {
                                                CommonUtilityFunctions.ShowSmallMsgBox(this, "Grant access to this folder from your remote machine's Security & Privacy preferences, located in System Preferences -> Files and Folders.", 1);
                                            }));
                                        }
                                        data = new byte[iSizeofStructure];
                                        SocketCommunication.GetInstance.Receive(ref data, (int)iSizeofStructure, 0, 0);
                                    }
                                    else
                                    {
                                        // Other connection types send fixed-size chunks of 59400
                                        // bytes, which the record loop slices into exactly 75
                                        // records of 792 bytes.
                                        iSizeofStructure = 59400;
                                        data = new byte[iSizeofStructure];
                                        SocketCommunication.GetInstance.Receive(ref data, (int)iSizeofStructure, -1, 0);

                                    }
                                }
                                else
                                {
                                    // Same length-prefixed read as in the wait branch, but with 0
                                    // passed for the prefix read as well.
                                    if (App.connType == Constants.CLIENT_CONN_TCP || App.connType == Constants.AGENT_CONN_TCP || App.ISHostMAC)
                                    {
                                        SocketCommunication.GetInstance.Receive(ref FolderDataSize, 4, 0, 0);
                                        iSizeofStructure = BitConverter.ToInt32(FolderDataSize, 0);
                                        if (App.TestingLogEnable)
                                        {
                                            RPCFTLog.WriteLogFile("nowait length RECEIVED: " + iSizeofStructure.ToString());
                                        }
                                        if (iSizeofStructure == -7)
                                        {
                                            this.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(() => {
                                                CommonUtilityFunctions.ShowMsgBox(this, "Grant access to this folder from your remote machine's Security & Privacy preferences, located in System Preferences -> Files and Folders.", 1);
                                            }));
                                        }
                                    }
                                    else
                                    {
                                        iSizeofStructure = 59400;

                                    }
                                    // Shared allocation and read for both no-wait cases. It uses
                                    // the prefix just read on length-prefixed connections and the
                                    // fixed 59400 otherwise.
                                    data = new byte[iSizeofStructure];
                                    SocketCommunication.GetInstance.Receive(ref data, (int)iSizeofStructure, 0, 0);
                                }
                                try
                                {
                                    byte[] byteArrayOfStructure;
                                    int incomingOffset=0;
                                    
                                       
                                    // Record loop that walks data in 792-byte steps from
                                    // incomingOffset until the chunk is used up or an end record
                                    // breaks out.
                                    do
                                    {
                                        
                                        int copied = 0;
                                        try
                                        {
                                            // copied is capped at the bytes left, and the freshly
                                            // allocated array zero-pads a short last record. For a
                                            // 1000-byte chunk the slices are 792 and then 208
                                            // bytes, and incomingOffset ends at 1000, which ends
                                            // the loop.
                                            byteArrayOfStructure = new byte[792];
                                            copied = Math.Min(byteArrayOfStructure.Length, data.Length - incomingOffset);
                                            Buffer.BlockCopy(data, incomingOffset, byteArrayOfStructure, 0,copied);
                                            DeSerialize(byteArrayOfStructure, ref hv);
                                            // With nothing left to copy, the record is forced to
                                            // type 3. A zero-length chunk therefore ends the whole
                                            // listing, because the do-while body runs once and
                                            // then breaks.
                                            if (copied == 0)
                                            {
                                                hv.nType = 3;
                                            }
                                            incomingOffset += copied;
                                            if (incomingOffset > data.Length) break;
                                            
                                        }
                                        catch (Exception e1 )
                                        {
                                            // Parse errors are only logged with the offset and
                                            // chunk length. The classification below then uses hv
                                            // as it stands after the failed step.
                                            RPCFTLog.WriteLogFile("incomingOffset " + incomingOffset.ToString()+" length: "+data.Length);
                                            RPCFTLog.WriteLogFile("Exception while struct parsing " + e1.ToString());

                                        }

                                        // nType mirrors the latest record's type for the reply
                                        // loop's exit test. Types 1 and 4 become folder entries, 0
                                        // becomes a file entry, 3 ends the chunk, and any other
                                        // value is skipped without being counted.
                                        nType = hv.nType;
                                        if (hv.nType == 1 || hv.nType == 4)
                                        {
                                            // Names containing a control character, NUL, or any of
                                            // \ / * ? " < > | are dropped silently and not
                                            // counted. These are characters Windows rejects in
                                            // file names.
                                            if (!hv.m_name.ToString().Contains("\a") && !hv.m_name.ToString().Contains("\b") && !hv.m_name.ToString().Contains("\f")
                                              && !hv.m_name.ToString().Contains("\n") && !hv.m_name.ToString().Contains("\r")
                                              && !hv.m_name.ToString().Contains("\t") && !hv.m_name.ToString().Contains("\v")
                                              && !hv.m_name.ToString().Contains("\0")
                                              && !hv.m_name.ToString().Contains("\\") && !hv.m_name.ToString().Contains("/")
                                              && !hv.m_name.ToString().Contains("*") && !hv.m_name.ToString().Contains("?")
                                              && !hv.m_name.ToString().Contains("\"") && !hv.m_name.ToString().Contains("<")
                                              && !hv.m_name.ToString().Contains(">") && !hv.m_name.ToString().Contains("|"))
                                            {
                                                FolderItem fi = new FolderItem();
                                                fi.Path = WindowsPath(hv.m_FullPath.ToString());
                                                fi.isFolder = true;
                                                // With App.m_iFTHostVersion of 1 or more, the record
                                                // type picks the icon: 1 gets the folder icon and 4
                                                // the drive icon. For lower values the type is
                                                // ignored: a converted path shorter than three
                                                // characters, such as "C:", gets the drive icon, and
                                                // anything longer gets the folder icon.
                                                if (App.m_iFTHostVersion >= 1)
                                                {
                                                    if (nType == 1)
                                                    {
                                                        ImageSource ImgS;
                                                        // Icons are cached under the keys "Folder" and
                                                        // "Drive", so each shell icon is converted to a WPF
                                                        // bitmap once and reused for every later entry.
                                                        if (localIconCollection.ContainsKey("Folder"))
                                                        {
                                                            ImgS = localIconCollection["Folder"];
                                                        }
                                                        else
                                                        {
                                                            // Freezing makes the bitmap immutable and readable
                                                            // from any thread, so one cached instance can back
                                                            // every entry added through the dispatcher.
                                                            ImgS = Imaging.CreateBitmapSourceFromHBitmap(IconReader.GetDefaultFolderIcon(IconReader.IconSize.Small).ToBitmap().GetHbitmap(), IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                                                            ImgS.Freeze();
                                                            localIconCollection.Add("Folder", ImgS);
                                                        }
                                                        ImgS.Freeze();
                                                        fi.Image = ImgS;
                                                    }
                                                    else
                                                    {
                                                        ImageSource ImgDrive;
                                                        if (localIconCollection.ContainsKey("Drive"))
                                                        {
                                                            ImgDrive = localIconCollection["Drive"];
                                                        }
                                                        else
                                                        {
                                                            ImgDrive = Imaging.CreateBitmapSourceFromHBitmap(IconReader.GetDefaultDriveIcon(IconReader.IconSize.Small).ToBitmap().GetHbitmap(), IntPtr.Zero,
                                                                Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                                                            localIconCollection.Add("Drive", ImgDrive);
                                                        }
                                                        ImgDrive.Freeze();
                                                        fi.Image = ImgDrive;
                                                    }
                                                }
                                                else if (fi.Path.ToString().Length < 3)
                                                {
                                                    ImageSource ImgDrive;
                                                    if (localIconCollection.ContainsKey("Drive"))
                                                    {
                                                        ImgDrive = localIconCollection["Drive"];
                                                    }
                                                    else
                                                    {
                                                        ImgDrive = Imaging.CreateBitmapSourceFromHBitmap(IconReader.GetDefaultDriveIcon(IconReader.IconSize.Small).ToBitmap().GetHbitmap(), IntPtr.Zero,
                                                                Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                                                        localIconCollection.Add("Drive", ImgDrive);
                                                    }
                                                    ImgDrive.Freeze();
                                                    fi.Image = ImgDrive;
                                                }
                                                else
                                                {
                                                    ImageSource ImgS;
                                                    if (localIconCollection.ContainsKey("Folder"))
                                                    {
                                                        ImgS = localIconCollection["Folder"];
                                                    }
                                                    else
                                                    {
                                                        ImgS = Imaging.CreateBitmapSourceFromHBitmap(IconReader.GetDefaultFolderIcon(IconReader.IconSize.Small).ToBitmap().GetHbitmap(), IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                                                        ImgS.Freeze();
                                                        localIconCollection.Add("Folder", ImgS);
                                                    }
                                                    ImgS.Freeze();
                                                    fi.Image = ImgS;
                                                }

                                                // In a root listing (the path was "\"), names
                                                // without a colon get one appended, so a drive
                                                // reported as "C" is shown as "C:". fi.Path was
                                                // already set above, so only the display name
                                                // changes.
                                                if (filePath == "\\" && !hv.m_name.Contains(':'))
                                                {
                                                    hv.m_name = hv.m_name + ':';
                                                }
                                                fi.Folder = hv.m_name.ToString();
                                                fi.ModifiedDate = hv.m_lmd;
                                                // Additions go through the application dispatcher
                                                // because an ObservableCollection feeding WPF
                                                // controls must be changed on their thread. Invoke
                                                // waits, so Foldercount matches what has actually
                                                // been added.
                                                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                                                {
                                                    RFoldersList.Add(fi);
                                                    RightFolderList.Add(fi);
                                                }));
                                                Foldercount++;
                                            }//valid file chars
                                        }
                                        else if (hv.nType == 0)
                                        {
                                            if (!hv.m_name.ToString().Contains("\a") && !hv.m_name.ToString().Contains("\b") && !hv.m_name.ToString().Contains("\f")
                                                && !hv.m_name.ToString().Contains("\n") && !hv.m_name.ToString().Contains("\r")
                                                && !hv.m_name.ToString().Contains("\t") && !hv.m_name.ToString().Contains("\v")
                                                && !hv.m_name.ToString().Contains("\0")
                                                && !hv.m_name.ToString().Contains("\\") && !hv.m_name.ToString().Contains("/")
                                                && !hv.m_name.ToString().Contains("*") && !hv.m_name.ToString().Contains("?")
                                                && !hv.m_name.ToString().Contains("\"") && !hv.m_name.ToString().Contains("<")
                                                && !hv.m_name.ToString().Contains(">") && !hv.m_name.ToString().Contains("|"))
                                            {

                                                FolderItem newEntry = new FolderItem();

                                                try
                                                {
                                                    // The cache key for a file icon is everything from
                                                    // the first dot: "report.tar.gz" gives ".tar.gz". A
                                                    // name without a dot makes IndexOf return -1, so
                                                    // Substring throws and the catch supplies the
                                                    // packaged rpcfile.png image instead.
                                                    string eCashName = hv.m_name.Substring(hv.m_name.IndexOf('.'));
                                                    ImageSource ImgS;
                                                    if (localIconCollection.ContainsKey(eCashName))
                                                    {
                                                        ImgS = localIconCollection[eCashName];
                                                    }
                                                    else
                                                    {
                                                        ImgS = Imaging.CreateBitmapSourceFromHBitmap(IconReader.IconFromExtension(eCashName, IconReader.IconSize.Small).ToBitmap().GetHbitmap(), IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                                                        localIconCollection.Add(eCashName, ImgS);
                                                    }
                                                    ImgS.Freeze();
                                                    newEntry.Image = ImgS;
                                                }
                                                catch (Exception)
                                                {
                                                    // The fallback image is read from the application's
                                                    // resources on each failure and is not cached.
                                                    ImageSource ImgS = BitmapFrame.Create(System.Windows.Application.GetResourceStream(new Uri("/Images/rpcfile.png", UriKind.RelativeOrAbsolute)).Stream);
                                                    ImgS.Freeze();
                                                    newEntry.Image = ImgS;
                                                }
                                                try
                                                {
                                                    // Size comes straight from the record's lsize
                                                    // string. "-1" gives "NA" with 0 bytes, and "2048"
                                                    // gives Size "2048" with SizeInBytes 2048. A
                                                    // non-numeric value makes the first Convert.ToInt64
                                                    // throw, which is logged and leaves both size fields
                                                    // unset here. A null or empty value is only logged.
                                                    if (!String.IsNullOrEmpty(hv.lsize))
                                                    {
                                                        if (Convert.ToInt64(hv.lsize) < 0)
                                                        {
                                                            newEntry.Size = "NA";
                                                            newEntry.SizeInBytes = 0;
                                                        }
                                                        else
                                                        {
                                                            newEntry.Size = hv.lsize.ToString();
                                                            try
                                                            {
                                                                newEntry.SizeInBytes = Convert.ToInt64(hv.lsize);
                                                            }
                                                            catch (Exception)
                                                            {
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        RPCFTLog.WriteLogFile("hv.lsize is null or empty");
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    RPCFTLog.WriteLogFile("Unable to get size: " + hv.lsize.ToString() + "Error: " + ex.ToString());
                                                }
                                                // Path holds the record's full path converted by
                                                // WindowsPath, while Folder holds the display name.
                                                newEntry.Path = WindowsPath(hv.m_FullPath.ToString());
                                                newEntry.isFolder = false;

                                                // Same root-listing colon rule as for folder
                                                // entries.
                                                if (filePath == "\\" && !hv.m_name.Contains(':'))
                                                {
                                                    hv.m_name = hv.m_name + ':';
                                                }
                                                newEntry.Folder = hv.m_name.ToString();
                                                newEntry.ModifiedDate = hv.m_lmd.ToString();
                                                // File entries go into RightFolderList and
                                                // RFilesList on the application dispatcher.
                                                // FileCount counts only entries that passed the name
                                                // filter.
                                                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                                                {
                                                    RightFolderList.Add(newEntry);
                                                    RFilesList.Add(newEntry);
                                                }));
                                                FileCount++;
                                            }

                                        }
                                        else if (hv.nType == 3)
                                        {
                                        break;
                                        }
                                        
                                    } while (incomingOffset < data.Length);
                                }
                                catch (Exception e2)
                                {
                                    RPCFTLog.WriteLogFile("Exception while receiving: "+e2.ToString()); 
                                }
                                // When the chunk ended on the end marker, RefreshRemoteListview is
                                // called with type 3. The Wait cursor and list input are then
                                // restored before the reply loop exits.
                                if (hv.nType == 3)
                                {
                                    RefreshRemoteListview(hv.nType);
                                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(() => {
                                        if (System.Windows.Input.Mouse.OverrideCursor == System.Windows.Input.Cursors.Wait)
                                        {
                                            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
                                        }
                                        RightFolderListing.IsHitTestVisible = true;
                                    }));
                                }
                                // Counts are shown after every chunk, not only at the end. With 2
                                // folders and 5 files the text is "2 Folder(s), 5 File(s)"; with
                                // folders only, "2 Folder(s)"; with files only, "5 File(s)"; with
                                // neither, "No File(s) or Folder(s)".
                                this.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(() => {
                                    if (Foldercount > 0)
                                    {
                                        if (FileCount > 0)
                                            RemoteItemCountDis.Text = Foldercount + " Folder(s), " + FileCount + " File(s)";
                                        else
                                            RemoteItemCountDis.Text = Foldercount + " Folder(s)";
                                    }
                                    else
                                    {
                                        if (FileCount > 0)
                                            RemoteItemCountDis.Text = FileCount + " File(s)";
                                        else
                                            RemoteItemCountDis.Text = "No File(s) or Folder(s)";
                                    }
                                }));
                            } while (nType != 3);

                            // Reached only after a type-3 record, so a completed reply both sets
                            // success and stops the retry loop.
                            bRetValue = true;
                            retryListFiles = false;
                        }
                        catch (SocketException e)
                        {
                            // Unless App.suiteLaunch is set, the pipe client is told the network
                            // broke down. Then the transport matching App.connType is closed: the
                            // TCP handler or the WebSocket.
                            if (!App.suiteLaunch)
                            {
                                ClientPipe.WriteMessage("105|network break down");
                                RPCFTLog.WriteLogFile("network break down....." + e.ToString());
                            }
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
                            RPCFTLog.WriteLogFile("Socket Exception in ListFiles.... " + e.ToString());
                            // Calling UpdateConnectionStatus with a non-empty message also closes
                            // both WebSocket objects, whatever the connection type.
                            Connectionestablished = false;
                            UpdateConnectionStatus("Connection failed");
                            bool socketconnected = SocketCommunication.GetInstance.CheckIfConnected();
                            if (App.TestingLogEnable) {
                                RPCFTLog.WriteLogFile("suiteLaunch: " + App.suiteLaunch + " IsReconnecting: " + App.SuiteReconnect + " SocketConnected: " + socketconnected);
                            }
                            // A reconnection thread starts only for suite launches that are not
                            // already reconnecting and whose socket reports disconnected. An
                            // existing thread that is still alive is only logged, so a second one
                            // is not started alongside it.
                            if (App.suiteLaunch && !App.SuiteReconnect && !socketconnected)
                            {
                                if (SuiteReconnectionThread == null)
                                {
                                    RPCFTLog.WriteLogFile("Suite Reconnection...");
                                    SuiteReconnectionThread = new Thread(StartSuiteReconnection);
                                    if (SuiteReconnectionThread != null)
                                        SuiteReconnectionThread.Start();
                                }
                                else if (SuiteReconnectionThread.IsAlive == false)
                                {
                                    RPCFTLog.WriteLogFile("Suite reconnection...");
                                    SuiteReconnectionThread = new Thread(StartSuiteReconnection);
                                    if (SuiteReconnectionThread != null)
                                        SuiteReconnectionThread.Start();
                                }
                                else
                                {
                                    RPCFTLog.WriteLogFile("Suite reconnection - Active");
                                }
                            }
                            // ExecuteWithDelay receives both retry variables by reference. A true
                            // result means give up: the method returns false, and the break leaves
                            // the retry loop for the re-enabling block. Otherwise the loop repeats
                            // while retryListFiles is still true.
                            if (ExecuteWithDelay(ref retryListFiles, ref retryListFilescount))
                            {
                                bRetValue = false;
                                RPCFTLog.WriteLogFile("Connection failed...Retried in Listing Remote Files");
                                break;
                            }

                        }
                        catch (System.ObjectDisposedException e)
                        {
                            // Using an already disposed socket raises ObjectDisposedException. It
                            // gets the same teardown, status, reconnection and retry handling as a
                            // SocketException.
                            if (!App.suiteLaunch)
                            {
                                ClientPipe.WriteMessage("105|network break down");
                                RPCFTLog.WriteLogFile("network break down....." + e.ToString());
                            }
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
                            RPCFTLog.WriteLogFile("Socket Exception in ListFiles.... " + e.ToString());
                            Connectionestablished = false;
                            UpdateConnectionStatus("Connection failed");
                            bool socketconnected = SocketCommunication.GetInstance.CheckIfConnected();
                            if (App.TestingLogEnable) {
                                RPCFTLog.WriteLogFile("suiteLaunch: " + App.suiteLaunch + " IsReconnecting: " + App.SuiteReconnect + " SocketConnected: " + socketconnected);
                            }
                            if (App.suiteLaunch && !App.SuiteReconnect && !socketconnected)
                            {
                                if (SuiteReconnectionThread == null)
                                {
                                    RPCFTLog.WriteLogFile("Suite Reconnection...");
                                    SuiteReconnectionThread = new Thread(StartSuiteReconnection);
                                    if(SuiteReconnectionThread!=null)
                                        SuiteReconnectionThread.Start();
                                }
                                else if (SuiteReconnectionThread.IsAlive == false)
                                {
                                    RPCFTLog.WriteLogFile("Suite reconnection...");
                                    SuiteReconnectionThread = new Thread(StartSuiteReconnection);
                                    if (SuiteReconnectionThread != null)
                                        SuiteReconnectionThread.Start();
                                }
                                else
                                {
                                    RPCFTLog.WriteLogFile("Suite reconnection - Active");
                                }
                            }
                            if (ExecuteWithDelay(ref retryListFiles, ref retryListFilescount))
                            {
                                bRetValue = false;
                                RPCFTLog.WriteLogFile("Connection failed...Retried in Listing Remote Files");
                                break;
                            }
                        }
                        catch (Exception e)
                        {
                            // Any other exception ends the retry loop at once, and the method
                            // returns false.
                            retryListFiles = false;
                            RPCFTLog.WriteLogFile("Exception in ListFiles.... " + e.ToString());
                            bRetValue = false;
                        }

                    } while (retryListFiles);
                }
                // Runs after every exit from the retry loop: success, the give-up break, or the
                // general handler. It restores the panel, toolbar, up-folder control and list
                // input, and turns a Wait cursor back into Arrow.
                this.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(() => {
                    RightTopPanel.IsEnabled = true;
                    RightTopTopbar.IsEnabled = true;

                    if (System.Windows.Input.Mouse.OverrideCursor == System.Windows.Input.Cursors.Wait)
                    {
                        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
                    }
                    RemoteFolderUp.IsHitTestVisible = true;
                    RightFolderListing.IsHitTestVisible = true;
                }));

            return bRetValue;
        }

        /// <summary>
        /// Starts the connection only when App.NoOfArguements is 4 or more; with fewer, nothing
        /// connects here. When the testing log is enabled, the argument count and connection type
        /// are logged first.
        /// </summary>
        public void initializeSocket()
        {
            if (App.TestingLogEnable)
            {
                RPCFTLog.WriteLogFile("initializeSocket: No of Arguements: " + App.NoOfArguements + ", conn: " + App.connType);
            }
            if (App.NoOfArguements >= 4)
            {
                StartConnection();
            }

        }

        /// <summary>
        /// Shows CenterDropStatus with the given text. Invoke runs this on the window's thread and
        /// blocks the caller until it is applied, so worker threads can call it.
        /// </summary>
        public void UpdateErrorMessage(string strText)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(() => {
                CenterDropStatus.Visibility = Visibility.Visible;
                DnDCenterProgress.Text = strText;
            }));
        }

        /// <summary>
        /// Drives the file-transfer grid by ordinal, case-sensitive substring matching, so "error"
        /// matches but "Error" does not. The checks run in order: text containing both "Acquiring
        /// file details" and "error" is first dimmed to 0.3 and then re-enabled at full opacity.
        /// </summary>
        public void UpdateProgress(string strText)
        {
            if (strText.Contains("Acquiring file details"))
            {
                this.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(() => {
                    FTGrid.IsEnabled = false;
                    FTGrid.Opacity = 0.3;
                }));
            }
            if (strText.Contains("File transfer aborted") || strText.Contains("error"))
            {
                // Abort and error messages close the ftp object when one exists.
                if (ftp != null)
                {
                    ftp.FTP_Close();
                }
            }
            if (strText.Contains("Skipped the File transfer"))
            {
                // A skipped transfer resets the remembered choices. The isRemAllChkd fields and
                // their _VTH forms become false, the remDlgResultFor fields become true, and
                // bOverrideCancelled becomes false.
                isRemAllChkdForOvrride = false;
                remDlgResultForOvrride = true;
                isRemAllChkdForSkip = false;
                remDlgResultForskip = true;
                isRemAllChkdForOvrride_VTH = false;
                remDlgResultForOvrride_VTH = true;
                isRemAllChkdForSkip_VTH = false;
                remDlgResultForskip_VTH = true;
                bOverrideCancelled = false;
            }
            // Any of these end-of-transfer messages re-enables the grid at full opacity. Text
            // matching none of the checks only updates Comments.
            if (strText.Contains("error") || strText.Contains("Skipped the File transfer") ||
                strText.Contains("Skipped File transfer") || strText.Contains("File transfer aborted") ||
                strText.Contains("File transfer complete") || strText.Contains("File transfer successfully completed"))
            {
                this.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(() => {
                    FTGrid.IsEnabled = true;
                    FTGrid.Opacity = 1;
                }));
            }
            // The text is always shown in Comments, whichever branches ran.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(() => {
                Comments.Text = strText;
            }));
        }


        /// <summary>
        /// Refreshes the right pane for RPCConstants.RightSourcePath on the window's thread,
        /// passing wait through. The caller blocks until RefreshRemoteFolderListing returns.
        /// </summary>
        public void UpdateRemoteList(bool wait = false)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(() => {
                RefreshRemoteFolderListing(RPCConstants.RightSourcePath, wait);
            }));
        }

        /// <summary>
        /// Sets the Arrow cursor unconditionally, unlike ListFiles, which only replaces a Wait
        /// override.
        /// </summary>
        public void UpdateArrow()
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(() => {
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
            }));
        }

        /// <summary>
        /// Refreshes the left pane for RPCConstants.LeftSourcePath on the window's thread, blocking
        /// the caller until it finishes.
        /// </summary>
        public void UpdateLocalList()
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(() => {
                RefreshFolderListing(RPCConstants.LeftSourcePath);
            }));
        }
        public void UpdateConnectionStatus(string msg)
        {
            try
            {

                // Any non-empty message closes both WebSocket objects before the duplicate check,
                // so repeating a message still closes them. An empty message only changes the
                // shown text.
                if (msg != "")
                {
                    if (webSock != null)
                    {
                        webSock.CloseConnection();
                    }
                    if (webSock2 != null)
                    {
                        webSock2.CloseConnection();
                    }
                }
                // A message equal to the previous one is not shown again. previousmsg is updated
                // on the calling thread right after queuing, so an identical follow-up is dropped
                // even before the first update runs.
                if (previousmsg == msg)
                {
                    return;
                }
                // BeginInvoke queues the text change and returns at once, unlike the Invoke calls
                // elsewhere, so callers in socket handlers do not wait on the UI thread.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new MethodInvoker(() => {
                    ReconnectionMessage.Text = msg;
                }));
                previousmsg = msg;
            }
            catch (Exception e)
            {
                // Failures, such as one from closing a connection, are logged by message only and
                // not rethrown, so callers carry on.
                RPCFTLog.WriteLogFile(" Exception while updating connection status : " + e.Message);
            }
        }

        #endregion

    }
}
