namespace ObbeZa
{
    /// <summary>
    /// An entry of the remote listing kept by the window (Browser.remoteFileList); the listing
    /// only clears that list, so the entry carries no data.
    /// </summary>
    public struct FileAttributeStruct
    {
    }
}
