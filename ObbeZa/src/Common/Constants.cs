namespace ObbeZa
{
    /// <summary>Connection types held in App.connType: who connects (client or agent) and how (TCP or websocket).</summary>
    public static class Constants
    {
        public const int CLIENT_CONN_TCP = 1;
        public const int CLIENT_CONN_WS = 2;
        public const int AGENT_CONN_TCP = 3;
        public const int AGENT_CONN_WS = 4;
    }
}
