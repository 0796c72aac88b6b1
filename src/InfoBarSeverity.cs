namespace QuickCast
{
    /// <summary>How the banner under the Start button colours a message.</summary>
    public enum InfoBarSeverity
    {
        Informational,
        Warning,
        Error
    }
}
