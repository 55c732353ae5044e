/*
 * A physical object for the light tower that forwards provider, center pose and size unchanged.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.ToolSensor;

namespace BioAssemblyBot.Core.Containers
{
    public class LightTower : PhysicalObject
    {
        public LightTower(IPhysicalProvider physical, SixAxisPoint center, Point3d size)
            : base(physical, center, size)
        {
        }

    }
}
