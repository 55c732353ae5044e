/*
 * Lists error kinds from NoError to Unknown; NoError is 0, so a default value means no error.
 */
namespace BioAssemblyBot.Core.Physical.Dispenser
{
    public enum AllMotionError
    {
        NoError,
        InitializationError,
        BadCommand,
        BadOperand,
        CommunicationError,
        NotInitialized,
        Overload,
        NotAllowed,
        Overflow,
        Unknown
    };
}
