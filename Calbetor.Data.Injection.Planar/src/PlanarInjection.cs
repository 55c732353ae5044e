using CALBETOR.Core.Geometry;

namespace Calbetor.Data.Injection.Planar
{
    /// <summary>
    /// Describes one needle injection in the XZ plane. Angle, depth, volume and rate are stored as
    /// given, with no range checks; a default instance holds zero for each.
    /// </summary>
    public sealed class PlanarInjection
    {
        /// <summary>
        /// Gets or sets the start point of the injection vector.
        /// </summary>
        public PointXZ InsertionPoint { get; set; }

        /// <summary>
        /// Gets or sets the angle of the injection vector, in degrees.
        /// </summary>
        public double InsertionAngleDegrees { get; set; }

        /// <summary>
        /// Gets or sets the injection depth.
        /// </summary>
        public double InsertionDepth { get; set; }

        /// <summary>
        /// Gets or sets the volume to inject.
        /// </summary>
        public double InjectionVolume { get; set; }

        /// <summary>
        /// Gets or sets the rate of injection.
        /// </summary>
        public double InjectionRate { get; set; }
    }
}
