/*
 * Internal contract that chooses one contour, as MathNet points, from the candidates using tool
 * sensor calibration.
 */
using MathNet.Spatial.Euclidean;

namespace BioAssemblyBot.Core.Calibration.ToolSensor
{
    internal interface IToolSensor
    {
        Point2D[] DetermineSuitableContour(Point2D[][] contoursToConsider, ToolSensorCalibration _toolSensorCalibration);
    }
}
