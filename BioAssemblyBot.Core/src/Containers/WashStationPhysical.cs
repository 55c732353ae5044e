using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Physical;

namespace BioAssemblyBot.Core.Containers
{
    /// <summary>
    /// Represents the physical properties of the wash 
    /// stations configured.
    /// </summary>
    public sealed class WashStationPhysical : PhysicalObject
    {
        /// <summary>
        /// The wash station this physical object represents.
        /// </summary>
        public WashStation Station;

        /// <summary>
        /// Initializes a new instance of the WashStationPhysical class.
        /// </summary>
        public WashStationPhysical()
            : base(null)
        { }

        /// <summary>
        /// Initializes a new instance of the WashStationPhysical class.
        /// </summary>
        /// <param name="currentStation">The wash station whose location and container size are used.</param>
        /// <param name="physical">The physical object provider we will be calculating
        /// obstacles for; typically supplied using a fully configured Robot object.</param>
        public WashStationPhysical(WashStation currentStation, IPhysicalProvider physical)
            : base(physical, 
                AdjustFromTopCenterToTrueCenter(currentStation.CenterAreaLocation,
                currentStation.ContainerHeight),
                new Point3d((float)currentStation.ContainerLength,
                (float)currentStation.ContainerWidth,
                (float)currentStation.ContainerHeight)
                )
        {
            // The obstacle box is centred from CenterAreaLocation moved by ContainerHeight, with
            // the container's length, width and height as its size. The stored Station reference
            // is the same object that was passed in, so later edits to the station do not move the
            // box.
            Station = currentStation;
        }
    }
}
