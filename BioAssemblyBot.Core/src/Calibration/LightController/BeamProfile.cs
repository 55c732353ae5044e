/*
 * Holds the measured points of one beam at one distance, each pairing a diameter with an
 * irradiance. From them it derives the peak irradiance, a width at half of that peak, and an
 * irradiance extrapolated to diameter zero. Each of these is recomputed from Points on every call.
 */
namespace BioAssemblyBot.Core.Calibration.LightController
{
    using BeamProfilePoint = LightHead.BeamProfilePoint;

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Serialization;

    /// <summary>
    /// A specific profile for a beam
    /// </summary>
    [Serializable]
    public sealed class BeamProfile
    {
        public List<BeamProfilePoint> Points = new List<BeamProfilePoint>();

        public BeamProfile()
        {
        }

        public BeamProfile(float distance, List<BeamProfilePoint> points)
        {
            Distance = distance;
            Points = points;
        }

        [XmlAttribute]
        public float Distance { get; set; }

        public float MaxPoint
        {
            get
            {
                // Sorts by irradiance and takes the last point, so an empty Points throws.
                return Points.OrderBy(p => p.MaximumIrradiance).Last().MaximumIrradiance;
            }
        }

        /// <summary>
        /// Interpolates the diameter at crossingIrradiance by weighting each point's diameter by
        /// the other point's irradiance gap. For a (D 2, I 10), b (D 4, I 30) and crossing 20, both
        /// weights are 10/20, which gives 1 + 2 = 3.
        /// </summary>
        private float GetBeamWidth(float crossingIrradiance, BeamProfilePoint a, BeamProfilePoint b)
        {
            float irradianceDifference = Math.Abs(b.MaximumIrradiance - a.MaximumIrradiance);
            float crossingWeightA = Math.Abs(crossingIrradiance - a.MaximumIrradiance) / irradianceDifference;
            return (Math.Abs(b.MaximumIrradiance - crossingIrradiance) / irradianceDifference * a.Diameter)
                   + (crossingWeightA * b.Diameter);
        }

        /// <summary>
        /// Gets the width of the beam at FWHM (full width at half maximum)
        /// </summary>
        /// <returns>the width of the beam</returns>
        public float GetBeamWidthMm()
        {
            if (Points.Count < 3)
            {
                throw new ArgumentException("Cannot evaluate beam width with less than 3 points");
            }

            // The threshold is half of the largest irradiance, and it is compared against
            // MaximumIrradiance below.
            float halfMax = Points.Max(p => p.MaximumIrradiance) / 2;
            // The copy is ordered by irradiance, not by diameter, so the scans below run from
            // dimmest to brightest.
            List<BeamProfilePoint> points = new List<BeamProfilePoint>(Points.OrderBy(p => p.MaximumIrradiance));
            int lowLimitIndex = 0;
            // The scan stops at the first point at or above halfMax, then steps back one. For
            // irradiances 0, 4, 6, 10, halfMax is 5, the scan stops at index 2, and the low pair
            // becomes indexes 1 and 2.
            while (points[lowLimitIndex].MaximumIrradiance < halfMax && lowLimitIndex < Points.Count - 1)
            {
                lowLimitIndex++;
            }

            if (lowLimitIndex > 0)
            {
                lowLimitIndex--;
            }

            int highLimitIndex = Points.Count - 1;
            // When the peak is not negative, the brightest point already meets halfMax, so in the
            // example above the high pair is indexes 2 and 3.
            while (points[highLimitIndex].MaximumIrradiance < halfMax && highLimitIndex > 0)
            {
                highLimitIndex--;
            }

            if (highLimitIndex < Points.Count - 1)
            {
                highLimitIndex++;
            }

            float highLimit = points[highLimitIndex].Diameter;
            if (highLimitIndex > 0)
            {
                highLimit = GetBeamWidth(halfMax, points[highLimitIndex - 1], points[highLimitIndex]);
            }

            float lowLimit = points[lowLimitIndex].Diameter;
            if (lowLimitIndex < points.Count - 1)
            {
                lowLimit = GetBeamWidth(halfMax, points[lowLimitIndex], points[lowLimitIndex + 1]);
            }

            return Math.Abs(highLimit - lowLimit);
        }

        public BeamProfilePoint GetCenterPoint()
        {
            // These hold the points with the smallest and the largest positive diameter; if no
            // diameter is positive, First throws.
            BeamProfilePoint minimumIrradiance = Points.OrderBy(p => p.Diameter).First(p => p.Diameter > 0);
            BeamProfilePoint maximumIrradiance = Points.OrderBy(p => p.Diameter).Last(p => p.Diameter > 0);

            if (minimumIrradiance.Diameter == maximumIrradiance.Diameter)
            {
                return minimumIrradiance;
            }

            // Extrapolates irradiance linearly to diameter zero: (D 1, I 8) and (D 5, I 4) give a
            // slope of -1 and an irradiance of 4 + 5 = 9.
            float slope = (minimumIrradiance.MaximumIrradiance - maximumIrradiance.MaximumIrradiance)
                          / (minimumIrradiance.Diameter - maximumIrradiance.Diameter);

            return new BeamProfilePoint(
                0,
                maximumIrradiance.MaximumIrradiance - (slope * Math.Abs(maximumIrradiance.Diameter)));
        }
    }
}
