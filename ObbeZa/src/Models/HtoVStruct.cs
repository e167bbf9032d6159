namespace ObbeZa
{
    /// <summary>
    /// One entry of a remote listing, as the host sends it in a 792-byte record (see
    /// Browser.DeSerialize): nType 0 file, 1 folder, 3 end of the listing, 4 drive.
    /// </summary>
    public struct HtoVStruct
    {
        public int nType;

        /// <summary>The entry's name.</summary>
        public string m_name;

        /// <summary>The entry's full path on the remote computer.</summary>
        public string m_FullPath;

        /// <summary>Last modified date as the host formats it.</summary>
        public string m_lmd;

        /// <summary>Size in bytes as a decimal string; negative when the host could not read it.</summary>
        public string lsize;
    }
}
