/*
 * Wraps a MediaStation as a physical object. The station stores the center of the container's top
 * area, so the constructor converts that point with the container height to the center the base
 * expects. It uses length, width and height as the size.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.ToolSensor;

namespace BioAssemblyBot.Core.Containers
{
    public sealed class MediaStationPhysical : PhysicalObject
    {
        public MediaStation Station;

        public MediaStationPhysical()
            : base(null)
        {
        }

        public MediaStationPhysical(MediaStation currentStation, IPhysicalProvider physical)
            : base(physical, PhysicalObject.AdjustFromTopCenterToTrueCenter(currentStation.CenterAreaLocation, currentStation.ContainerHeight), new Point3d((float)currentStation.ContainerLength, (float)currentStation.ContainerWidth, (float)currentStation.ContainerHeight))
        {
            Station = currentStation;
        }
    }
}
