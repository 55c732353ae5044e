/*
 * Picks the contour whose largest Y coordinate is greatest.
 */
using MathNet.Spatial.Euclidean;
using System.Linq;
using BioAssemblyBot.Core.ToolSensor;

namespace BioAssemblyBot.Core.ToolSensor.ContourToolTypes
{
    public sealed class ContourChooseLowest : IContourToolType
    {
        public ContourChooseLowest()
        {
        }

        public Point2D[] DetermineSuitableContour(Point2D[][] contours, Calibration.ToolSensor.ToolSensorCalibration calibration)
        {
            // A single contour is returned without looking at its points.
            if (contours.Length == 1)
            {
                return contours[0];
            }
            double max = double.MinValue;
            Point2D[] highest = null;
            foreach (var contour in contours)
            {
                // Appending MinValue keeps Max from throwing on an empty contour, and such a
                // contour can then never be chosen.
                double maxy = contour.Select(c => c.Y).Concat(new []{double.MinValue}).Max();
                // Using <= keeps the earlier contour on ties; if no contour has any points, the
                // result stays null.
                if (maxy <= max)
                {
                    continue;
                }
                max = maxy;
                highest = contour;
            }
            return highest;
        }
    }
}
