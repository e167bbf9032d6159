namespace ObriTo
{
    /// <summary>
    /// Tray icon states for this computer after a host-list refresh: the host listener (service)
    /// is running, or not.
    /// </summary>
    public enum RPCSuiteIcon
    {
        RPCSessionStart = 0,
        RPCHostListener = 1
    }
}
