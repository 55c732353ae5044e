/*
 * Velocity units for SetVelocityAsync, with Default as the zero value.
 */
namespace BioAssemblyBot.Core.MotorController
{
    public enum MotorVelocityUnits
    {
        Default = 0,
        StepsPerSec = 1,
        MillimetersPerSec = 2
    }
}
