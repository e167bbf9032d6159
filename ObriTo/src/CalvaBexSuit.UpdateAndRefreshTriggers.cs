/*
 * Keeps the window's host list in step with per-user host-list files in App.dataPath, and offers a
 * setup update when the server reports a newer version. AutoRefresh,
 * ViewerAutoRefreshForIncremental and its _old variant each block on a named Global event that
 * other processes can signal. Each then reads a file named after the Base64 of the UTF-8 user name
 * and compares its trimmed text with App.LastReadHostList, so only a change starts a refresh on
 * the UI dispatcher. ManualRefresh fetches the lists through m_rpcViewer, rebuilds the view,
 * updates the tray icon and shows change toasts. While it runs, the shared flag
 * preventDoubleRefresh makes the first two listeners skip their own refresh. Every file read here
 * holds CommonUtilityFunctions._lockObject.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interactivity;
using System.Windows.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Microsoft.Win32;
using ObriTo.Common;
using ObriTo.RPC_Components;
using WebSocketSharp;
using System.Timers;
using System.Runtime.InteropServices;

namespace ObriTo
{
    /// <summary>
    /// Interaction logic for CalvaBexSuit.xaml
    /// </summary>
    public partial class CalvaBexSuit : Window, INotifyPropertyChanged
    {
        #region Functions

        #region Refresh

        /// <summary>
        /// Asks the server for the latest setup version and compares it with the installed
        /// ProductVersion from the ini. When the latest is newer and no update window exists yet,
        /// it builds a VersionUpdate on the UI thread and may show it, depending on the date stored
        /// in the ini. Exceptions, including a non-numeric version part, are logged and the method
        /// returns normally.
        /// </summary>
        private void CheckForUpdateVersion()
        {
            try
            {
                // currentversion stays 0, so the check further down asks only whether the
                // comparison result is positive.
                int latestversion = 0, currentversion = 0;
                string latestOSSetupVersion = CommonUtilityFunctions.GetRPCVersion("https://web1.vendor.example/rpcnew/getOSVersion?os=win-new");
                // One retry only: if both calls come back null or empty, the condition below fails
                // and no update is offered.
                if (string.IsNullOrEmpty(latestOSSetupVersion))
                {
                    latestOSSetupVersion = CommonUtilityFunctions.GetRPCVersion("https://web1.vendor.example/rpcnew/getOSVersion?os=win-new");
                }

                // The installed version is stored on App on every call, even when the server
                // returned no version.
                App.CurrentInstalledSetupVersion = ini.Read("ProductVersion", "General Settings");

                if (!String.IsNullOrEmpty(App.CurrentInstalledSetupVersion) && !String.IsNullOrEmpty(latestOSSetupVersion))
                {
                    // The version is the text after the first space: for "Setup 7.4.10", i is 5
                    // and strSetupVersion is "7.4.10". With no space, IndexOf gives -1 and
                    // Substring(0) keeps the whole string.
                    int i = App.CurrentInstalledSetupVersion.IndexOf(' ');
                    string strSetupVersion = App.CurrentInstalledSetupVersion.Substring(i + 1);
                    // The versions are compared part by part as numbers, so "7.5.1" is newer
                    // than "7.4.10" and "2.10.1" newer than "2.9.9"; a missing part counts as 0.
                    // A non-numeric part throws and is logged by the catch below.
                    latestversion = CompareDottedVersions(latestOSSetupVersion.Trim(), strSetupVersion.Trim());
                }
                // Only a positive comparison result, where the server version is the higher one,
                // leads to the update prompt. Equal or older versions fall through.
                if (latestversion > currentversion)
                {
                    // An existing App.VU means an update window is already in place, so none is
                    // built or shown this time.
                    if (App.VU == null)
                    {
                        // WPF windows must be created on the UI thread. Invoke waits until App.VU
                        // is assigned before the code below uses it.
                        this.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                        {   
                                App.VU = new VersionUpdate(true);
                        }));
                        string date = string.Empty;

                            // The window is shown when ReadDateFromIni returns true, or when it
                            // returns false and leaves date empty. A false result with a non-empty
                            // date shows nothing.
                            if (CommonUtilityFunctions.ReadDateFromIni(out date))
                            {

                                this.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                                {

                                    App.VU.Show();

                                }));
                            }
                            else if (string.IsNullOrEmpty(date))
                            {
                                this.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                                {

                                    App.VU.Show();

                                }));
                            }
                    }

                    // App.VU is cleared on every path through the newer-version branch, including
                    // when it was already set on entry, so a later call builds a new window.
                    App.VU = null;

                }

            }

            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception at CheckForUpdateVersion: " + ex.Message);
            }
        }

        /// <summary>
        /// Loops until the thread is aborted, blocking on the manual-reset event Global\RPCRefresh
        /// between rounds. Each signal reads the user's .rpc file. If its trimmed text differs from
        /// App.LastReadHostList and no manual refresh is running, DoAutoRefresh is queued on the
        /// dispatcher and the baseline is updated afterwards.
        /// </summary>
        private void AutoRefresh()
        {
            // The Global prefix puts the event in the machine-wide namespace, so a process in
            // another session can signal it. The constructor opens the event if it already exists.
            var handle = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\RPCRefresh");
            while (true)
            {
                try
                {
                    // Blocks until the event is set. A manual-reset event stays signalled until
                    // the Reset in finally, so that Reset is what keeps the next WaitOne from
                    // returning at once.
                    handle.WaitOne();

                    // Invoke runs this on the UI thread and waits for it. The margin is cleared
                    // only when the list view is exactly 360 units tall.
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                    {
                        if (HostListView.Height == 360.0d)
                        {
                            HostListView.Margin = new Thickness(0, 0, 0, 0);
                        }

                    }));
                    string username = string.Empty;
                    // Nothing is read or refreshed unless the ini records a DesktopIconClick
                    // login.
                    if (ini.Read("Login", "DesktopIconClick") == "true")
                    {
                        string latestHostList = string.Empty;

                        try
                        {
                            username = ini.Read("Username", "DesktopIconClick");
                            if (!String.IsNullOrEmpty(username))
                            {

                                // The file name is the Base64 of the UTF-8 user name. For "ab",
                                // the bytes 0x61 0x62 encode to "YWI=", so the path read is
                                // App.dataPath + "YWI=.rpc".
                                string base64UserName = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(username));
                                if (System.IO.File.Exists(App.dataPath + base64UserName + ".rpc"))

                                {
                                    string latestHostlistData = string.Empty;
                                    // The shared lock keeps this read from overlapping any other
                                    // code that holds _lockObject while touching these files.
                                    lock (CommonUtilityFunctions._lockObject)
                                    {

                                        latestHostlistData = File.ReadAllText(App.dataPath + base64UserName + ".rpc");
                                    }
                                    // An empty file leaves latestHostList as the empty string.
                                    if (!string.IsNullOrEmpty(latestHostlistData))
                                    {
                                        latestHostList = latestHostlistData;
                                    }


                                }
                                else
                                {
                                    RPCSuiteLog.WriteLogFile("File " + App.dataPath + base64UserName + ".rpc" + " not found");
                                }
                            }
                            else
                            {
                                // This branch is reached when the user name is empty, not when the
                                // file is missing.
                                RPCSuiteLog.WriteLogFile(".rpc file not found for user [" + username + "]");
                            }

                        }
                        catch (Exception ex)
                        {
                            // A read failure is logged and latestHostList stays empty, so the
                            // comparison below still runs.
                            RPCSuiteLog.WriteLogFile("Exception reading new Host list: " + ex.Message);
                        }

                        // The comparison is on trimmed text, so whitespace-only changes do
                        // nothing. While preventDoubleRefresh is true, a detected change is
                        // dropped, not queued. A missing or empty file yields "", which differs
                        // from any non-empty stored list and so triggers a refresh.
                        if (string.Compare(latestHostList.Trim(), App.LastReadHostList.Trim()) != 0 && preventDoubleRefresh == false)
                        {
                            // BeginInvoke returns at once so this thread can go back to waiting.
                            // latestHostList is a new local on each round, so each queued delegate
                            // sees its own text.
                            this.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new MethodInvoker(delegate
                            {
                                // A cancelled account starts HandleAccountCancelMsg and skips the
                                // refresh. App.LastReadHostList keeps its old value, so the same
                                // file content triggers again on the next signal.
                                if (latestHostList.Trim() == "cancelled user")
                                {
                                    Thread thread = new Thread(new ThreadStart(HandleAccountCancelMsg));
                                    thread.Start();
                                    return;
                                }

                                // The wait cursor covers the synchronous DoAutoRefresh call on the
                                // UI thread and is put back at the end of the delegate.
                                this.Cursor = System.Windows.Input.Cursors.Wait;
                                DoAutoRefresh();
                                // These two markers start HandleHostRemovedMsg on its own thread
                                // after the refresh and leave App.LastReadHostList unchanged.
                                if (latestHostList.Trim() == "removed host" || latestHostList.Trim() == "invalid token crash")
                                {
                                    Thread thread = new Thread(new ThreadStart(HandleHostRemovedMsg));
                                    thread.Start();
                                }
                                else if (latestHostList.Trim() != "No Hosts")
                                {
                                    // Any other text, including "" from a missing or empty file,
                                    // becomes the baseline for the next comparison.
                                    App.LastReadHostList = latestHostList.Trim();
                                }
                                else
                                {
                                    // "No Hosts" is stored as an empty host_details JSON object,
                                    // not as the marker text. A later "No Hosts" file therefore
                                    // still differs from the baseline and refreshes again.
                                    if (!string.IsNullOrEmpty(latestHostList))
                                    {
                                        App.LastReadHostList = @"{""type"":""host_details"",""host_details"":[]}";
                                    }
                                }


                                this.Cursor = System.Windows.Input.Cursors.Arrow;
                            }));


                        }

                    }

                }
                catch (ThreadAbortException e)
                {
                    // An abort leaves the loop; the finally still resets the event.
                    break;
                }
                catch (Exception ex)
                {
                    // Other failures are logged and the loop waits for the next signal.
                    RPCSuiteLog.WriteLogFile("Error at waitone() for AutoRefreshEvent: " + ex.Message);
                }
                finally
                {
                    // Runs after every round, including failed ones, so the manual-reset event is
                    // clear before the next wait.
                    handle.Reset();
                }
            }
        }

        #region New Incremental


        /// <summary>
        /// Listens on the auto-reset event Global\RPCIncRefreshSuite for incremental updates. On
        /// each signal it reads the user's .rpc_inc file and queues DoRefreshForIncremental when
        /// the trimmed text differs from App.LastReadHostList. If creating the event fails, the
        /// outer loop sleeps a second and tries again, stopping after five such failures in total.
        /// Failures while waiting or reading are only logged and do not count toward that limit.
        /// </summary>
        private void ViewerAutoRefreshForIncremental()
        {
            // Counts event-setup failures over the whole life of the method and is never reset, so
            // the fifth failure ends the listener even if earlier setups succeeded.
            int retrycnt = 0;
            while (true)
            {
                // Starts null on each outer pass, so a failure that reaches the outer catch leads
                // to a new create-or-open attempt.
                EventWaitHandle handleInc = null;
                try
                {
                    while (true)
                    {
                        if (handleInc == null)
                        {
                            // Grants Everyone (the World SID) the rights to set, reset and wait on
                            // the event, so processes under other accounts can use it when this
                            // process is the one that creates it.
                            EventWaitHandleSecurity security = new EventWaitHandleSecurity();
                            security.AddAccessRule(new EventWaitHandleAccessRule(
                            new SecurityIdentifier(WellKnownSidType.WorldSid, null), EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize,
                            AccessControlType.Allow));

                            try
                            {
                                bool created;
                                // Creates the event with the security above, or opens it if it
                                // already exists; in that case the existing event's security
                                // applies, not the one built here.
                                handleInc = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\RPCIncRefreshSuite", out created, security);
                            }
                            catch (UnauthorizedAccessException)
                            {
                                // If the constructor is refused access, the event is opened with
                                // only Modify and Synchronize, the rights that Reset and WaitOne
                                // need.
                                handleInc = EventWaitHandle.OpenExisting("Global\\RPCIncRefreshSuite",
                                  EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize);

                            }

                        }


                        try
                        {
                            RPCSuiteLog.WriteLogFile("RPCIncRefreshSuite: Waiting");
                            // For an auto-reset event, WaitOne releases this waiter and clears the
                            // event by itself.
                            handleInc.WaitOne();
                            RPCSuiteLog.WriteLogFile("RPCIncRefreshSuite Received");

                            // Clears any Set that arrived after the wake-up, so several signals in
                            // quick succession lead to one read.
                            handleInc.Reset();
                            // While IgnoreAutoRefresh is true, signals are consumed and dropped.
                            // The flag is checked again on the UI thread further down.
                            if (IgnoreAutoRefresh == true)
                            {
                                continue;
                            }

                            // Reset for each signal. Two failed read attempts in a row end the
                            // read loop for this signal.
                            int readFailureCounter = 0;
                            if (ini.Read("Login", "DesktopIconClick") == "true")
                            {
                                string IncHostList = string.Empty;

                                while (true)
                                {
                                    try
                                    {
                                        // The user name and path are read again on each attempt,
                                        // so a retry after an exception picks up the current ini
                                        // values.
                                        string username = ini.Read("Username", "DesktopIconClick");
                                        string base64UserName = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(username));
                                        string incRPCFilePath = App.dataPath + base64UserName + ".rpc_inc";


                                        // An existing file is read once under the shared lock.
                                        // Empty content is only logged, which leaves IncHostList
                                        // as "".
                                        if (System.IO.File.Exists(incRPCFilePath))
                                        {
                                            string latestHostlistDataInc = string.Empty;
                                            lock (CommonUtilityFunctions._lockObject)
                                            {
                                                latestHostlistDataInc = File.ReadAllText(incRPCFilePath);
                                                RPCSuiteLog.WriteLogFile("latest incremental List: " + latestHostlistDataInc.Trim());
                                            }
                                            if (string.IsNullOrEmpty(latestHostlistDataInc))
                                            {
                                                RPCSuiteLog.WriteLogFile("No incremental hostlist to read from (empty file)");
                                            }
                                            else
                                            {
                                                IncHostList = latestHostlistDataInc;
                                            }
                                        }
                                        else
                                        {
                                            RPCSuiteLog.WriteLogFile("File " + incRPCFilePath + " not found");
                                            // A missing file gets up to two more checks one second
                                            // apart, about two seconds in all. If it never
                                            // appears, IncHostList stays "".
                                            int retryAttempts = 0;

                                            while (retryAttempts < 2)
                                            {
                                                Thread.Sleep(1000);
                                                retryAttempts++;
                                                // The path is rebuilt from the same base64UserName,
                                                // so each retry looks at the same file.
                                                incRPCFilePath = App.dataPath + base64UserName + ".rpc_inc";
                                                if (System.IO.File.Exists(incRPCFilePath))
                                                {
                                                    RPCSuiteLog.WriteLogFile("File " + incRPCFilePath + " found");
                                                    string latestHostlistDataInc = string.Empty;
                                                    lock (CommonUtilityFunctions._lockObject)
                                                    {
                                                        latestHostlistDataInc = File.ReadAllText(incRPCFilePath);
                                                        RPCSuiteLog.WriteLogFile("latest incremental List: " + latestHostlistDataInc.Trim());
                                                    }
                                                    if (string.IsNullOrEmpty(latestHostlistDataInc))
                                                    {
                                                        RPCSuiteLog.WriteLogFile("No incremental hostlist to read from (empty file)");
                                                    }
                                                    else
                                                    {
                                                        IncHostList = latestHostlistDataInc;
                                                    }
                                                    // Retrying stops as soon as the file shows up,
                                                    // whether or not it has content.
                                                    break;
                                                }
                                            }

                                        }
                                        // One pass without an exception ends the read loop,
                                        // whether or not text was found.
                                        break;
                                    }
                                    catch (Exception ex)
                                    {
                                        RPCSuiteLog.WriteLogFile("Exception reading new Host list: " + ex.Message);
                                        // The first exception retries at once. The second gives up
                                        // and resets the counter, leaving IncHostList "" unless it
                                        // was already set.
                                        readFailureCounter++;
                                        if (readFailureCounter < 2)
                                        {

                                            continue;
                                        }
                                        else
                                        {
                                            readFailureCounter = 0;
                                            break;
                                        }

                                    }

                                }
                                // This compares against the same baseline the full refresh in
                                // AutoRefresh writes. App.LastReadHostList holds whichever list
                                // was applied last, so each listener also compares against the
                                // other's result.
                                if (string.Compare(IncHostList.Trim(), App.LastReadHostList.Trim()) != 0 && preventDoubleRefresh == false)
                                {
                                    RPCSuiteLog.WriteLogFile("Auto Refresh will be executed for Incremental");

                                    // Queued without waiting so the listener can return to
                                    // WaitOne. IncHostList is a new local per signal, so each
                                    // delegate sees its own text.
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new MethodInvoker(delegate
                                    {
                                        // A cancelled account starts HandleAccountCancelMsg and
                                        // leaves the baseline unchanged.
                                        if (IncHostList.Trim() == "cancelled user")
                                        {
                                            Thread thread = new Thread(new ThreadStart(HandleAccountCancelMsg));
                                            thread.Start();
                                            return;
                                        }

                                        // Checked again because the flag can change between the
                                        // worker-thread check and the moment the dispatcher runs
                                        // this delegate.
                                        if (IgnoreAutoRefresh == false)
                                        {
                                            this.Cursor = System.Windows.Input.Cursors.Wait;
                                            DoRefreshForIncremental();
                                            // "No Hosts" is recorded as an empty
                                            // incremental_host_details JSON object; any other text
                                            // is stored as is.
                                            if (IncHostList.Trim() != "No Hosts")
                                            {
                                                App.LastReadHostList = IncHostList.Trim();
                                            }
                                            else
                                            {
                                                App.LastReadHostList = @"{""type"":""incremental_host_details"",""incremental_host_details"":[]}";
                                            }
                                        }
                                        else
                                        {
                                            RPCSuiteLog.WriteLogFile("Auto Refresh ignored");
                                        }

                                        // Runs even when the refresh was ignored, putting the
                                        // cursor back to the arrow.
                                        this.Cursor = System.Windows.Input.Cursors.Arrow;
                                    }));


                                }


                            }
                        }
                        catch (ThreadAbortException e)
                        {
                            // On abort, the event handle is closed and the method returns instead
                            // of rebuilding the event.
                            handleInc.Close();
                            handleInc = null;
                            return;
                        }
                        catch (Exception ex)
                        {
                            // Any other failure while waiting or reading is logged and the same
                            // handle is waited on again. It does not count toward retrycnt.
                            RPCSuiteLog.WriteLogFile("Error at waitone() for AutoRefreshEvent for incremental: " + ex.Message);
                        }

                    }
                }
                catch (ThreadAbortException e)
                {
                    // An abort that escapes the inner try, such as one during event setup, ends
                    // the listener.
                    break;
                }
                catch (Exception ex)
                {


                    // Reached only from failures in creating or opening the event. With retrycnt 1
                    // to 4 the outer loop tries again after the one-second sleep; at 5 the
                    // listener stops.
                    Thread.Sleep(1000);
                    retrycnt++;
                    RPCSuiteLog.WriteLogFile("Exception while creating RPCIncRefreshSuite event (" + retrycnt + ") at RPCIncRefreshSuite: " + ex.ToString());
                    if (retrycnt < 5)
                    {
                        continue;
                    }
                    break;



                }

            }
        }

        #endregion

        #region old method

        /// <summary>
        /// Variant of the incremental listener on a manual-reset event with default security. Per
        /// signal, it reads .rpc_inc once, retrying once on an exception. It sets
        /// App.LastReadHostList on the worker thread before refreshing, then runs
        /// DoRefreshForIncremental synchronously through Dispatcher.Invoke. It ignores
        /// preventDoubleRefresh, does not wait for a missing file, and ends entirely on a cancelled
        /// account.
        /// </summary>
        private void ViewerAutoRefreshForIncremental_old()
        {
            try
            {
                // Opens the event if it exists. If this constructor throws, the outer catch logs
                // it and the method ends without retrying.
                var handleInc = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\RPCIncRefreshSuite");



                while (true)
                {

                    try
                    {

                        // The manual-reset event stays signalled until the Reset in finally, which
                        // also runs after the continue and the return below.
                        handleInc.WaitOne();
                        // The delegate is empty; Invoke returns only after the UI thread has run
                        // it.
                        this.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                        {

                        }));
                        if (IgnoreAutoRefresh == true)
                        {
                            continue;
                        }

                        // Allows two attempts per signal; an exception on the second gives up with
                        // IncHostList as it stands.
                        int retryCounter = 0;
                        if (ini.Read("Login", "DesktopIconClick") == "true")
                        {
                            string IncHostList = string.Empty;

                            while (true)
                            {
                                try
                                {
                                    string username = ini.Read("Username", "DesktopIconClick");
                                    string base64UserName = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(username));

                                    // A missing file is only logged, leaving IncHostList "".
                                    if (System.IO.File.Exists(App.dataPath + base64UserName + ".rpc_inc"))
                                    {
                                        string latestHostlistDataInc = string.Empty;
                                        lock (CommonUtilityFunctions._lockObject)
                                        {
                                            latestHostlistDataInc = File.ReadAllText(App.dataPath + base64UserName + ".rpc_inc");
                                            RPCSuiteLog.WriteLogFile("latest incremental List: " + latestHostlistDataInc.Trim());
                                        }
                                        if (string.IsNullOrEmpty(latestHostlistDataInc))
                                        {
                                            RPCSuiteLog.WriteLogFile("No incremental hostlist to read from (empty file)");
                                        }
                                        else
                                        {
                                            IncHostList = latestHostlistDataInc;
                                        }
                                    }
                                    else
                                    {
                                        RPCSuiteLog.WriteLogFile("File " + App.dataPath + base64UserName + ".rpc_inc" + " not found");
                                    }
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    RPCSuiteLog.WriteLogFile("Exception reading new Host list: " + ex.Message);
                                    retryCounter++;
                                    if (retryCounter < 2)
                                    {

                                        continue;
                                    }
                                    else
                                    {
                                        retryCounter = 0;
                                        break;
                                    }

                                }

                            }
                            // preventDoubleRefresh is not checked here. The Invoke below waits for
                            // the UI thread, so this refresh runs after a manual one finishes
                            // instead of being skipped.
                            if (string.Compare(IncHostList.Trim(), App.LastReadHostList.Trim()) != 0)
                            {
                                RPCSuiteLog.WriteLogFile("Auto Refresh will be executed for Incremental");
                                // Returning here ends the listener itself, not just this round;
                                // the finally still resets the event.
                                if (IncHostList.Trim() == "cancelled user")
                                {
                                    Thread thread = new Thread(new ThreadStart(HandleAccountCancelMsg));
                                    thread.Start();
                                    return;
                                }

                                // The baseline is set before the refresh runs. "No Hosts" keeps
                                // the previous baseline, so a "No Hosts" file refreshes again on
                                // each signal.
                                if (IncHostList.Trim() != "No Hosts")
                                {
                                    App.LastReadHostList = IncHostList.Trim();
                                }


                                // Invoke blocks this thread until DoRefreshForIncremental finishes
                                // on the UI thread. Signals that arrive meanwhile are cleared by
                                // the Reset in finally.
                                this.Dispatcher.Invoke(DispatcherPriority.DataBind, new MethodInvoker(delegate
                                {
                                    DoRefreshForIncremental();
                                }));


                            }


                        }
                    }
                    catch (ThreadAbortException e)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        RPCSuiteLog.WriteLogFile("Error at waitone() for AutoRefreshEvent for incremental: " + ex.Message);
                    }
                    finally
                    {
                        handleInc.Reset();
                    }

                }
            }
            catch (Exception e)
            {
                // Failures outside the inner try, such as creating the event, are logged and the
                // listener stops.
                RPCSuiteLog.WriteLogFile("Exception @ ViewerAutoRefreshForIncremental_old: [" + e.ToString() + "]");
            }
        }
        #endregion
        /// <summary>
        /// this function will perform the autorefresh
        /// </summary>
        private void ManualRefresh()
        {
            // Nothing happens unless the ini records a DesktopIconClick login. The user's .rpc
            // file is read only to detect a cancelled account; the lists shown come from
            // m_rpcViewer.AutoRefreshHostList inside the queued delegate.
            if (ini.Read("Login", "DesktopIconClick") == "true")
            {
                string latestHostList = string.Empty;
                try
                {
                    string username = ini.Read("Username", "DesktopIconClick");
                    // Same file naming as AutoRefresh: the Base64 of the UTF-8 user name plus
                    // ".rpc" under App.dataPath.
                    string base64UserName = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(username));

                    if (System.IO.File.Exists(App.dataPath + base64UserName + ".rpc"))

                    {
                        string latestHostlistData = string.Empty;
                        // Held only for the read, like the other readers of these files.
                        lock (CommonUtilityFunctions._lockObject)
                        {
                            latestHostlistData = File.ReadAllText(App.dataPath + base64UserName + ".rpc");
                        }
                        if (!string.IsNullOrEmpty(latestHostlistData))
                        {
                            latestHostList = latestHostlistData;
                        }
                        
                    }
                    else
                    {
                        RPCSuiteLog.WriteLogFile("File " + App.dataPath + base64UserName + ".rpc" + " not found");
                    }

                    // A cancelled account starts HandleAccountCancelMsg on its own thread and
                    // skips the rebuild entirely.
                    if (latestHostList.Trim() == "cancelled user")
                    {
                        Thread thread = new Thread(new ThreadStart(HandleAccountCancelMsg));
                        thread.Start();
                        return;
                    }

                }
                catch (Exception ex)
                {
                    // A read failure is logged and the rebuild below still runs.
                    RPCSuiteLog.WriteLogFile("Exception reading new Host list: " + ex.Message);
                }

                // BeginInvoke queues the rebuild on the UI thread at DataBind priority and returns
                // before it runs.
                this.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new MethodInvoker(delegate
                {
                    // OverrideCursor applies the wait cursor to the whole application until the
                    // finally clears it.
                    System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                    // While this is true, AutoRefresh and ViewerAutoRefreshForIncremental drop any
                    // change they detect. The finally sets it back on every exit, including the
                    // early return after a fetch failure.
                    preventDoubleRefresh = true;
                    if (App.NewNewAccount)
                    {
                        // For a new account, the refresh icon is hidden for the rest of the
                        // session by this call; nothing here shows it again.
                        RefreshIcon.Visibility = Visibility.Collapsed;
                    }
                    try
                    {
                        // Snapshots of the four lists taken before they are cleared, used below to
                        // put the old hosts back when the fetch yields nothing.
                        List<GroupListDataModel> temp_CompleteHostList = new List<GroupListDataModel>();
                        List<GroupListDataModel> temp_OnlineList = new List<GroupListDataModel>();
                        List<GroupListDataModel> temp_InsessionList = new List<GroupListDataModel>();
                        List<GroupListDataModel> temp_OfflineList = new List<GroupListDataModel>();

                        if (CompleteHostList.Count != 0)
                        {
                            temp_CompleteHostList.AddRange(CompleteHostList);
                        }

                        if (OnlineList.Count != 0)
                        {
                            temp_OnlineList.AddRange(OnlineList);
                        }

                        if (InsessionList.Count != 0)
                        {
                            temp_InsessionList.AddRange(InsessionList);
                        }

                        if (OfflineList.Count != 0)
                        {
                            temp_OfflineList.AddRange(OfflineList);
                        }

                        // Cleared before the fetch. Unless the snapshot is restored below, the
                        // lists end up holding only what AutoRefreshHostList puts in them.
                        CompleteHostList.Clear();
                        OnlineList.Clear();
                        InsessionList.Clear();
                        OfflineList.Clear();

                        bool ParsingFailed = false;

                        // Filled by the fetch as host name to new state; its first two entries
                        // become toast notifications further down.
                        Dictionary<string, string> ChangeList = new Dictionary<string, string>();

                        // Without m_rpcViewer nothing is fetched and the lists stay empty. The
                        // restore below then depends only on noInternet, since ParsingFailed stays
                        // false.
                        if (m_rpcViewer != null)
                        {
                            try
                            {
                                bool bNoInternet = false;
                                // The list fields are passed by ref, as RPCViewer declares them,
                                // and come back filled with the fetched hosts.
                                m_rpcViewer.AutoRefreshHostList(MACID, ref OnlineList, ref InsessionList, ref OfflineList, ref CompleteHostList, ref bNoInternet, ref ChangeList, ref bSelfCompterOnline, ref bSelfComputerInsession);
                                RPCSuiteLog.WriteLogFile("Do auto refresh complete.");
                                // ParsingFailed is set whenever bNoInternet comes back false.
                                // Together with four empty lists and NoHostForUser false, this
                                // restores the snapshot below.
                                if (bNoInternet == false)
                                {
                                    ParsingFailed = true;
                                }

                                // bSelfCompterOnline and bSelfComputerInsession are set by the
                                // fetch through ref. The online case is checked first, so the
                                // in-session event is raised only when this computer is not
                                // reported online.
                                if (bSelfCompterOnline)
                                {
                                    try
                                    {
                                        if (notifyIcon != null)
                                        {
                                            // ServiceType 2 or 3 together with ServiceStarted 1
                                            // selects icon state 1; any other combination takes
                                            // the state 0 branch.
                                            if ((ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3") && ini.Read("ServiceStarted", "General Settings").Trim() == "1")
                                            {
                                                try
                                                {
                                                    notifyIcon.UpdateNotifyIcon(1);
                                                    // Tray visibility follows the MinimizeTray setting
                                                    // only when the show/hide check box is enabled: "1"
                                                    // hides the icon, anything else shows it.
                                                    if (ShowHidechkBox.IsEnabled)
                                                    {
                                                        if (ini.Read("MinimizeTray", "General Settings") == "1")
                                                        {
                                                            notifyIcon.HideNotifyIcon();
                                                        }
                                                        else
                                                        {
                                                            notifyIcon.ShowNotifyIcon();
                                                        }
                                                    }


                                                }
                                                catch (Exception ex)
                                                {
                                                    // If updating the icon throws, the tray icon is
                                                    // launched again and the same steps are repeated
                                                    // once. An exception here falls to the outer catch
                                                    // and is only logged.
                                                    LaunchNotifyIconForTray(this);

                                                    notifyIcon.UpdateNotifyIcon(1);
                                                    if (ShowHidechkBox.IsEnabled)
                                                    {
                                                        if (ini.Read("MinimizeTray", "General Settings") == "1")
                                                        {
                                                            notifyIcon.HideNotifyIcon();
                                                        }
                                                        else
                                                        {
                                                            notifyIcon.ShowNotifyIcon();
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {

                                                try
                                                {
                                                    notifyIcon.UpdateNotifyIcon(0);
                                                    // For RPCViewer the MinimizeTray setting decides, as
                                                    // in the branch above. For other products this
                                                    // branch shows the icon.
                                                    if (App.ProductName == "RPCViewer")
                                                    {
                                                        string strUname = ini.Read("Username", "DesktopIconClick");
                                                        if (ShowHidechkBox.IsEnabled)
                                                        {
                                                            if (ini.Read("MinimizeTray", "General Settings") == "1")
                                                            {
                                                                notifyIcon.HideNotifyIcon();
                                                                RPCSuiteLog.WriteLogFile("Hide 22");
                                                            }
                                                            else
                                                            {
                                                                notifyIcon?.ShowNotifyIcon();
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        notifyIcon?.ShowNotifyIcon();
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // The fallback relaunches the tray icon and sets
                                                    // state 0 without applying the visibility setting.
                                                    LaunchNotifyIconForTray(this);

                                                    notifyIcon.UpdateNotifyIcon(0);
                                                }

                                            }
                                        }
                                        // An online result closes any open balloon pop-up and ends
                                        // sticky-note editing.
                                        if (BallonPopUp != null)
                                        {
                                            BallonPopUp.Close();
                                            BallonPopUp = null;
                                        }
                                        if (stickyNote != null)
                                        {
                                            stickyNote.StopEditing();
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        RPCSuiteLog.WriteLogFile("Exception in - DoAutoRefresh  [" + ex.ToString() + "]");
                                    }
                                }

                                else if (bSelfComputerInsession)
                                {
                                    try
                                    {
                                        RPCSuiteLog.WriteLogFile("Setting event Hostis going to Insession - ManualRefresh()");
                                        // Signals Global\RPCSessionStart so whatever waits on that
                                        // event learns the computer entered a session. The
                                        // constructor opens the event if it already exists.
                                        EventWaitHandle handle = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\RPCSessionStart");
                                        handle.Set();
                                    }
                                    catch (Exception ex)
                                    {
                                        RPCSuiteLog.WriteLogFile("Exception while Setting insession event - ManualRefresh() [" + ex.ToString() + "]");
                                    }
                                }

                            }
                            catch (Exception e)
                            {
                                // A fetch exception arms the close timer for seven seconds, logs
                                // the error and shows it on a separate STA thread, then returns.
                                // The finally still runs, but the snapshot restore and the final
                                // cursor reset are skipped, so the lists keep whatever the failed
                                // call left in them.
                                if (timerViewerClose == null)
                                    timerViewerClose = new DispatcherTimer();
                                timerViewerClose.Interval = TimeSpan.FromMilliseconds(7000);
                                timerViewerClose.IsEnabled = true;
                                timerViewerClose.Tick += new EventHandler(Timer_TickViewerClose);


                                RPCSuiteLog.WriteLogFile("Error in Refresh: " + e.Message.ToString());
                                Thread viewerNoInternet = new Thread(() =>
                                {
                                    DisplayErrorMessageThread("Unable to connect to CalvaBex server. Try again.");
                                });
                                // Each message window runs on a new thread set to STA, which WPF
                                // requires for UI objects.
                                viewerNoInternet.SetApartmentState(ApartmentState.STA);
                                viewerNoInternet.Start();
                                return;
                            }
                        }



                        // The snapshot comes back only when all of these hold: the fetch reported
                        // trouble (noInternet or ParsingFailed), the user is not flagged
                        // NoHostForUser, and all four lists are empty. An empty result with
                        // NoHostForUser true is shown as empty.
                        if ((noInternet == true || ParsingFailed == true) && (NoHostForUser == false) && (CompleteHostList.Count == 0) && (OnlineList.Count == 0) && (InsessionList.Count == 0) && (OfflineList.Count == 0))
                        {
                            if (temp_CompleteHostList.Count != 0)
                            {
                                CompleteHostList.AddRange(temp_CompleteHostList);
                            }

                            if (temp_OnlineList.Count != 0)
                            {
                                OnlineList.AddRange(temp_OnlineList);
                            }

                            if (temp_InsessionList.Count != 0)
                            {
                                InsessionList.AddRange(temp_InsessionList);
                            }

                            if (temp_OfflineList.Count != 0)
                            {
                                OfflineList.AddRange(temp_OfflineList);
                            }
                        }

                        // Detaches the view from its current source before the grouped collection
                        // is rebuilt below.
                        HostListView.ItemsSource = null;


                        if (App.IsUser)
                        {
                            // For free users, dropdown host rows with MachineStatus 1 are labelled
                            // Online, and the row for this computer hides its state. ToList is
                            // needed because ForEach is a List method.
                            if (IsFreeUser() == true)
                            {
                                CompleteHostList.Where(x => x.ArrowIcon == "/Resources/ExpandCollapseIcon/computer-dropdown.png").ToList().ForEach(x =>
                                {
                                    if (x.MachineStatus == 1)
                                    {
                                        x.DisplayState = "Online";
                                    }
                                });

                                CompleteHostList.Where(x => x.ArrowIcon == "/Resources/ExpandCollapseIcon/computer-dropdown.png").ToList().ForEach(x =>
                                {
                                    if (x.ConnectionStatus == "You’re on this computer!")
                                    {
                                        x.ShowState = Visibility.Collapsed;
                                    }
                                });
                            }
                        }
                        // The list is shown and the empty-list and setup prompts hidden first; the
                        // CalvaBex branch below may show the prompts again.
                        HostListView.Visibility = Visibility.Visible;
                        EmptyList.Visibility = Visibility.Collapsed;
                        SetupUAccessForNoHost.Visibility = Visibility.Collapsed;
                        SetupUAccessForNoHostGroup.Visibility = Visibility.Collapsed;

                        // With no search text, the grouped list is rebuilt for the filter in the
                        // List setting; with search text, UpdateOptimizedSerachList is used
                        // instead.
                        if (string.IsNullOrEmpty(Searchtext.ToLower()))
                        {
                            // List setting 0 shows all hosts (filter ""), 1 online ("1"), 2 in
                            // session ("2") and 3 offline ("0"). Any other value leaves
                            // Ent_ObsColGrpHostListData unchanged and shows no heading. Each
                            // branch starts an STA thread for DisplayUIThread with the matching
                            // heading.
                            if (ini.Read("List", "General Settings") == "0")
                            {
                                Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext, "");
                                Thread viewerAllHost = new Thread(() =>
                                {
                                    DisplayUIThread("Always-ON Remote Access");
                                });
                                viewerAllHost.SetApartmentState(ApartmentState.STA);
                                viewerAllHost.Start();
                            }
                            else if (ini.Read("List", "General Settings") == "1")
                            {

                                Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext, "1");
                                Thread viewerOnlineHost = new Thread(() =>
                                {
                                    DisplayUIThread("Online Computers");
                                });
                                viewerOnlineHost.SetApartmentState(ApartmentState.STA);
                                viewerOnlineHost.Start();
                            }
                            else if (ini.Read("List", "General Settings") == "2")
                            {

                                Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext, "2");

                                Thread viewerInsession = new Thread(() =>
                                {
                                    DisplayUIThread("In Session Computers");
                                });
                                viewerInsession.SetApartmentState(ApartmentState.STA);
                                viewerInsession.Start();
                            }
                            else if (ini.Read("List", "General Settings") == "3")
                            {


                                // Setting 3 maps to filter "0", not "3".
                                Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext, "0");

                                Thread viewerOfflineHost = new Thread(() =>
                                {
                                    DisplayUIThread("Offline Computers");
                                });
                                viewerOfflineHost.SetApartmentState(ApartmentState.STA);
                                viewerOfflineHost.Start();
                            }

                            // Only for CalvaBex: any host or any group hides the setup prompts;
                            // with neither, the prompts may be shown. Other products keep them
                            // hidden.
                            if (App.ProductName == "CalvaBex")
                            {

                                // Counts groups, not hosts; either count being non-zero is enough
                                // to hide the prompts.
                                int groupHostCount = 0;

                                groupHostCount = GroupNamesList.Count;

                                if (CompleteHostList.Count > 0 || groupHostCount > 0)
                                {
                                    System.Windows.Application.Current?.Dispatcher.Invoke(new System.Action(() => {
                                        SetupUAccessForNoHost.Visibility = Visibility.Collapsed;
                                        SetupUAccessForNoHostGroup.Visibility = Visibility.Collapsed;
                                    }));
                                }
                                else
                                {

                                    // The prompts appear only when AccountStatus is not "S", the
                                    // FreeTrailDays value in the ini section named after the user
                                    // is not "0", and the user is a user or super admin.
                                    System.Windows.Application.Current?.Dispatcher.Invoke(new System.Action(() =>
                                    {
                                        string accStatus = string.Empty;
                                        accStatus = ini.Read("AccountStatus", "General Settings");
                                        string val = string.Empty;
                                        val = ini.Read("FreeTrailDays", ini.Read("Username", "DesktopIconClick"));

                                        if (accStatus != "S" || String.IsNullOrEmpty(accStatus))
                                        {
                                            if (val != "0")
                                            {
                                                if (App.IsUser || App.IsSuperAdmin)
                                                {
                                                    SetupUAccessForNoHost.Visibility = Visibility.Visible;
                                                    SetupUAccessForNoHostGroup.Visibility = Visibility.Visible;
                                                }

                                            }
                                        }
                                    }));
                                }
                            }
                            else
                            {
                                SetupUAccessForNoHost.Visibility = Visibility.Collapsed;
                                SetupUAccessForNoHostGroup.Visibility = Visibility.Collapsed;
                            }


                        }
                        else
                        {
                            UpdateOptimizedSerachList();
                        }

                        // Toasts appear only when the Notify setting is "1" and the fetch reported
                        // changes. At most the first two entries are queued.
                        if (ChangeList.Count > 0 && ini.Read("Notify", "General Settings") == "1")
                        {

                            // Cleared first so messages left from an earlier refresh are not shown
                            // again.
                            ChangeListQueue.Clear();
                            int count = 0;
                            foreach (KeyValuePair<string, string> entry in ChangeList)
                            {
                                count++;
                                // count reaches 3 on the third entry, so only two messages are
                                // built.
                                if (count > 2)
                                {
                                    break;
                                }
                                String strHostname = string.Empty;
                                // Names longer than 10 characters are cut to 9 plus an ellipsis,
                                // so "WORKSTATION-01" becomes "WORKSTATI...". A name of exactly 10
                                // characters is kept whole.
                                if (entry.Key.Length > 10)
                                {
                                    strHostname = entry.Key.Substring(0, 9) + "...";
                                }
                                else
                                {
                                    strHostname = entry.Key;
                                }

                                // For example "WORKSTATI... is Offline", using the state text the
                                // fetch stored as the value.
                                string strChange = strHostname + " is " + entry.Value;
                                ChangeListQueue.Enqueue(strChange);
                            }


                            // Each message gets its own thread. That thread creates the toast on
                            // the UI thread, waits seven seconds and closes it there. msg is
                            // declared inside the loop, so each thread captures its own text.
                            while (ChangeListQueue.Count > 0)
                            {
                                string msg = ChangeListQueue.Dequeue();
                                new Thread(() =>
                                {
                                    ToastPopUp_New popUp = null;
                                    // These Invoke calls wait until the UI thread is free, so
                                    // toasts appear only after this rebuild delegate has finished.
                                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                                    {
                                        popUp = new ToastPopUp_New("", msg, NotificationType.Information, true, false);
                                        popUp.Show();
                                    }));
                                    Thread.Sleep(7000);
                                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                                    {
                                        popUp.Close();
                                        popUp = null;
                                    }));
                                }).Start();
                                // The short pause between thread starts runs on the UI thread.
                                Thread.Sleep(10);
                            }

                        }
                        // The noInternet field, not the bNoInternet local, decides the offline
                        // message and the seven-second close timer.
                        if (noInternet == true)
                        {
                            Thread viewerNoInternet = new Thread(() =>
                            {
                                DisplayErrorMessageThread("No Internet Connection.");
                            });
                            viewerNoInternet.SetApartmentState(ApartmentState.STA);
                            viewerNoInternet.Start();
                            if (timerViewerClose == null)
                                timerViewerClose = new DispatcherTimer();
                            timerViewerClose.Interval = TimeSpan.FromMilliseconds(7000);
                            timerViewerClose.IsEnabled = true;
                            timerViewerClose.Tick += new EventHandler(Timer_TickViewerClose);
                        }
                    }
                    finally
                    {
                        // Runs on every exit from the try, including the return after a fetch
                        // failure, so the listeners stop skipping changes and the application-wide
                        // wait cursor is cleared.
                        preventDoubleRefresh = false;
                        System.Windows.Input.Mouse.OverrideCursor = null;
                    }
                    // Also resets the window's own cursor; this step is skipped after the
                    // fetch-failure return.
                    this.Cursor = System.Windows.Input.Cursors.Arrow;
                }));
            }
        }
        #endregion

        #endregion
    }
}
