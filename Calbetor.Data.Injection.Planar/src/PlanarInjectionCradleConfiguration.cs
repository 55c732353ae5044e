/*
 * Holds the cradle setup for planar injections: a tool orientation, a port segment from start
 * point to end point, a port-crossing distance window that defaults to 15 to 70, and six-axis
 * approach and depart paths.
 */
using System.Collections.Generic;
using CALBETOR.Core.Geometry;

namespace Calbetor.Data.Injection.Planar
{
    public sealed class PlanarInjectionCradleConfiguration
    {
        /// <summary>
        /// Both port points also start as InvalidPoint, so an unset value stays distinct from a
        /// real one.
        /// </summary>
        public PointUVW ToolOrientation { get; set; } = PointUVW.InvalidPoint;

        public Point3d InjectionPortStartPoint { get; set; } = Point3d.InvalidPoint;

        public Point3d InjectionPortEndPoint { get; set; } = Point3d.InvalidPoint;

        public double MinimumPortCrossingDistanceFromStart { get; set; } = 15d;

        public double MaximumPortCrossingDistanceFromStart { get; set; } = 70d;

        public List<SixAxisPoint> CradleApproachPath { get; set; } = new List<SixAxisPoint>();

        public List<SixAxisPoint> CradleDepartPath { get; set; } = new List<SixAxisPoint>();
    }
}
