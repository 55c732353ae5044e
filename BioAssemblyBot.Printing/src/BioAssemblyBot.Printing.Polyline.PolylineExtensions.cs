/*
 * Tests 2D overlap. It returns true as soon as any point of the other feature's Path lies inside
 * this polyline, and an empty Path gives false.
 */
using CALBETOR.Core.Geometry.Polyline;
using MathNet.Spatial.Euclidean;

namespace BioAssemblyBot.Printing {
    public static class PolylineExtensions {
        public static bool Contains2D(this Polyline polyline, PrintPolyline other) {
            foreach (var point in other.Path) {
                if (polyline.Contains2D(point)) { return true; }
            }
            return false;
        }
    }
}
