namespace BioAssemblyBot.Core.Temperature
{
    /// <summary>
    /// Base of <see cref="PID"/>. PID uses nothing inherited from it.
    /// </summary>
    public abstract class PidBase
    {
    }
}
