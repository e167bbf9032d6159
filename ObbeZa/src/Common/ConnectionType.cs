namespace ObbeZa
{
    /// <summary>The transport of the main connection, with the values of App.connType for a client.</summary>
    public enum ConnectionType
    {
        TCP = 1,
        WebSocket = 2
    }
}
