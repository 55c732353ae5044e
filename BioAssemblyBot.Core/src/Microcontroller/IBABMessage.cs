/*
 * Message with command type, id, length and payload, serializable to bytes.
 */
namespace BioAssemblyBot.Core.Microcontroller
{
    public interface IBABMessage
    {
        BABCommand MessageType { get; }

        uint Id { get; }

        uint Length { get; }

        byte[] Data { get; }

        byte[] ToBytes();
    }
}
