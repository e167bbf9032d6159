namespace ObriTo
{
    /// <summary>
    /// One entry of the "host_details" array of the broker's host list (the .rpc and .rpc_inc
    /// files), with the same key names, so it serializes back into that array unchanged.
    /// </summary>
    public class HostDetail
    {
        public string host_name { get; set; }
        public string username { get; set; }
        public string host_os_version { get; set; }
        public string version { get; set; }
        public string machine_id { get; set; }
        public string group_info { get; set; }
        public string host_os { get; set; }
        public string host_status { get; set; }
        public string wol { get; set; }
        public string block { get; set; }
        public string host_ip { get; set; }
        public string proxy { get; set; }
        public string flag1 { get; set; }
        public string flag2 { get; set; }
        public string flag3 { get; set; }
        public string flag4 { get; set; }
        public string viewer_session_close_time { get; set; }
        public string viewer_last_session_time { get; set; }
    }
}
