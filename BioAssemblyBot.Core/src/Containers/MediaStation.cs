using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Physical;

namespace BioAssemblyBot.Core.Containers
{
    /// <summary>
    /// Plain settings object saved as JSON through MediaStationData; a new station starts with the
    /// 18 x 18 x 34 defaults below.
    /// </summary>
    public sealed class MediaStation
    {
        public const double MEDIA_STATION_LENGTH_DEFAULT = 18.0;
        public const double MEDIA_STATION_WIDTH_DEFAULT = 18.0;
        public const double MEDIA_STATION_HEIGHT_DEFAULT = 34.0;

        /// <summary>
        /// This is the distance between the bottom of the container and the end of the pipette tip or the tip of the flame tool.
        /// </summary>
        public const double SINGLE_CELL_TIP_HEIGHT_FROM_BOTTOM_DEFAULT = 1.0;

        /// <summary>
        /// Name starts empty, but MediaContainerName starts null, so callers must handle a null
        /// container name.
        /// </summary>
        private string _mName = string.Empty;
        private string _mMediaContainerName;
        private double _mPipetteApproachDistance;
        private double _mSingleCellApproachDistance;
        private double _mContainerLength = MEDIA_STATION_LENGTH_DEFAULT;
        private double _mContainerWidth = MEDIA_STATION_WIDTH_DEFAULT;
        private double _mContainerHeight = MEDIA_STATION_HEIGHT_DEFAULT;
        /// <summary>
        /// Default tip height is 1.0 above the container bottom.
        /// </summary>
        private double _mSingleCellTipHeightFromBottom = SINGLE_CELL_TIP_HEIGHT_FROM_BOTTOM_DEFAULT;
        /// <summary>
        /// Starts as a new point, not null, so a station that was never configured still has a
        /// location object to read.
        /// </summary>
        private SixAxisPoint _mCenterAreaLocation = new SixAxisPoint();

        /// <summary>
        /// Name for the media station
        /// </summary>
        public string Name
        {
            get => _mName;
            set => _mName = value;
        }

        /// <summary>
        /// Name for the media container mounted on the media station
        /// </summary>
        public string MediaContainerName
        {
            get => _mMediaContainerName;
            set => _mMediaContainerName = value;
        }

        /// <summary>
        /// The distance above the media station that the pipette tip should be guided above before starting the pickup location
        /// </summary>
        public double PipetteApproachDistance
        {
            get => _mPipetteApproachDistance;
            set => _mPipetteApproachDistance = value;
        }

        /// <summary>
        /// The distance above the media station that the flame tool tip should be guided above before starting the pickup location
        /// </summary>
        public double SingleCellApproachDistance
        {
            get => _mSingleCellApproachDistance;
            set => _mSingleCellApproachDistance = value;
        }

        /// <summary>
        /// The length (X) of the container attached onto the media station
        /// </summary>
        public double ContainerLength
        {
            get => _mContainerLength;
            set => _mContainerLength = value;
        }
        /// <summary>
        /// The width (Y) of the container attached onto the media station
        /// </summary>
        public double ContainerWidth
        {
            get => _mContainerWidth;
            set => _mContainerWidth = value;
        }
        /// <summary>
        /// The height (Z) of the container attached onto the media station
        /// </summary>
        public double ContainerHeight
        {
            get => _mContainerHeight;
            set => _mContainerHeight = value;
        }
        /// <summary>
        /// The distance between the bottom of the container and the end of the pipette tip or the tip of the flame tool
        /// </summary>
        public double SingleCellTipHeightFromBottom
        {
            get => _mSingleCellTipHeightFromBottom;
            set => _mSingleCellTipHeightFromBottom = value;
        }
        /// <summary>
        /// The center (X,Y,Z) of the top, inner-most area of the container attached onto the media station
        /// </summary>
        public SixAxisPoint CenterAreaLocation
        {
            get => _mCenterAreaLocation;
            set => _mCenterAreaLocation = value;
        }
    }
}
