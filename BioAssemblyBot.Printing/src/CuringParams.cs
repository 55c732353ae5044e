/*
 * Holds the values CuringParamsFactory derives for UV curing: beam width, target distance,
 * irradiance, tip-to-cure-point offset, and cure velocity and acceleration.
 */
namespace BioAssemblyBot.Printing
{
    using CALBETOR.Core.Geometry;

    public class CuringParams
    {
        public float Beamwidth { get; set; }

        public float DistanceToTarget { get; set; }

        public float ComputedIrradiance { get; set; }

        public Point3d TipOffsetToUvCurePointTc { get; set; }

        public double CureVelocityMmPerSec { get; set; }

        public double CureAccelerationMmPerSec2 { get; set; }
    }
}
