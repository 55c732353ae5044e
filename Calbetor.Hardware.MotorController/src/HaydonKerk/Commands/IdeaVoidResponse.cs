namespace Calbetor.Hardware.MotorController.Devices.HaydonKerk.Commands
{
    /// <summary>
    /// Response type of IDEA commands that return no reply.
    /// </summary>
    public sealed class IdeaVoidResponse
    {
    }
}
