/*
 * Builds the tray icon and its context menu, turns each menu click or a double-click into one of
 * the public events, and lets the owner show or hide items as login, Always-ON access and sessions
 * change. Every visibility or text change goes through OnUi, so it runs on the thread that built
 * the icon whatever thread calls it. The constructor sets the first menu from its mode and text.
 * UpdateNotifyIcon and the Show/Hide methods adjust it afterwards, each touching only the items it
 * names.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Threading;

namespace ObriTo
{
    /// <summary>
    /// The main window's tray icon and its menu. Modes: 0 logged-in viewer, 1 Always-ON access
    /// set up, 2 this computer in a session, 3 not logged in. States of UpdateNotifyIcon: 0 logged
    /// in, 1 Always-ON access armed, 2 in a session.
    /// </summary>
    public class NotifyIcon
    {
        /// <summary>
        /// Each item's click raises its event with this object as sender; with no subscriber the
        /// click does nothing.
        /// </summary>
        public event EventHandler openEvent;
        public event EventHandler enableDisableRPCEvent;
        public event EventHandler PreferenceRPCEvent;
        public event EventHandler SendErrorRPCEvent;
        public event EventHandler closeEvent;
        public event EventHandler UpdateEvent;
        public event EventHandler CloseConnectionEvent;
        public event EventHandler StartChatEvent;

        private readonly System.Windows.Forms.NotifyIcon trayIcon;
        private readonly Dispatcher dispatcher;

        private readonly ToolStripMenuItem openItem;
        private readonly ToolStripMenuItem insessionItem;
        private readonly ToolStripMenuItem endSessionItem;
        private readonly ToolStripMenuItem chatItem;
        private readonly ToolStripMenuItem enableDisableItem;
        private readonly ToolStripMenuItem addComputersItem;
        private readonly ToolStripMenuItem preferenceItem;
        private readonly ToolStripMenuItem sendErrorItem;
        private readonly ToolStripMenuItem upgradeItem;
        private readonly ToolStripSeparator separator;
        private readonly ToolStripMenuItem exitItem;

        public NotifyIcon(int mode, CalvaBexSuit suite, string text)
        {
            // Captured here, so the constructor must run on the UI thread whose dispatcher later
            // serves OnUi; calls from any other thread are queued to it.
            dispatcher = Dispatcher.CurrentDispatcher;

            // Open CalvaBex, Add Computers and a double-click on the icon all raise openEvent.
            openItem = new ToolStripMenuItem("Open CalvaBex", null, (s, e) => openEvent?.Invoke(this, EventArgs.Empty));
            insessionItem = new ToolStripMenuItem("This computer is in a remote session") { Enabled = false };
            // The toast's actions, here while the toast is off (ShowInsessionMenuItems).
            endSessionItem = new ToolStripMenuItem("End Session", null, (s, e) => CloseConnectionEvent?.Invoke(this, EventArgs.Empty)) { Visible = false };
            chatItem = new ToolStripMenuItem("Chat", null, (s, e) => StartChatEvent?.Invoke(this, EventArgs.Empty)) { Visible = false };
            enableDisableItem = new ToolStripMenuItem("Always-ON Remote Access", null, (s, e) => enableDisableRPCEvent?.Invoke(this, EventArgs.Empty));
            addComputersItem = new ToolStripMenuItem("Add Computers", null, (s, e) => openEvent?.Invoke(this, EventArgs.Empty));
            preferenceItem = new ToolStripMenuItem("Preferences", null, (s, e) => PreferenceRPCEvent?.Invoke(this, EventArgs.Empty));
            sendErrorItem = new ToolStripMenuItem("Send Feedback", null, (s, e) => SendErrorRPCEvent?.Invoke(this, EventArgs.Empty));
            upgradeItem = new ToolStripMenuItem("Upgrade", null, (s, e) => UpdateEvent?.Invoke(this, EventArgs.Empty));
            separator = new ToolStripSeparator();
            exitItem = new ToolStripMenuItem("Exit", null, (s, e) => closeEvent?.Invoke(this, EventArgs.Empty));

            ContextMenuStrip menu = new ContextMenuStrip();
            // The order here is the menu's order; a hidden item keeps its place for when it is
            // shown again.
            menu.Items.AddRange(new ToolStripItem[] { openItem, insessionItem, endSessionItem, chatItem, enableDisableItem, addComputersItem, preferenceItem, sendErrorItem, upgradeItem, separator, exitItem });

            // Without a login there is nothing to prefer, upgrade or add; the session line shows only in a session.
            insessionItem.Visible = mode == 2;
            enableDisableItem.Visible = mode == 1 || mode == 2;
            preferenceItem.Visible = mode != 3;
            // Add Computers and Upgrade start hidden in every mode and appear only through
            // ShowAddComputers and ShowUpgradeMenu.
            addComputersItem.Visible = false;
            upgradeItem.Visible = false;

            trayIcon = new System.Windows.Forms.NotifyIcon();
            // The icon is the one associated with the running program's executable file.
            trayIcon.Icon = Icon.ExtractAssociatedIcon(Assembly.GetEntryAssembly().Location);
            trayIcon.ContextMenuStrip = menu;
            trayIcon.DoubleClick += (s, e) => openEvent?.Invoke(this, EventArgs.Empty);
            // With no text given, the tooltip follows the mode: mode 2 gives state 2, mode 1 gives
            // state 1, and modes 0 and 3 give state 0, so mode 3 shows just CalvaBex.
            SetText(string.IsNullOrEmpty(text) ? StateText(mode == 2 ? 2 : mode == 1 ? 1 : 0) : text);
            trayIcon.Visible = true;
        }

        /// <summary>0 logged in, 1 Always-ON access armed, 2 this computer in a session.</summary>
        public void UpdateNotifyIcon(int state)
        {
            OnUi(() =>
            {
                SetText(StateText(state));
                // Entering state 2 shows only the session line and the Always-ON item; End Session
                // and Chat appear through ShowInsessionMenuItems, while leaving state 2 hides them
                // below.
                insessionItem.Visible = state == 2;
                enableDisableItem.Visible = state == 1 || state == 2;
                if (state != 2)
                {
                    endSessionItem.Visible = false;
                    chatItem.Visible = false;
                }
            });
        }

        /// <summary>
        /// Showing or hiding only toggles visibility; the icon and its menu stay built.
        /// </summary>
        public void ShowNotifyIcon()
        {
            OnUi(() => trayIcon.Visible = true);
        }

        public void HideNotifyIcon()
        {
            OnUi(() => trayIcon.Visible = false);
        }

        public void ShowOpenCalvaBexButton()
        {
            OnUi(() => openItem.Visible = true);
        }

        public void HideOpenCalvaBexButton()
        {
            OnUi(() => openItem.Visible = false);
        }

        public void ShowPreferenceMenuItem()
        {
            OnUi(() => preferenceItem.Visible = true);
        }

        public void ShowUpgradeMenu()
        {
            OnUi(() => upgradeItem.Visible = true);
        }

        public void HideUpgradeMenu()
        {
            OnUi(() => upgradeItem.Visible = false);
        }

        public void HideSeparator()
        {
            OnUi(() => separator.Visible = false);
        }

        public void ShowAddComputers()
        {
            OnUi(() => addComputersItem.Visible = true);
        }

        public void HideAddComputers()
        {
            OnUi(() => addComputersItem.Visible = false);
        }

        public void ShowInsessionMenuItems()
        {
            ShowInsession("This computer is in a remote session", true);
        }

        /// <summary>A Linux viewer has no chat: End Session alone.</summary>
        public void ShowInsessionMenuItemsForLinux()
        {
            ShowInsession("This computer is in a remote session (Linux viewer)", false);
        }

        public void HideInsessionMenuItems()
        {
            OnUi(() =>
            {
                insessionItem.Visible = false;
                endSessionItem.Visible = false;
                chatItem.Visible = false;
            });
        }

        /// <summary>
        /// Shared by both in-session methods: the session line takes the given text, End Session
        /// always shows, and Chat shows only when chat is true.
        /// </summary>
        private void ShowInsession(string text, bool chat)
        {
            OnUi(() =>
            {
                insessionItem.Text = text;
                insessionItem.Visible = true;
                endSessionItem.Visible = true;
                chatItem.Visible = chat;
            });
        }

        /// <summary>
        /// Any state other than 1 or 2, such as 0 or an unknown value, gives the plain name.
        /// </summary>
        private static string StateText(int state)
        {
            switch (state)
            {
                case 2:
                    return "CalvaBex - In Session";
                case 1:
                    return "CalvaBex - Always-ON Remote Access";
                default:
                    return "CalvaBex";
            }
        }

        /// <summary>
        /// A longer text is cut, so a 70-character text keeps its first 63 characters; "CalvaBex -
        /// In Session" at 21 fits whole.
        /// </summary>
        private void SetText(string text)
        {
            // The tray tooltip holds at most 63 characters.
            trayIcon.Text = text.Length > 63 ? text.Substring(0, 63) : text;
        }

        private void OnUi(Action action)
        {
            // On the UI thread the change happens at once; from another thread BeginInvoke queues
            // it and returns without waiting, so the caller cannot rely on the menu being updated
            // yet.
            if (dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.BeginInvoke(action);
            }
        }
    }
}
