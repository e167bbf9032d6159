namespace ObriTo
{
    /// <summary>
    /// State of a listed computer, with the values that GroupListDataModel.MachineStatus holds
    /// (0 offline, 1 online, 2 in session, as RPCViewer fills them) and that the tray icon takes
    /// for this computer (1 service running, 0 not). CalvaBexSuit.GetMachineIcon turns a state
    /// into its icon.
    /// </summary>
    public enum HostNameType
    {
        HostOffline = 0,
        HostOnline = 1,
        HostInSession = 2
    }
}
