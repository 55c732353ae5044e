/*
 * Base types for drive commands. Each command supplies its symbol, the text lines to send, whether
 * a reply is read, and a byte length used to work out program addresses. The generic form adds
 * reply parsing and always expects a reply.
 */
namespace Calbetor.Hardware.MotorController.Devices.HaydonKerk.Commands
{
    public abstract class IdeaCommand
    {
        public abstract string Symbol { get; }

        public abstract string[] Command { get; }

        public virtual bool RequiresResponse => false;

        public virtual byte Length => 0;
    }

    public abstract class IdeaCommand<T> : IdeaCommand
    {
        public abstract T ParseResponse(string response);

        public override bool RequiresResponse => true;
    }
}
