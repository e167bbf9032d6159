namespace ObbeZa
{
    /// <summary>The buttons of a message box: OK alone, or Yes and No.</summary>
    public enum MessageDialogButton
    {
        OK,
        YesNo
    }
}
