/*
 * Holds beam profiles measured at several distances and turns them into irradiance figures.
 * GetMaximumIrradiance takes each profile's irradiance at diameter zero, either from a profile
 * within 0.01 of the distance or by interpolating between the two profiles that bracket it.
 * GetIrradianceScale validates its inputs, confirms the distance lies inside the profiled range,
 * and then divides a calibrated maximum by that irradiance.
 */
namespace BioAssemblyBot.Core.Calibration.LightHead
{

    using BioAssemblyBot.Core.Calibration.LightController;

    using log4net;

    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Data class for lens profiles/properties based on beam images
    /// </summary>
    [Serializable]
    public sealed class BeamProfiles
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BeamProfiles"/> class.
        /// </summary>
        public BeamProfiles()
        {
            this.Profiles = new List<BeamProfile>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BeamProfiles"/> class.
        /// </summary>
        /// <param name="profiles">List of <see cref="BeamProfile"/> classes that contain an evaluation of the irradiance of the light head from a given distance.</param>
        public BeamProfiles(IList<BeamProfile> profiles)
        {
            // The as cast keeps the argument only if it is a List<BeamProfile>; any other IList
            // implementation leaves Profiles null.
            this.Profiles = profiles as List<BeamProfile>;
        }

        public List<BeamProfile> Profiles { get; set; }

        /// <summary>
        /// Returns false, with a message in humanReadableResult, at the first check that fails, in
        /// the order shown. On success, irradianceScale is calibrationMaxIrradiance divided by the
        /// profile irradiance, so 50 over 40 gives 1.25. calibrationMinIrradiance is only validated
        /// and never enters the scale.
        /// </summary>
        public bool GetIrradianceScale(
            float calibrationDistanceFromLensToTarget,
            float calibrationMinIrradiance,
            float calibrationMaxIrradiance,
            out float irradianceScale,
            out string humanReadableResult)
        {
            // Both outputs are assigned first, so every false return leaves the scale at 0.
            irradianceScale = 0;
            humanReadableResult = string.Empty;

            if (!Profiles.Any())
            {
                humanReadableResult = "There are no beam profiles defined in the calibration."
                                      + Environment.NewLine
                                      + "Cannot evaluation if irradiance calibration is valid.";
                return false;
            }

            if (calibrationDistanceFromLensToTarget < 0)
            {
                humanReadableResult = $"Irradiance test distance ({calibrationDistanceFromLensToTarget}) may not be less than zero."
                                      + Environment.NewLine
                                      + "Cannot evaluation if irradiance calibration is valid.";
                return false;
            }

            if (calibrationMinIrradiance < 0)
            {
                humanReadableResult = $"Calibrated minimum light head irradiance ({calibrationMinIrradiance}) may not be less than zero."
                                      + Environment.NewLine
                                      + "Cannot evaluation if irradiance calibration is valid.";
                return false;
            }

            if (calibrationMaxIrradiance <= 0)
            {
                humanReadableResult = "Calibrated maximum light head irradiance may not be less than or equal to zero."
                                      + Environment.NewLine
                                      + "Cannot evaluate if irradiance calibration is valid.";
                return false;
            }

            if (calibrationMinIrradiance > calibrationMaxIrradiance)
            {
                humanReadableResult = $"Minimum calibrated light head irradiance ({calibrationMinIrradiance}) may not be greater than max irradiance ({calibrationMaxIrradiance})."
                                      + Environment.NewLine
                                      + "Cannot evaluation if irradiance calibration is valid.";
                return false;
            }

            // These range checks keep GetMaximumIrradiance from throwing, because its bound
            // searches use First and need a profile at or below the distance and another at or
            // above it.
            BeamProfile nearest = this.Profiles.OrderBy(p => p.Distance).First();
            BeamProfile furthest = this.Profiles.OrderBy(p => p.Distance).Last();
            if (calibrationDistanceFromLensToTarget < nearest.Distance)
            {
                humanReadableResult = $"Irradiance test distance ({calibrationDistanceFromLensToTarget}) may not be less than"
                                      + $" nearest distance {nearest} that an irradiance calibration has been done for.";
                return false;
            }

            if (calibrationDistanceFromLensToTarget > furthest.Distance)
            {
                humanReadableResult = $"Irradiance test distance ({calibrationDistanceFromLensToTarget}) may not be less than"
                                      + $" furthest distance {furthest} that an irradiance calibration has been done for.";
                return false;
            }

            float profileIrradiance = this.GetMaximumIrradiance(calibrationDistanceFromLensToTarget);
            irradianceScale = calibrationMaxIrradiance / profileIrradiance;

            return true;
        }

        /// <summary>
        /// This method gets the irradiance at distance using linear fit between profiles.
        /// If the exact distance is found, will return the maximum irradiance for the middle of the profile.
        /// </summary>
        /// <param name="distance">Distance from lens or light guide to the cluster.</param>
        /// <returns>
        /// The irradiance result.
        /// </returns>
        public float GetMaximumIrradiance(float distance)
        {
            // A profile within 0.01 of the distance is used directly, so a distance that matches
            // one exactly never reaches the interpolation with both bounds being the same profile.
            BeamProfile closest = this.Profiles.FirstOrDefault(profile => Math.Abs(profile.Distance - distance) < 0.01);
            if (closest != null)
            {
                return closest.GetCenterPoint().MaximumIrradiance;
            }

            // lowerBound is the farthest profile not beyond the distance, and upperBound is the
            // nearest profile not before it. A distance outside all profiles makes First throw
            // InvalidOperationException.
            BeamProfile lowerBound = this.Profiles.OrderByDescending(p => p.Distance).First(profile => profile.Distance <= distance);
            BeamProfile upperBound = this.Profiles.OrderBy(p => p.Distance).First(profile => profile.Distance >= distance);

            // The ratio, computed from the two bound distances and the requested one, is applied
            // to the bounds' center irradiances, each taken from GetCenterPoint.
            float ratio = MathHelper.Math.LerpRange(lowerBound.Distance, upperBound.Distance, distance);
            return MathHelper.Math.Lerp(lowerBound.GetCenterPoint().MaximumIrradiance, upperBound.GetCenterPoint().MaximumIrradiance, ratio);
        }
    }
}
