/*
 * Holds the settings of one wash station: its name, approach distances for pipette and single-cell
 * tools, its location, and the size and fill level of its container. WashStationPhysical reads
 * CenterAreaLocation as the top center of the box, and ContainerLength, ContainerWidth and
 * ContainerHeight as its size, when it builds the station's obstacle.
 */
using CALBETOR.Core.Geometry;

namespace BioAssemblyBot.Core.Containers
{
    public sealed class WashStation
    {
        public const double WASH_STATION_LENGTH_DEFAULT = 86;
        public const double WASH_STATION_WIDTH_DEFAULT = 26;
        public const double WASH_STATION_HEIGHT_DEFAULT = 34;
        /// <summary>
        /// The default fill level, 29, sits below the default container height of 34.
        /// </summary>
        public const double WASH_STATION_FILL_LEVEL_HEIGHT_DEFAULT = 29;

        private string _name = string.Empty;
        /// <summary>
        /// Both approach distances start at 0 here, while TipStation starts its own at 20.
        /// </summary>
        private double _pipetteApproachDistance;
        private double _singleCellApproachDistance;
        private SixAxisPoint _centerAreaLocation = new SixAxisPoint();
        private double _containerLength = WASH_STATION_LENGTH_DEFAULT;
        private double _containerWidth = WASH_STATION_WIDTH_DEFAULT;
        /// <summary>
        /// Changing the height also moves the obstacle built by WashStationPhysical, because that
        /// obstacle's center is derived from CenterAreaLocation and this height.
        /// </summary>
        private double _containerHeight = WASH_STATION_HEIGHT_DEFAULT;
        private double _fillLevelHeight = WASH_STATION_FILL_LEVEL_HEIGHT_DEFAULT;

        public WashStation()
        { }

        public string Name
        {
            get { return this._name; }
            set { this._name = value; }
        }

        public double PipetteApproachDistance
        {
            get { return this._pipetteApproachDistance; }
            set { this._pipetteApproachDistance = value; }
        }

        public double SingleCellApproachDistance
        {
            get { return this._singleCellApproachDistance; }
            set { this._singleCellApproachDistance = value; }
        }

        public SixAxisPoint CenterAreaLocation
        {
            get { return this._centerAreaLocation; }
            set { this._centerAreaLocation = value; }
        }

        public double ContainerLength
        {
            get { return this._containerLength; }
            set { this._containerLength = value; }
        }

        public double ContainerWidth
        {
            get { return this._containerWidth; }
            set { this._containerWidth = value; }
        }

        public double ContainerHeight
        {
            get { return this._containerHeight; }
            set { this._containerHeight = value; }
        }

        public double FillLevelHeight
        {
            get { return this._fillLevelHeight; }
            set { this._fillLevelHeight = value; }
        }
    }
}
