/*
 * Robot movement kinds Move and Go, with Unknown fixed at zero as default.
 */
namespace BioAssemblyBot.Core.Calibration.RobotCalibration
{
    public enum RobotMovementTypeEnum
    {
        Unknown = 0,
        Move = 1,
        Go = 2
    }
}
