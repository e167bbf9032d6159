/*
 * Starts a remote connection to a computer chosen in the host list and reacts to the status
 * reports the viewer sends back. A click on a row's connect button checks the account and trial
 * values in the settings file. ConnectFunction then loads stored keys and Windows credentials
 * through VerifyStoredCred, prompts through EnterHostKey when needed, validates the key, writes
 * the host's proxies and OS to the settings file and calls ConnectToSelectedHost. A computer can
 * have two row objects: the clicked one and the one with the same MachineID in its own group,
 * which may be the same object, and every visual change is applied to both. Viewer reports arrive
 * through GetPipeData on any thread and are moved to the UI thread. BlockTime turns a block length
 * in seconds into a message and a stored retry time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;


using System.Web.Script.Serialization;

using System.Management;
using System.Net.Sockets;
using System.Security.Cryptography;

using System.Configuration;

using System.ServiceProcess;
using System.Windows.Controls.Ribbon;
using System.IO.MemoryMappedFiles;

using ObriTo.Common;
using System.Printing;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;

using System.Reflection;
using System.Resources;

namespace ObriTo
{
    /// <summary>
    /// Interaction logic for CalvaBexSuit.xaml
    /// </summary>
    public partial class CalvaBexSuit : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Runs on the UI thread for a row's connect button. Unless AccountStatus reads "S" or the
        /// user's FreeTrailDays value reads "0", it clears every row's action buttons and then
        /// connects the row bound to the clicked element; otherwise it shows the upgrade dialog.
        /// ConnectFunction repeats both checks itself, so the gate here mainly decides whether the
        /// row state is reset first.
        /// </summary>
        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            string accountstatus = string.Empty;
            accountstatus = ini.Read("AccountStatus", "General Settings");
            string fTrailDays = string.Empty;
            // FreeTrailDays is kept per user: the section name is the Username value stored under
            // DesktopIconClick, so the value read follows whichever user name is saved there.
            fTrailDays = ini.Read("FreeTrailDays", ini.Read("Username", "DesktopIconClick"));
            if (accountstatus != "S" ||( string.IsNullOrEmpty(accountstatus)))
            {
                if (fTrailDays != "0")
                {
                    GroupListDataModel heldItem = null;
                    // The row comes from the DataContext of the element that raised the click. It
                    // is null when that context is not a GroupListDataModel, and the null check
                    // below then skips the connect. An OriginalSource that is not a
                    // FrameworkElement makes this line throw.
                    heldItem = (e.OriginalSource as FrameworkElement).DataContext as GroupListDataModel;
                    // Everything inside the lock, including the modal dialogs and the whole
                    // ConnectFunction call, runs while holding _ConnectlockObject, so other code
                    // that takes the same lock waits until the connect attempt has finished.
                    lock (_ConnectlockObject)
                    {
                        // ToList copies each collection before iterating, so the loops walk
                        // snapshots; every child row in every group loses its action buttons,
                        // rename grid and selection before one row is connected.
                        Ent_ObsColGrpHostListData.ToList().ForEach(x =>
                        {
                            x.Children.ToList().ForEach(y =>
                            {
                                y.ShowConnectButton = Visibility.Collapsed;
                                y.ShowFTButton = Visibility.Collapsed;
                                y.ContextMenuArrowButton = Visibility.Collapsed;
                                y.ShowKeyButton = Visibility.Collapsed;
                                y.RenameGrid = Visibility.Collapsed;
                                y.IsItemSelected = false;
                            });
                        });

                        // Marking the routed event handled stops it from travelling further up the
                        // element tree.
                        e.Handled = true;

                        // AccountStatus is read again inside the lock, so a value written while
                        // the lock was awaited is still honoured; the "S" case leads to the
                        // upgrade dialog instead of a connect.
                        if (ini.Read("AccountStatus", "General Settings") != "S")
                        {
                            (sender as Button).Style = (Style)this.Resources["ConnectButtonStyle"];
                            OnlineGridExpanded = false;
                            // With a null row nothing is connected, but the cursor is still reset
                            // further down.
                            if (heldItem != null)
                            {
                                heldItem.ShowKeyButton = Visibility.Collapsed;
                                heldItem.ContextMenuArrowButton = Visibility.Collapsed;

                                // A BlockMessage of "1" stops the connect; the suspension text is
                                // shown under the row instead.
                                if (heldItem.BlockMessage != "1")
                                {

                                    try
                                    {
                                        // The audio device check runs on its own STA thread and is
                                        // not joined, so it proceeds alongside ConnectFunction.
                                        // The catch covers only creating and starting the thread,
                                        // not failures inside CheckForAudioDevice.
                                        Thread _audiodeviceThread = new Thread(CheckForAudioDevice);
                                        _audiodeviceThread.SetApartmentState(ApartmentState.STA);
                                        _audiodeviceThread.Start();

                                    }
                                    catch (Exception ex)
                                    {
                                        RPCSuiteLog.WriteLogFile("Exception while checking CheckForAudioDevice - ConnectButtonClick [" + ex.ToString() + "]");

                                    }
                                    RPCSuiteLog.WriteLogFile("Going to connect machine [" + heldItem.MachineName + "]");


                                    // ConnectFunction runs synchronously, including any key
                                    // prompt, so the clearing below acts on the credentials it
                                    // just used.
                                    ConnectFunction(heldItem);
                                    // Unless RememberKey is "1", the key loaded or typed for this
                                    // attempt is dropped from the row after use; VerifyStoredCred
                                    // reloads it from the stored descriptions on the next attempt
                                    // when the row's flags allow it.
                                    if (ini.Read("RememberKey", "Advanced Settings") != "1")
                                    {
                                        heldItem.HostKey = "";
                                    }
                                    // Likewise, the Windows user name and password stay on the row
                                    // only when SaveWinCred is "1".
                                    if (ini.Read("SaveWinCred", "Advanced Settings") != "1")
                                    {
                                        heldItem.HostOSUser = "";
                                        heldItem.HostOSPass = "";
                                    }
                                    try
                                    {
                                        // This block opens its own IniFile on RPCSettings.ini
                                        // instead of using the class's ini field; the local name
                                        // hides the field only inside this try.
                                        IniFile ini = new IniFile("RPCSettings.ini");
                                        // The stamp joins year, month, day, hour, minute and
                                        // second as plain numbers with no separators or zero
                                        // padding, so its length varies from one click to another.
                                        string timestamp = System.DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString() + DateTime.Now.Day.ToString() + DateTime.Now.Hour.ToString() + DateTime.Now.Minute.ToString() + DateTime.Now.Second.ToString();
                                        string userName = ini.Read("Username", "DesktopIconClick");
                                        // The click time is written under the section named by the
                                        // current Username value. Any failure here is ignored, so
                                        // it cannot affect the connect that has already run.
                                        ini.Write("ConnectButtonClickTime", timestamp, userName);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                                else
                                {
                                    heldItem.ShowErrorHostKey = System.Windows.Visibility.Visible;
                                    heldItem.ErrorHostKey = "Your account has been suspended. Contact Admin.";

                                }
                            }

                            // The cursor goes back to the arrow on this path whether or not a
                            // connect was attempted, undoing the wait cursor that ConnectFunction
                            // leaves set.
                            Mouse.OverrideCursor = Cursors.Arrow;
                        }
                        else
                        {
                            // While bPopupOpned is true the upgrade dialog is suppressed, so
                            // nothing is shown.
                            if (!bPopupOpned)
                            {
                                UpgradeBox upgrade =
                                new UpgradeBox(this)
                                {
                                    Owner = this,
                                    WindowStartupLocation =
                                        WindowStartupLocation.CenterOwner
                                };

                                // The owner window is dimmed to 30% opacity while the modal dialog
                                // is open and restored to full opacity after ShowDialog returns.
                                this.Opacity = .3;
                                upgrade.ShowDialog();
                                upgrade.Opacity = 1;
                                this.Opacity = 1;




                            }

                        }
                    }
                    e.Handled = true;
                    try
                    {
                        // Re-enables the row's connect button after the attempt; when heldItem is
                        // null, the NullReferenceException is caught and ignored.
                        heldItem.ConnectButtonEnable = true;
                    }
                    catch (Exception ex)
                    {
                    }
                }
                else
                {
                    // Reached when the user's FreeTrailDays value reads "0": no row is touched,
                    // and only the upgrade dialog can appear.
                    if (!bPopupOpned)
                    {
                        UpgradeBox upgrade =
                        new UpgradeBox(this)
                        {
                            Owner = this,
                            WindowStartupLocation =
                                WindowStartupLocation.CenterOwner
                        };

                        this.Opacity = .3;
                        upgrade.ShowDialog();
                        upgrade.Opacity = 1;
                        this.Opacity = 1;
                    }
                }
            }
            else
            {
                // Reached when AccountStatus reads "S"; again, only the upgrade dialog, gated by
                // bPopupOpned.
                if (!bPopupOpned)
                {
                    UpgradeBox upgrade =
                    new UpgradeBox(this)
                    {
                        Owner = this,
                        WindowStartupLocation =
                            WindowStartupLocation.CenterOwner
                    };

                    this.Opacity = .3;
                    upgrade.ShowDialog();
                    upgrade.Opacity = 1;
                    this.Opacity = 1;




                }
            }
        }
        /// <summary>
        /// Shows the PromptForHostKey dialog modally and returns a four-element array: index 0
        /// holds the key, 1 the Windows user, 2 the Windows password, and 3 the text "true" when
        /// the dialog was accepted. On cancel, indexes 0 to 2 stay null, index 3 stays "false" and
        /// exit becomes true. showPKUI and the OS number, as text, are passed straight to the
        /// dialog.
        /// </summary>
        public string[] EnterHostKey(
          string HostDesc,
          string error,
          ref bool exit, string showPKUI, int hostOS1)
        {
            exit = false;
            string[] hostCred = new string[4];

            string strHostOS1 = hostOS1.ToString();
            PromptForHostKey promptKeyUI =
           new PromptForHostKey(HostDesc, error, showPKUI, strHostOS1);


            if (this == null)
            {
                promptKeyUI.WindowStartupLocation =
                    WindowStartupLocation.CenterScreen;
            }
            else if (this.WindowState
                == System.Windows.WindowState.Minimized)
            {
                // When this window is minimized, the prompt is centred on the screen instead of on
                // the owner, but it is still owned and the owner is still dimmed.
                promptKeyUI.WindowStartupLocation =
                    WindowStartupLocation.CenterScreen;
                promptKeyUI.Owner = this;
                this.Opacity = .3;
            }
            else
            {
                promptKeyUI.Owner = this;
                promptKeyUI.WindowStartupLocation =
                    WindowStartupLocation.CenterOwner;
                this.Opacity = .3;
            }
            // The prompt gets no taskbar button of its own.
            promptKeyUI.ShowInTaskbar = false;
            hostCred[3] = "false";
            // ShowDialog blocks until the prompt closes; Value turns its nullable result into the
            // bool that chooses between reading the answers and reporting a cancel.
            if (promptKeyUI.ShowDialog().Value)
            {
                hostCred[0] = promptKeyUI.NewHostKey;
                hostCred[1] = promptKeyUI.NewWinUser;
                hostCred[2] = promptKeyUI.NewWinPass;
                hostCred[3] = "true";
            }
            else
            {
                exit = true;
            }

            // Both outcomes reset the cursor and restore full opacity before the array is
            // returned.
            Mouse.OverrideCursor = Cursors.Arrow;

            if (this != null)
            {
                this.Opacity = 1;
            }
            return hostCred;
        }

        /// <summary>
        /// Shows the PersonalKey dialog for the given type and host. It returns the key entered, or
        /// an empty string with exit set to true when the dialog is cancelled. Placement follows
        /// parent: centred on the screen when parent is null or minimized, centred on the owner
        /// otherwise. This window, not parent, is the one dimmed and restored.
        /// </summary>
        public string ChangePersonalKey(
           Window parent,
           string HostDesc,
           int type,
           ref bool exit)
        {
            exit = false;
            string newKey = string.Empty;
            PersonalKey promtKeyUI =
                new PersonalKey(type, HostDesc);
            if (parent == null)
            {
                promtKeyUI.WindowStartupLocation =
                    WindowStartupLocation.CenterScreen;
                // With a null parent, assigning Owner leaves the dialog without an owner.
                promtKeyUI.Owner = parent;
                this.Opacity = .3;
            }
            else if (parent.WindowState
                == System.Windows.WindowState.Minimized)
            {
                promtKeyUI.WindowStartupLocation =
                    WindowStartupLocation.CenterScreen;
                promtKeyUI.Owner = parent;
                this.Opacity = .3;
            }
            else
            {
                promtKeyUI.Owner = parent;
                promtKeyUI.WindowStartupLocation =
                    WindowStartupLocation.CenterOwner;
                this.Opacity = .3;
            }
            if (promtKeyUI.ShowDialog().Value)
            {
                newKey = promtKeyUI.NewHostKey;
            }
            else
            {
                exit = true;
            }
            Mouse.OverrideCursor = Cursors.Arrow;

            if (this != null)
            {
                this.Opacity = 1;
            }
            return newKey;
        }
       
        /// <summary>
        /// Loads the row's stored key and Windows credentials from the host description XML into
        /// heldItem, following the row's permission flags. The dictionary holds the key under the
        /// machine name and the credentials under the machine name with "OSUser" or "OSPass"
        /// appended. For a machine named PC1 the lookups are "PC1", "PC1OSUser" and "PC1OSPass".
        /// ConnectFunction calls it at the start of every pass of its retry loop.
        /// </summary>
        private void VerifyStoredCred(GroupListDataModel heldItem)
        {
            if (heldItem != null)
            {

                string MachineName = heldItem.MachineName;
                Dictionary<string, string> dictHostDescriptionCollection =
                                    new Dictionary<string, string>();
                // The out parameter receives the whole stored collection; nothing is filtered per
                // machine until the lookups below.
                CommonUtilityFunctions.ReadHostDescriptionsXML(out dictHostDescriptionCollection);
                // RememberKey defaults to "0" when it has not been set yet, before the stored
                // values are looked at.
                if (string.IsNullOrEmpty(ini.Read("RememberKey", "Advanced Settings")))
                    ini.Write("RememberKey", "0", "Advanced Settings");

                // When no descriptions are stored at all, every credential on the row is cleared,
                // including ones typed earlier, and the permission flags are not consulted.
                if (dictHostDescriptionCollection.Count == 0)
                {
                    heldItem.HostKey = String.Empty;
                    heldItem.HostOSUser = String.Empty;
                    heldItem.HostOSPass = String.Empty;
                    return;
                }
                // The key is reloaded only for rows that allow a changed key, or for any
                // App.IsUser session. In that case the row's current key is discarded first, so a
                // missing or empty stored entry leaves it empty. Other rows keep whatever key they
                // already hold.
                if (heldItem.AllowPasswordChange == "1" || App.IsUser)
                {
                    string str = String.Empty;

                    heldItem.HostKey = String.Empty;
                    if (dictHostDescriptionCollection.Count > 0)
                    {
                        dictHostDescriptionCollection.TryGetValue(
                                            MachineName,
                                            out str);

                        if (!String.IsNullOrEmpty(str))
                        {
                            heldItem.HostKey = str;
                        }
                    }
                }

                // Stored Windows credentials overwrite the row only when an entry is found and is
                // non-empty; a missing entry leaves the current value in place.
                if (heldItem.AllowWindowsLogin == "1")
                {
                    string str1 = String.Empty;
                    string str2 = String.Empty;
                    string user = MachineName + "OSUser";
                    string pass = MachineName + "OSPass";
                    if (dictHostDescriptionCollection.Count > 0)
                    {
                        dictHostDescriptionCollection.TryGetValue(
                                            user,
                                            out str1);
                        if (!String.IsNullOrEmpty(str1))
                        {
                            heldItem.HostOSUser = str1;
                        }
                        dictHostDescriptionCollection.TryGetValue(
                                            pass,
                                            out str2);
                        if (!String.IsNullOrEmpty(str2))
                        {
                            heldItem.HostOSPass = str2;
                        }
                    }
                }

                // Rows without Windows login permission never keep credentials, whether stored or
                // typed.
                if (heldItem.AllowWindowsLogin != "1")
                {
                    heldItem.HostOSUser = String.Empty;
                    heldItem.HostOSPass = String.Empty;
                }
            }
        }

        
        /// <summary>
        /// Performs one connect attempt for a row. It checks account state, finds the row's twin in
        /// its own group, resolves the key and Windows credentials (prompting if needed) and
        /// validates the key. It then writes proxy and OS settings for the host, calls
        /// ConnectToSelectedHost and gives both rows the connected or reset look. It runs on the
        /// calling thread, which is the UI thread when reached from ConnectButton_Click, so the
        /// prompts and the one-second sleep block the window.
        /// </summary>
        private void ConnectFunction(
            GroupListDataModel heldItem)
        {
            string accountstatus = string.Empty;
            accountstatus = ini.Read("AccountStatus", "General Settings");

            string fTrailDays = string.Empty;
            fTrailDays = ini.Read("FreeTrailDays", ini.Read("Username", "DesktopIconClick"));
            if (accountstatus != "S" || (string.IsNullOrEmpty(accountstatus)))
            {
                if (fTrailDays != "0")
                {
                    GroupListDataModel _parentHeldItem = null;

                    GroupListDataModel _SubheldItem = null;
                    try
                    {
                        // The twin is the child with the same MachineID in the first group that is
                        // not "Recently Accessed" and whose Groupinfonumber equals group_info
                        // converted to a long; it may be heldItem itself. A group_info that does
                        // not convert throws, the empty catch swallows it, and _SubheldItem stays
                        // null, so only heldItem is updated.
                        _parentHeldItem = Ent_ObsColGrpHostListData.FirstOrDefault(x => (x.group_name != "Recently Accessed") && (x.Groupinfonumber == Convert.ToInt64(heldItem.group_info)));
                        if (_parentHeldItem != null)
                        {
                            _SubheldItem = _parentHeldItem != null ? _parentHeldItem.Children.ToList().FirstOrDefault(x => x.MachineID == heldItem.MachineID) : null;
                            if (_SubheldItem != null)
                            {
                                // Copies the arrow state from heldItem so both rows start from the
                                // same icon before the connect look is applied.
                                _SubheldItem.ArrowIcon = heldItem.ArrowIcon;
                                _SubheldItem.ShowArrowIcon = heldItem.ShowArrowIcon;
                            }

                        }
                    }
                    catch (Exception ex)
                    {


                    }
                     OnlineGridExpanded = false;

                

                    try
                    {
                        updatingConnectionStatus = true;

                        // A previous error is cleared from both rows before the new attempt.
                        // ErrorHostKey must not be null here; otherwise the Trim throws into the
                        // outer catch and the attempt ends after logging.
                        if (heldItem.ErrorHostKey.Trim() != "")
                        {
                            heldItem.ErrorHostKey = "";
                            heldItem.ConnectMachineNameMargiin = new Thickness(30, -30, 0, 10);
                            heldItem.ShowErrorHostKey = Visibility.Collapsed;
                            if (_SubheldItem != null)
                            {
                                _SubheldItem.ErrorHostKey = "";
                                _SubheldItem.ConnectMachineNameMargiin = new Thickness(30, -30, 0, 10);
                                _SubheldItem.ShowErrorHostKey = Visibility.Collapsed;
                            }
                        }

                        heldItem.ShowConnectionStatus = Visibility.Collapsed;
                        if (_SubheldItem != null)
                        {
                            _SubheldItem.ShowConnectionStatus = Visibility.Collapsed;
                        }
                        bool skiped = false;
                        bool keyChanged = false;
                        // The loop runs at most twice. The first pass breaks or returns, except
                        // when a key that was not typed in a prompt fails the length check:
                        // keyChanged is then set and the loop repeats once, so stored values are
                        // reloaded and a prompt can appear.
                        while (true)
                        {
                            VerifyStoredCred(heldItem);
                            // A prompt is considered when the session is App.IsUser, when the row
                            // allows a changed key but holds none, or when it allows Windows login
                            // but has neither user name nor password. Three mutually exclusive
                            // cases below pick the mode passed as showPKUI; if none matches, no
                            // dialog appears and the current values are used.
                            if (App.IsUser ||
                                ((heldItem.AllowPasswordChange == "1") &&
                                (heldItem.HostKey == null ||
                                heldItem.HostKey.Trim() == ""))
                                || (heldItem.AllowWindowsLogin == "1" &&
                                String.IsNullOrEmpty(heldItem.HostOSUser) &&
                                String.IsNullOrEmpty(heldItem.HostOSPass)))
                            {
                                RPCSuiteLog.WriteLogFile("User / Super Admin, Set the personal key, asking personal key for connect");
                                Mouse.OverrideCursor = Cursors.Arrow;
                                // bConnectClick is raised while a prompt may be open and is
                                // lowered only on the cancel path below.
                                bConnectClick = true;
                                string[] outputKeys = new string[4];


                                // Mode "2" applies when there is no key, a changed key is allowed
                                // (or App.IsUser), Windows login is allowed and no credentials are
                                // stored, so both the key and the credentials are missing.
                                if (String.IsNullOrEmpty(heldItem.HostKey) &&
                                  (((heldItem.AllowPasswordChange == "1") ||
                                  App.IsUser) &&
                                  (heldItem.AllowWindowsLogin == "1" &&
                                  String.IsNullOrEmpty(heldItem.HostOSUser)
                                  && String.IsNullOrEmpty(heldItem.HostOSPass))))
                                {
                                    keyChanged = true;
                                    string Key = "2";
                                    outputKeys =
                                        EnterHostKey(heldItem.MachineName,
                                        "", ref skiped, Key, heldItem.MachineOS);
                                    if (outputKeys[3] == "true")
                                    {
                                        heldItem.HostKey = outputKeys[0];
                                        heldItem.HostOSUser = outputKeys[1];
                                        heldItem.HostOSPass = outputKeys[2];
                                    }
                                }
                                else if (String.IsNullOrEmpty(heldItem.HostKey) &&
                                (((heldItem.AllowPasswordChange == "1") || App.IsUser)
                                && (String.IsNullOrEmpty(heldItem.HostOSUser)
                                && String.IsNullOrEmpty(heldItem.HostOSPass))))
                                {
                                    // Mode "1" applies when there is no key, a changed key is
                                    // allowed (or App.IsUser) and both credentials are empty. It
                                    // is reached only when Windows login is not allowed, because a
                                    // row that allows it with empty credentials already matched
                                    // mode "2".
                                    keyChanged = true;
                                    string Key = "1";
                                    outputKeys =
                                        EnterHostKey(heldItem.MachineName,
                                        "", ref skiped, Key, heldItem.MachineOS);
                                    if (outputKeys[3] == "true")
                                    {
                                        heldItem.HostKey = outputKeys[0];
                                        heldItem.HostOSUser = outputKeys[1];
                                        heldItem.HostOSPass = outputKeys[2];
                                    }
                                }
                                else if (!App.IsUser && (heldItem.AllowPasswordChange == "0" ||string.IsNullOrEmpty(heldItem.AllowPasswordChange)))
                                {
                                    // Mode "0" applies to rows that may not change the key,
                                    // outside App.IsUser. The key is blanked first, and a prompt
                                    // appears only when Windows login is allowed and no
                                    // credentials are stored. With AllowPasswordChange "0", the
                                    // default key below replaces whatever key the dialog returns.
                                    heldItem.HostKey = string.Empty;
                                    if ((String.IsNullOrEmpty(heldItem.HostOSUser) &&
                                        String.IsNullOrEmpty(heldItem.HostOSPass))
                                        && heldItem.AllowWindowsLogin == "1" && String.IsNullOrEmpty(heldItem.HostKey))
                                    {
                                        keyChanged = true;
                                        string Key = "0";
                                        outputKeys =
                                            EnterHostKey(heldItem.MachineName,
                                            "", ref skiped, Key, heldItem.MachineOS);
                                        if (outputKeys[3] == "true")
                                        {
                                            heldItem.HostKey = outputKeys[0];
                                            heldItem.HostOSUser = outputKeys[1];
                                            heldItem.HostOSPass = outputKeys[2];
                                        }
                                    }
                                }
                            }

                            // The wait cursor is set before the cancel check, and the cancel path
                            // returns without resetting it; ConnectButton_Click restores the arrow
                            // afterwards.
                            Mouse.OverrideCursor = Cursors.Wait;

                            // skiped is set only by a cancelled EnterHostKey; the attempt ends
                            // without writing settings or changing the row's connection look.
                            if (skiped)
                            {
                                if (!App.IsUser && heldItem.AllowPasswordChange != "1")
                                {
                                    heldItem.ShowKeyButton = Visibility.Collapsed;
                                    if (_SubheldItem != null)
                                    {
                                        _SubheldItem.ShowKeyButton = Visibility.Collapsed;
                                    }
                                }
                                bConnectClick = false;
                                return;
                            }

                            // Default key rule: an empty or whitespace key, or any key on a row
                            // with AllowPasswordChange "0" outside App.IsUser, becomes "0000",
                            // which is 4 characters long and so passes the length check.
                            if (heldItem.HostKey == null || heldItem.HostKey.Trim() == ""
                            || (!App.IsUser && heldItem.AllowPasswordChange == "0"))
                            {
                                heldItem.HostKey = "0000";
                                RPCSuiteLog.WriteLogFile("Setting default key");
                            }

                            // Keys must be 2 to 15 characters long, so a 1-character or a
                            // 16-character key fails. On failure, the stored entry for the machine
                            // is rewritten with an empty key and empty credentials.
                            if (heldItem.HostKey.Length > 15 || heldItem.HostKey.Length < 2)
                            {
                                heldItem.ErrorHostKey = "Enter a valid key";
                                heldItem.ShowErrorHostKey = Visibility.Visible;
                                CommonUtilityFunctions.AddToHostDescriptionXML(heldItem.MachineName, "", "", "");

                                // If a prompt was already shown, or this is the repeat pass, the
                                // attempt ends with the error on both rows. Otherwise the error is
                                // on heldItem only while the loop goes round again.
                                if (keyChanged)
                                {
                                    if (_SubheldItem != null)
                                    {
                                        _SubheldItem.ErrorHostKey = "Enter a valid key";
                                        _SubheldItem.ShowErrorHostKey = Visibility.Visible;
                                    }
                                    return;
                                }
                                else
                                {
                                    keyChanged = true;
                                    continue;
                                }
                            }
                            else
                            {
                                // With a valid key, both rows switch to the connecting look before
                                // the connect call: close icon, tinted 32-pixel row, blue
                                // "Connecting..." status, animation on, text box and buttons
                                // hidden, and close-viewer disabled.
                                heldItem.ArrowIcon =
                                    "/Resources/hostlist_closeicon.png";
                                heldItem.ShowArrowIcon = Visibility.Visible;
                                heldItem.CloseViewerButtonEnable = false;
                                heldItem.GridBgColour = "#F0F6FA";
                                heldItem.GridHeight = 32;
                                heldItem.ConnectMachineNameMargiin =
                                    new Thickness(30, -30, 0, 10);
                                heldItem.ErrorHostKey = string.Empty;
                                heldItem.MachineNameMargin =
                                    new Thickness(64, -20, 0, 0);
                                heldItem.ConnectionStatusColor = Blue;
                                heldItem.ShowConnectionStatus = Visibility.Visible;
                                heldItem.ConnectionStatus = "Connecting...";
                                heldItem.ShowTextBox = Visibility.Collapsed;
                                heldItem.ShowConnectButton = Visibility.Collapsed;
                                heldItem.ShowFTButton = Visibility.Collapsed;
                                // For MachineOS 6 the ShowFTButton value is Hidden instead of
                                // Collapsed; in WPF, Hidden keeps the element's layout space while
                                // still not drawing it.
                                if (heldItem.MachineOS == 6)
                                {
                                    heldItem.ShowFTButton = Visibility.Hidden;
                                }
                                heldItem.ShowAnimation = Visibility.Visible;

                                if (_SubheldItem != null)
                                {
                                    _SubheldItem.ArrowIcon =
                               "/Resources/hostlist_closeicon.png";
                                    _SubheldItem.ShowArrowIcon = Visibility.Visible;
                                    _SubheldItem.CloseViewerButtonEnable = false;
                                    _SubheldItem.GridBgColour = "#F0F6FA";
                                    _SubheldItem.GridHeight = 32;
                                    _SubheldItem.ConnectMachineNameMargiin =
                                        new Thickness(30, -30, 0, 10);
                                    _SubheldItem.ErrorHostKey = string.Empty;
                                    _SubheldItem.MachineNameMargin =
                                        new Thickness(64, -20, 0, 0);
                                    _SubheldItem.ConnectionStatusColor = Blue;
                                    _SubheldItem.ShowConnectionStatus = Visibility.Visible;
                                    _SubheldItem.ConnectionStatus = "Connecting...";
                                    _SubheldItem.ShowTextBox = Visibility.Collapsed;
                                    _SubheldItem.ShowConnectButton = Visibility.Collapsed;
                                    _SubheldItem.ShowFTButton = Visibility.Collapsed;
                                    if (_SubheldItem.MachineOS == 6)
                                    {
                                        _SubheldItem.ShowFTButton = Visibility.Hidden;
                                    }
                                    _SubheldItem.ShowAnimation = Visibility.Visible;
                                }

                                string strBestProxy = "";
                                string strSecBestProxy = "";

                                // HostProxyAddress is split on commas, and a null value throws
                                // into the outer catch. Each entry is written as HostBestProxy1,
                                // HostBestProxy2 and so on under the machine name, followed by the
                                // count: "p1,p2" gives HostBestProxy1 "p1", HostBestProxy2 "p2"
                                // and HostBestProxyCount "2". Entries are written untrimmed on
                                // this path.
                                string[] hostproxies;

                                //for multiple proxies for a host comma seperated.-START
                                hostproxies = heldItem.HostProxyAddress.Split(',');

                                if (hostproxies.Length != 0)
                                {
                                    try
                                    {
                                        for (int i = 1; i <= hostproxies.Length; i++)
                                        {

                                            ini.Write("HostBestProxy" + i,
                                                hostproxies[i - 1],
                                                heldItem.MachineName);
                                        }
                                        ini.Write("HostBestProxyCount",
                                              (hostproxies.Length).ToString(),
                                              heldItem.MachineName);
                                    }
                                    catch (Exception ex)
                                    {

                                        // If any of those writes throws, only the first two
                                        // entries are written, trimmed, as HostBestProxy and
                                        // HostSecondBestProxy; the second is empty when there is
                                        // one entry. Numbered keys already written before the
                                        // failure remain.
                                        RPCSuiteLog.WriteLogFile("Exception while writing best proxies in ini file, so we are going to old method. [" + ex.ToString() + "]");
                                        //for old method-START
                                        strBestProxy = hostproxies[0].Trim();
                                        if (hostproxies.Length > 1)
                                        {
                                            strSecBestProxy = hostproxies[1].Trim();
                                        }
                                        ini.Write("HostBestProxy",
                                                strBestProxy,
                                                heldItem.MachineName);
                                        ini.Write("HostSecondBestProxy",
                                                strSecBestProxy,
                                                heldItem.MachineName);
                                        //for old method-END
                                    }
                                }
                                //for multiple proxies for a host comma seperated.-END

                                ini.Write("HostOS",
                                    heldItem.MachineOS.ToString(),
                                    heldItem.MachineName);

                                // ConnectToSelectedHost decides the outcome. On true, both rows
                                // keep the connecting look with close-viewer enabled; on false,
                                // they return to the idle look.
                                if (ConnectToSelectedHost(heldItem))
                                {
                                    // FTOSCred Valid in General Settings is reset to "0" after
                                    // every successful start.
                                    ini.Write("FTOSCred Valid", "0", "General Settings");
                                    heldItem.CloseViewerButtonEnable = true;
                                    heldItem.ConnectButtonEnable = false;
                                    // The connect button is disabled and the UI thread sleeps for
                                    // one second before re-enabling it; the twin row is toggled
                                    // with no pause in between.
                                    Thread.Sleep(1000);
                                    heldItem.ConnectButtonEnable = true;
                                    if (_SubheldItem != null)
                                    {
                                        _SubheldItem.CloseViewerButtonEnable = true;
                                        _SubheldItem.ConnectButtonEnable = false;
                                        _SubheldItem.ConnectButtonEnable = true;
                                    }
                                }
                                else
                                {

                                    // On failure both rows go back to the idle look: dropdown icon
                                    // hidden, white 32-pixel row, no status text, no animation,
                                    // and close-viewer enabled again.
                                    heldItem.ShowAnimation = Visibility.Collapsed;
                                    heldItem.CloseViewerButtonEnable = true;
                                    heldItem.ArrowIcon =
                                    "/Resources/ExpandCollapseIcon/computer-dropdown.png"; ;
                                    heldItem.GridBgColour = "#FFFFFF";
                                    heldItem.GridHeight = 32;
                                    heldItem.ErrorHostKey = string.Empty;
                                    heldItem.ConnectMachineNameMargiin =
                                        new Thickness(30, -30, 0, 10);
                                    heldItem.ConnectionStatusColor = Blue;
                                    heldItem.ShowConnectionStatus = Visibility.Collapsed;
                                    heldItem.ConnectionStatus = "";
                                    heldItem.ShowTextBox = Visibility.Collapsed;
                                    heldItem.ShowArrowIcon = Visibility.Collapsed;

                                    if (_SubheldItem != null)
                                    {
                                        _SubheldItem.ShowAnimation =
                                            Visibility.Collapsed;
                                        _SubheldItem.CloseViewerButtonEnable
                                            = true;
                                        _SubheldItem.ArrowIcon =
                                            "/Resources/ExpandCollapseIcon/computer-dropdown.png"; ;
                                        _SubheldItem.GridBgColour = "#FFFFFF";
                                        _SubheldItem.GridHeight = 32;
                                        _SubheldItem.ConnectMachineNameMargiin =
                                            new Thickness(30, -30, 0, 10);
                                        _SubheldItem.ErrorHostKey = string.Empty;
                                        _SubheldItem.ConnectionStatusColor =
                                            Blue;
                                        _SubheldItem.ShowConnectionStatus =
                                            Visibility.Collapsed;
                                        _SubheldItem.ConnectionStatus = "";
                                        _SubheldItem.ShowTextBox =
                                            Visibility.Collapsed;
                                        _SubheldItem.ShowArrowIcon =
                                           Visibility.Collapsed;
                                    }
                                }
                            }
                            break;
                        }

                    }
                    catch (Exception e)
                    {
                        // Any exception in the attempt, such as a null ErrorHostKey or
                        // HostProxyAddress or one thrown by ConnectToSelectedHost, is only logged
                        // with its message; the rows keep whatever state they had reached.
                        RPCSuiteLog.WriteLogFile("Exception: Connect Func: " + e.Message);
                    }
                }
                else
                {
                    // The same upgrade dialog as in ConnectButton_Click, shown here when
                    // FreeTrailDays reads "0" at the time of this call.
                    if (!bPopupOpned)
                    {
                        UpgradeBox upgrade =
                        new UpgradeBox(this)
                        {
                            Owner = this,
                            WindowStartupLocation =
                                WindowStartupLocation.CenterOwner
                        };

                        this.Opacity = .3;
                        upgrade.ShowDialog();
                        upgrade.Opacity = 1;
                        this.Opacity = 1;




                    }

                }
            }
            else
            {
                // Shown here when AccountStatus reads "S" at the time of this call.
                if (!bPopupOpned)
                {
                    UpgradeBox upgrade =
                    new UpgradeBox(this)
                    {
                        Owner = this,
                        WindowStartupLocation =
                            WindowStartupLocation.CenterOwner
                    };

                    this.Opacity = .3;
                    upgrade.ShowDialog();
                    upgrade.Opacity = 1;
                    this.Opacity = 1;

                }

            }
        }

        /// <summary>
        /// Applies a key result for a host from any thread. Dispatcher.Invoke runs the body
        /// synchronously on the UI thread, so the caller waits until the list is updated. Only
        /// OnlineList is searched, and only the first row whose MachineName equals HostDesc is
        /// changed.
        /// </summary>
        private void StoreNewKey(
            string HostDesc,
            string Key)
        {

            this.Dispatcher.Invoke(
                        DispatcherPriority.Normal,
                        (System.Delegate)new System.Windows.Forms.MethodInvoker(() =>
                        {
                            // An empty key puts the matching row into the key-entry state: "Enter
                            // Key" error shown, text box visible, status and animation hidden, and
                            // a pale red background.
                            if (String.IsNullOrEmpty(Key))
                            {
                                bool temp = false;
                                foreach (GroupListDataModel host in
                                   OnlineList)
                                {
                                    if (HostDesc == host.MachineName)
                                    {
                                        host.ArrowIcon =
                                       "/Resources/uparrow.png";
                                        host.ShowArrowIcon = Visibility.Collapsed;
                                        host.GridBgColour = "#FEF4F4";
                                        host.ShowConnectionStatus =
                                            Visibility.Collapsed;
                                        host.ShowTextBox = Visibility.Visible;
                                        host.ShowAnimation = Visibility.Collapsed;

                                        host.ErrorHostKey = "Enter Key";
                                        host.ShowErrorHostKey = Visibility.Visible;
                                        temp = true;
                                        break;
                                    }
                                }

                                // CompleteHostList is rebuilt as online, then in-session, then
                                // offline rows even when no row matched; the view is refreshed
                                // only when one did.
                                CompleteHostList.Clear();
                                CompleteHostList.AddRange(OnlineList);
                                CompleteHostList.AddRange(InsessionList);
                                CompleteHostList.AddRange(OfflineList);
                                if (temp)
                                {
                                    HostListView.Items.Refresh();
                                }
                            }
                            else
                            {
                                // A non-empty key is set on the matching row and saved to the host
                                // description XML with empty Windows credentials; with no match,
                                // nothing is saved or refreshed.
                                bool keysaved = false;
                                foreach (GroupListDataModel host in
                                    OnlineList)
                                {
                                    if (HostDesc == host.MachineName)
                                    {
                                        host.GridBgColour = "#FFFFFF";
                                        host.HostKey = Key;
                                        keysaved = true;
                                        break;
                                    }
                                }
                                if (keysaved == true)
                                {
                                    CommonUtilityFunctions.AddToHostDescriptionXML(
                                        HostDesc, Key, "", "");
                                    HostListView.Items.Refresh();
                                }

                            }
                        }));
        }
        /// <summary>
        /// Builds the "Too many failed attempts" message for a block of secs seconds and, when
        /// HostDescription is given, stores when the host may be tried again. TimeSpan formatting
        /// gives hh:mm:ss below one day, so 125 becomes "Try in 00:02:05s". From one day up the
        /// days come first, so 90000 gives "1.01:00:00".
        /// </summary>
        public string BlockTime(int secs, string HostDescription = "")
        {
            int seconds = 0;
            int minutes = 0;
            int hours = 0;
            string strAllowTime = string.Empty;
            RPCSuiteLog.WriteLogFile("Coreviewer PipeData - BlcokTime in seconds [" + secs +"]");
            try
            {
                strAllowTime = "Too many failed attempts. Try in " +TimeSpan.FromSeconds(secs).ToString()+ "s";

                RPCSuiteLog.WriteLogFile("Coreviewer PipeData - BlcokTime Formate Message [" + strAllowTime + "]");

                if (!string.IsNullOrEmpty(HostDescription))
                {
                    Double connectionAllowTime = Convert.ToDouble(secs);
                    DateTime current = DateTime.Now;
                    DateTime PostponeTime = current.AddSeconds(connectionAllowTime);
                    // The stored value is the local time secs from now, formatted with the current
                    // culture, then a bar, then the message, under ConnectAllowTime with the host
                    // as the last argument.
                    ini.Write("ConnectAllowTime", PostponeTime.ToString()+"|"+ strAllowTime.ToString(), HostDescription);
                }
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception @ BlockTime Parsing [" + ex.ToString() + "]");

                //parsing error. take default
                seconds = secs % 60;
                // The fallback formats the same duration by hand. 3725 gives 1 hour, 2 minutes and
                // 5 seconds, so "01:02:05". Hours are not folded into days, so 90000 gives
                // "25:00:00". The stored write is then attempted again.
                minutes = (secs / 60) % 60;
                hours = secs / 3600;


                strAllowTime = "Too many failed attempts. Try in " + string.Format("{0:D2}:{1:D2}:{2:D2}", hours, minutes, seconds) + "s";
                if (!string.IsNullOrEmpty(HostDescription))
                {
                   

                    Double connectionAllowTime = Convert.ToDouble(secs);
                    DateTime current = DateTime.Now;
                    DateTime PostponeTime = current.AddSeconds(connectionAllowTime);
                    ini.Write("ConnectAllowTime", PostponeTime.ToString()+"|"+ strAllowTime, HostDescription);
                }
            }

            return strAllowTime;
        }
        /// <summary>
        /// Updates the instant-connect panel from a viewer status. The message goes to
        /// ConnectingMsg first. Each recognised status ID then sets ErrorText and returns to
        /// SessionBtn by collapsing StartConnectStack. An unrecognised ID only changes the
        /// connecting text.
        /// </summary>
        private void UpdateConnectingMsg(
            string strStatusID,
            string strMsg,
            string HostDesc)
        {
            try
            {
                ErrorText.Visibility = Visibility.Collapsed;
                ErrorText.Visibility = Visibility.Collapsed;

                // Any message containing "Retrying" is replaced, so retries look like an ordinary
                // connect in progress.
                if (strMsg.Contains("Retrying"))
                {
                    strMsg = "Connecting ...";
                }

                ConnectingMsg.Content = strMsg;

                // Status 1002, or a message containing that number, also clears the typed session
                // ID and the key box and hides the session ID suggestions, without showing an
                // error.
                if (strStatusID.Equals("1002") || strMsg.Contains("1002"))
                {

                    SessionBtn.Visibility = Visibility.Visible;
                    StartConnectStack.Visibility = Visibility.Collapsed;
                    SessionIDEditText = "";
                    HostKeyForInstant.Password = "";
                    SessionIDIntellisense.Visibility = Visibility.Collapsed;

                }
                else if (strStatusID.Equals("1011"))
                {
                    ErrorText.Visibility = Visibility.Collapsed;


                    SessionBtn.Visibility = Visibility.Visible;
                    StartConnectStack.Visibility = Visibility.Collapsed;

                }

                else if (strStatusID.Equals("1021")) //incorrect Key and 2 consecutive entry failed
                {
                    ErrorText.Text = "Too many failed attempts. Try in 2 minutes.";
                    ErrorText.Visibility = Visibility.Visible;


                    SessionBtn.Visibility = Visibility.Visible;
                    StartConnectStack.Visibility = Visibility.Collapsed;

                }
                else if (strStatusID.Equals("1030")) // too many failed attempts
                {

                    try
                    {
                        string Message = string.Empty;
                        if (!string.IsNullOrEmpty(strMsg))
                        {
                            int iBlockTime = 0;
                            try
                            {
                                // For 1030 the message carries the block length in seconds.
                                // BlockTime is called without a host, so nothing is stored. Text
                                // that does not convert to an int throws inside the inner try and
                                // is shown unchanged.
                                iBlockTime = Convert.ToInt32(strMsg);

                                Message = BlockTime(iBlockTime);

                            }
                            catch (Exception)
                            {
                                Message = strMsg;
                            }

                            ErrorText.Text = Message;
                        }
                        else
                        {
                            // An empty message falls back to the fixed two-minute text that 1021
                            // also uses.
                            ErrorText.Text = "Too many failed attempts. Try in 2 minutes.";
                        }

                        
                        ErrorText.Visibility = Visibility.Visible;


                        SessionBtn.Visibility = Visibility.Visible;
                        StartConnectStack.Visibility = Visibility.Collapsed;

                        // When a host is named and RememberKey is "1", its stored key and
                        // credentials are blanked on a separate thread that is not awaited, so the
                        // UI continues at once.
                        if (!string.IsNullOrEmpty(HostDesc))
                        {
                            if (ini.Read("RememberKey", "Advanced Settings") == "1")
                            {
                                new Thread(() =>
                                {
                                    CommonUtilityFunctions.AddToHostDescriptionXML(HostDesc, "", "", "");
                                }).Start();
                            }

                        }
                    }
                    catch (Exception e)
                    {

                        RPCSuiteLog.WriteLogFile("Exception @ 1030 GetPipeData : [" + e.ToString() + "]");
                    }

                }
                else if (strStatusID.Equals("1014")) //wrong key with custom message
                {
                    // 1014 shows the viewer's own text as the error.
                    ErrorText.Text = strMsg;
                    ErrorText.Visibility = Visibility.Visible;


                    SessionBtn.Visibility = Visibility.Visible;
                    StartConnectStack.Visibility = Visibility.Collapsed;
                }
                else if (strStatusID.Equals("1015")) //wrong key. with pipeMsg
                {
                    ErrorText.Text = "Enter a valid key";
                    ErrorText.Visibility = Visibility.Visible;


                    SessionBtn.Visibility = Visibility.Visible;
                    StartConnectStack.Visibility = Visibility.Collapsed;
                }
                else if (strStatusID.Equals("1016") || strStatusID.Equals("1017")) //connection error
                {
                    ErrorText.Text = "Unable to connect. Try again.";
                    ErrorText.Visibility = Visibility.Visible;


                    SessionBtn.Visibility = Visibility.Visible;
                    StartConnectStack.Visibility = Visibility.Collapsed;
                }
                else if (strStatusID.Equals("1018"))
                {
                    // 1018 returns to the session button without setting any error text.
                    SessionBtn.Visibility = Visibility.Visible;

                    StartConnectStack.Visibility = Visibility.Collapsed;
                   
                }
            }
            catch (Exception ex)
            {

                // Exceptions, including those from a null strMsg or strStatusID on their first
                // use, are logged with their message only.
                RPCSuiteLog.WriteLogFile("Exception at update conn msg: " + ex.Message);
            }
        }
        /// <summary>
        /// Passes bestProxy to another process. The value is written under the current Username key
        /// in the "MessageTo Broadcast" section; then the machine-wide named event
        /// Global\RPCMessageToHost is opened or created and signalled.
        /// </summary>
        public void GetPipeDataMessageTo(string statusID, string bestProxy)
        {
            ini.Write(ini.Read("Username", "DesktopIconClick"), bestProxy, "MessageTo Broadcast");
            RPCSuiteLog.WriteLogFile("GetPipeDataMessageTo : [" + bestProxy + "]");
            // The event is manual-reset, so once Set it stays signalled and releases every waiter
            // until it is reset. The write comes before Set, so the value is already in the file
            // when any waiter is released.
            EventWaitHandle isMessageTOSent = new EventWaitHandle(false, EventResetMode.ManualReset, @"Global\RPCMessageToHost");
            isMessageTOSent.Set();
            RPCSuiteLog.WriteLogFile("MessageTo sent event set");
        }
        /// <summary>
        /// Runs whichMethod on a new thread set to STA and blocks the caller through Join until it
        /// ends. TrySetApartmentState returns false instead of throwing if the state cannot be set,
        /// and the method still runs in that case.
        /// </summary>
        protected void Start_STA_Thread(ThreadStart whichMethod) 
        {
            Thread brokerServiceThread = new Thread(whichMethod);
            brokerServiceThread.TrySetApartmentState(ApartmentState.STA);
            brokerServiceThread.Start();
            brokerServiceThread.Join();

        }

        /// <summary>
        /// A status report from a viewer. A report for an instant connect (partner ID, or no
        /// host while the instant connect is pending) goes to UpdateConnectingMsg; a report for
        /// a listed computer updates that computer's rows. left/top are the viewer window's
        /// position; the suite has no use for them.
        /// </summary>
        public void GetPipeData(string statusID, string HostDesc, string Msg, int left, int top)
        {
            // The report is logged on the calling thread before its handling is queued.
            RPCSuiteLog.WriteLogFile("Coreviewer PipeData [" + statusID + "] host [" + HostDesc + "] message [" + Msg + "] at [" + left + "," + top + "]");
            // BeginInvoke queues the handling on the UI thread and returns at once, so the caller
            // never waits for the window; reports at the same priority are handled in the order
            // they were queued.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    // Null inputs become empty strings, so the string checks below and in
                    // UpdateConnectingMsg do not throw on them.
                    statusID = statusID ?? string.Empty;
                    Msg = Msg ?? string.Empty;
                    HostDesc = HostDesc ?? string.Empty;
                    // The latest host and message are stored in Pipe_HostDesc and Pipe_Message
                    // before routing, so they change with every report, including ones that match
                    // no row.
                    Pipe_HostDesc = HostDesc;
                    Pipe_Message = Msg;

                    // An empty host skips the row lookup. With no rows, a report counts as instant
                    // only while StartConnectStack is visible; otherwise it matches neither branch
                    // and is dropped.
                    List<GroupListDataModel> rows = string.IsNullOrEmpty(HostDesc) ? new List<GroupListDataModel>() : FindHostRows(HostDesc);
                    bool instant = instantSessionIds.ContainsKey(HostDesc) ||
                        (rows.Count == 0 && StartConnectStack.Visibility == Visibility.Visible);
                    if (instant)
                    {
                        UpdateConnectingMsg(statusID, Msg, HostDesc);
                        return;
                    }
                    if (rows.Count > 0)
                    {
                        UpdateHostRowStatus(rows, statusID, Msg, HostDesc);
                    }
                }
                catch (Exception ex)
                {
                    RPCSuiteLog.WriteLogFile("Exception @ GetPipeData [" + ex.ToString() + "]");
                }
            }));
        }
    }
}
