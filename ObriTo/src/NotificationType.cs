namespace ObriTo
{
    /// <summary>
    /// Kind of message a ToastPopUp_New shows.
    /// </summary>
    public enum NotificationType
    {
        Information
    }
}
