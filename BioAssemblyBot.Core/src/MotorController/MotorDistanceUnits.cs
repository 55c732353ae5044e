/*
 * Distance units for motor moves; Default, the zero value, is MoveAbsoluteAsync's default.
 */
namespace BioAssemblyBot.Core.MotorController
{
    public enum MotorDistanceUnits
    {
        Default = 0,
        Steps = 1,
        Millimeters = 2
    }
}
