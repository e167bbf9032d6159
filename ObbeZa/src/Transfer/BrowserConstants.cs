namespace ObbeZa
{
    /// <summary>
    /// Command bytes and reply codes of the file-transfer exchange with the host, and the message
    /// box types used by the transfer code.
    /// </summary>
    public static class BrowserConstants
    {
        /// <summary>Request bytes the viewer sends on the main stream (cast to byte).</summary>
        public enum ft_commands : byte
        {
            // Upload request: source root, destination root, then the list of destination paths.
            RPC_FT_CMD_UPLOAD_REQ = 16,
            // Download request: the remote paths to fetch (folders end with "\").
            RPC_FT_CMD_DOWNLOAD_REQ = 21,
            // One file of a download: the remote path; the host answers with header and chunks.
            RPC_FT_CMD_DOWNLOAD_FILE = 22,
            // Copy-and-paste upload request: source root, then full local paths.
            RPC_FT_CMD_C_AND_P_UPLOAD_REQ = 24,
            // Drag-and-drop upload request: source root, then full local paths.
            RPC_FT_CMD_DRAG_AND_DROP_UPLOAD_REQ = 25,
            // Drag-and-drop folder creation: the folder path relative to the source root.
            RPC_FT_CMD_NEW_FOLDER_DRAG_AND_DROP = 26
        }

        // Host replies to an upload or download list: RPC_FT_CMD_UPLOAD_ACK leads a group of
        // items (already present on an upload, to be fetched on a download),
        // RPC_FT_CMD_UPLOAD_ACK_END ends the replies.
        public const int RPC_FT_CMD_UPLOAD_ACK = 18;
        public const int RPC_FT_CMD_UPLOAD_ACK_END = 19;

        // An item of the list that the host cannot read or write; it is left out.
        public const int RPC_FT_CMD_H2V_ACK_SKIPITEM = 20;

        // Reply to a folder creation request: the folder exists now.
        public const int RPC_FT_CMD_NEW_FOLDER_SUCCESS = 11;

        // Per-chunk acknowledgement that stops the file being sent; the same abort code (45)
        // that the viewer sends to stop a transfer.
        public const int RPC_FT_CMD_V2H_ACK_DATASEND_STOP = 45;

        // Per-chunk acknowledgement of a download chunk: go on sending.
        public const int RPC_FT_CMD_H2V_ACK_DATA = 1;

        /// <summary>Message box types, as CommonUtilityFunctions.ShowMsgBox reads them.</summary>
        public enum MSGTYPE
        {
            RPCMSG_FT_ERROR = 0,
            RPCMSG_FT_WARN = 2
        }
    }
}
