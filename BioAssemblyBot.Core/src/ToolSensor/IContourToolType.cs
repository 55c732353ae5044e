using MathNet.Spatial.Euclidean;

namespace BioAssemblyBot.Core.ToolSensor
{
    /// <summary>
    /// Chooses, for a tool type, the contour that outlines the tool among those found in the image.
    /// </summary>
    public interface IContourToolType
    {
        Point2D[] DetermineSuitableContour(Point2D[][] contours, Calibration.ToolSensor.ToolSensorCalibration calibration);
    }
}
