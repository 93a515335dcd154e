namespace PelreRel.Enums
{
    /// <summary>
    /// The button sets a standard message box can show.
    /// </summary>
    public enum ButtonEnum
    {
        Ok,
        YesNo,
        OkCancel
    }

    /// <summary>
    /// The button a standard message box was closed with; None when it was closed without one.
    /// </summary>
    public enum ButtonResult
    {
        None,
        Ok,
        Yes,
        No,
        Cancel
    }

    public enum Icon
    {
        None,
        Warning,
        Question,
        Success,
        Error
    }

    public enum Style
    {
        None,
        Windows,
        MacOs,
        UbuntuLinux,
        MintLinux,
        DarkMode,
        RoundButtons
    }

    public enum ButtonType
    {
        Default,
        Colored
    }
}
