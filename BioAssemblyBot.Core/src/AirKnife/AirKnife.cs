/*
 * An air knife PhysicalObject at a given center, always built with base point (20, 10, 20).
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Physical;

namespace BioAssemblyBot.Core.AirKnife
{
    public sealed class AirKnife : PhysicalObject
    {
        public AirKnife(IPhysicalProvider physical, SixAxisPoint center)
            : base(physical, center, new Point3d(20, 10, 20))
        { }
    }
}
