/*
 * Wraps a WasteStation as a PhysicalObject. The station's center-area location, passed through
 * AdjustFromTopCenterToTrueCenter with the container height, and its length, width and height are
 * handed to the base.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Physical; 
using log4net;

namespace BioAssemblyBot.Core.Containers
{
    public sealed class WasteStationPhysical : PhysicalObject
    {
        public WasteStation Station;

        /// <summary>
        /// Leaves Station null and passes a null provider.
        /// </summary>
        public WasteStationPhysical() : base(null) { }

        /// <summary>
        /// currentStation is dereferenced in the base call, so it must not be null; its dimensions
        /// are narrowed to float.
        /// </summary>
        public WasteStationPhysical(WasteStation currentStation, IPhysicalProvider physical)
           : base(physical, AdjustFromTopCenterToTrueCenter(currentStation.CenterAreaLocation, currentStation.ContainerHeight), new Point3d((float)currentStation.ContainerLength, (float)currentStation.ContainerWidth, (float)currentStation.ContainerHeight))
        {
            Station = currentStation;
        }
    }
}
