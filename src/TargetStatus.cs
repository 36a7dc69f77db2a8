namespace SimTargetManagement.Core
{
    /// <summary>
    /// State of a simulation target as its controller reports it.
    /// </summary>
    public enum TargetStatus
    {
        TargetNotConnected,
        TargetNotInitialized,
        TargetInitialized
    }
}
