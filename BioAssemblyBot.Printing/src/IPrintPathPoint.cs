/*
 * Defines a path point carrying position, U orientation, speed and acceleration.
 */
using CALBETOR.Core.Geometry;

namespace BioAssemblyBot.Printing;

public interface IPrintPathPoint
{
    Point3d Point { get; set; }
    float UOrientation { get; set; }
    double Speed { get; set; }
    double Acceleration { get; set; }
}
