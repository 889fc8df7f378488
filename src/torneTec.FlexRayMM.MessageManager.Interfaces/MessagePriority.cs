namespace torneTec.FlexRayMM.MessageManager.Interfaces
{
    /// <summary>
    /// The priority with which a message is reported.
    /// </summary>
    public enum MessagePriority
    {
        Verbose,
        Hint,
        Low,
        Standard,
        Normal,
        High,
        Important,
        Critical,
    }
}
