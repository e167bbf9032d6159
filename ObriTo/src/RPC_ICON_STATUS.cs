namespace ObriTo
{
    /// <summary>
    /// Tray icon states passed to the tray class's UpdateNotifyIcon: signed out (or no service),
    /// armed for unattended access, and this computer's service running.
    /// </summary>
    public static class RPC_ICON_STATUS
    {
        public const int LOGIN = 0;
        public const int ARMED = 1;
        public const int SERVICE = 2;
    }
}
