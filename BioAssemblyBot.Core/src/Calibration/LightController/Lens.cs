namespace BioAssemblyBot.Core.Calibration.LightController
{
    using BioAssemblyBot.Core.Calibration.LightHead;

    using log4net;

    using System;
    using System.Linq;
    using System.Xml.Serialization;

    /// <summary>
    /// Object that represents lens information and paired beam profiles for various distances from lens
    /// </summary>
    [Serializable]
    public sealed class Lens : ILens
    {
        /// <summary>
        /// Used by the XML serializer. BeamProfiles stays null until the document or the caller
        /// sets it.
        /// </summary>
        public Lens()
        {
        }

        public Lens(
            float focusingLensDiameter,
            BeamProfiles beamProfiles)
        {
            FocusingLensDiameter = focusingLensDiameter;
            BeamProfiles = beamProfiles;
        }

        [XmlAttribute]
        public float FocusingLensDiameter { get; set; }

        public BeamProfiles BeamProfiles { get; set; }

        /// <summary>
        /// Gets max distance defocus
        /// </summary>
        /// <returns>The max distance defocus</returns>
        public float GetDefocusDistance()
        {
            // Returns the largest profiled distance, and throws when there are no profiles.
            return BeamProfiles.Profiles.OrderBy(p => p.Distance).Last().Distance;
        }

        public float getFocalDistance()
        {
            // Returns the smallest profiled distance, and throws when there are no profiles.
            return BeamProfiles.Profiles.OrderBy(p => p.Distance).First().Distance;
        }

        /// <summary>
        /// Gets beamwidth
        /// </summary>
        /// <param name="distanceMm">Distance at which to get beamwidth</param>
        /// <param name="irradiance">Output -> irradiance at the passed distance</param>
        /// <returns>The beam width</returns>
        public float getBeamwidth(float distanceMm, out float irradiance)
        {
            // Picks the single nearest measured profile without interpolating. On ties, OrderBy
            // keeps the first in list order.
            var nearestMeasuredDistanceProfile = BeamProfiles.Profiles.OrderBy(p => Math.Abs(p.Distance - distanceMm)).First();

            // The out value is set before the range check, so it is already assigned when the
            // exception is thrown.
            irradiance = nearestMeasuredDistanceProfile.MaxPoint;

            const float MaxDispensingDistanceDifference = 20;
            float difference = Math.Abs(nearestMeasuredDistanceProfile.Distance - distanceMm);
            // Example: with profiles at 10 and 40, a request at 65 is 25 mm from the nearest
            // profile and is rejected.
            if (difference > MaxDispensingDistanceDifference)
            {
                throw new ArgumentOutOfRangeException(
                    $"the nearest measured defocus distance profile is {difference} mm away, but the configured profiles do not exceed {MaxDispensingDistanceDifference} mm.");
            }

            // Throws if the chosen profile has fewer than 3 points.
            return nearestMeasuredDistanceProfile.GetBeamWidthMm();
        }
    }
}
