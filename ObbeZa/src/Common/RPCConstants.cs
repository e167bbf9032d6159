namespace ObbeZa
{
    /// <summary>The folders shown in the two panes and the file types sent without compression.</summary>
    public static class RPCConstants
    {
        /// <summary>Current folder of the left pane (this computer).</summary>
        public static string LeftSourcePath { get; set; } = string.Empty;

        /// <summary>Current folder of the right pane (the remote computer); "Computer" is the drive list.</summary>
        public static string RightSourcePath { get; set; } = string.Empty;

        /// <summary>Extensions of files that are already compressed, each followed by '|'.</summary>
        public static string EXCLUDE_EXTN = ".zip|.rar|.7z|.gz|.tgz|.bz2|.xz|.cab|.jpg|.jpeg|.png|.gif|.mp3|.mp4|.avi|.mkv|.mov|.wmv|.wma|.aac|.m4a|.flac|.docx|.xlsx|.pptx|.pdf|";
    }
}
