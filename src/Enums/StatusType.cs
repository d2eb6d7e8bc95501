namespace Draberia.Enums
{
    /// <summary>
    /// Scan state of a host.
    /// </summary>
    public enum StatusType
    {
        Unknown,
        Initializing,
        Scanning,
        Stopping,
        Completed,
        Failed,
        Scheduled
    }
}
