namespace ObriTo
{
    /// <summary>
    /// Which button the instant-access panel shows: a busy button while the ID is being set up,
    /// the close-session button once it is ready, or the refresh button after a failure.
    /// </summary>
    public enum InstantSesssionState
    {
        LoadingBtn,
        CloseSession,
        RefreshBtn
    }
}
