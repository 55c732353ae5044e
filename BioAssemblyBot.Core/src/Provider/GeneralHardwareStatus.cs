namespace BioAssemblyBot.Core.Provider
{
    /// <summary>
    /// State of a hardware provider as the orchestrations check it (IRobotProvider.Status).
    /// NotReady: connected and without fault, but not ready to move or not homed.
    /// </summary>
    public enum GeneralHardwareStatus
    {
        Idle, NotReady, Disabled, Faulted, RetrySucceeded
    }
}
