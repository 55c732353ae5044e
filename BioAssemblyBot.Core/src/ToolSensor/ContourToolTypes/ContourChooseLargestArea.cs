/*
 * Picks the contour with the largest area as measured by the OpenCV contour area function.
 */
using MathNet.Spatial.Euclidean;
using System.Linq;

namespace BioAssemblyBot.Core.ToolSensor.ContourToolTypes
{
    public class ContourChooseLargestArea : IContourToolType
    {
        public ContourChooseLargestArea() { }

        public Point2D[] DetermineSuitableContour(Point2D[][] contours, Calibration.ToolSensor.ToolSensorCalibration calibration)
        {
            // Equal areas keep the later contour, and an empty array makes Aggregate throw.
            return contours.Aggregate((max, cur) => ComputerVision.OpenCV.OpenCVFunctions.contourArea(max) > ComputerVision.OpenCV.OpenCVFunctions.contourArea(cur) ? max : cur);
        }
    }
}
