namespace ObriTo.Properties
{
    /// <summary>The texts of this computer's Always-ON access status and set-up button.</summary>
    public static class Resources
    {
        /// <summary>The set-up button while Always-ON access is not set up.</summary>
        public static string ID17
        {
            get { return "Set up Always-ON Remote Access"; }
        }

        /// <summary>The set-up button once Always-ON access is set up.</summary>
        public static string ID18
        {
            get { return "Disable Always-ON Remote Access"; }
        }

        /// <summary>The status line while this computer's host service runs Always-ON access.</summary>
        public static string ID19
        {
            get { return "Always-ON Remote Access is enabled on this computer"; }
        }
    }
}
