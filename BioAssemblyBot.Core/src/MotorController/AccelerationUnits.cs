/*
 * Acceleration units for motor commands, with Default as the zero value.
 */
namespace BioAssemblyBot.Core.MotorController
{
    public enum AccelerationUnits
    {
        Default = 0,
        StepsPerSecSq = 1,
        MillimetersPerSecSq = 2
    }
}
