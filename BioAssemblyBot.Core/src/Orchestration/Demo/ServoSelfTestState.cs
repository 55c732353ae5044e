/*
 * Servo self-test states, with NotRunning as the zero default.
 */
namespace BioAssemblyBot.Core.Orchestration.Demo
{
    public enum ServoSelfTestState
    {
        NotRunning,
        WaitingToStart,
        Running,
        WaitingToCancel
    }
}
