/*
 * Exposes one read-only three-dimensional point as a tool offset.
 */
using CALBETOR.Core.Geometry;

namespace BioAssemblyBot.Core.Calibration.ToolSensor
{
    public interface IToolOffsetProvider
    {
        Point3d Offset { get; }
    }
}
