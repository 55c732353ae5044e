using System;
using System.Collections.Generic;
using CALBETOR.Core.Geometry;

namespace BioAssemblyBot.Core.Containers
{
    /// <summary>
    /// A rack of tips laid out in rows and columns. The three corner locations fix the grid. Row
    /// and column counts start at 1 so a new rack is never zero by zero.
    /// </summary>
    public sealed class TipStation
    {
        private string _name = string.Empty;
        private int _rowCount = 1; //default value is 1
        private int _colCount = 1; //default value is 1

        private double _tipLength;
        private double _pipetteApproachDistance = 20;
        private double _singleCellApproachDistance = 20;

        /// <summary>
        /// Backing field for the obsolete ApproachDistance, kept only so older files still
        /// deserialize.
        /// </summary>
        private double _singleApproachDistance;
        private SixAxisPoint _firstTipLocation = new SixAxisPoint(new Point3d(0, 0, 0), new PointUVW(0, 0, 0));
        private SixAxisPoint _firstRowLastTipLocation = new SixAxisPoint(new Point3d(0, 0, 0), new PointUVW(0, 0, 0));
        private SixAxisPoint _lastTipLocation = new SixAxisPoint(new Point3d(0, 0, 0), new PointUVW(0, 0, 0));
        private TipVolume _tipVolume = TipVolume.Microliter1000ul;
        private ToolTipOperationShape _tipPickUpShape = ToolTipOperationShape.SingleTip;
        private List<int> _tips = new List<int>();

        public TipStation()
        { }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public int RowCount
        {
            get { return _rowCount; }
            set { _rowCount = value; }
        }

        public int ColumnCount
        {
            get { return _colCount; }
            set { _colCount = value; }
        }

        public SixAxisPoint FirstTipLocation
        {
            get { return _firstTipLocation; }
            set { _firstTipLocation = value; }
        }

        public SixAxisPoint FirstRowLastTipLocation
        {
            get { return _firstRowLastTipLocation; }
            set { _firstRowLastTipLocation = value; }
        }

        public SixAxisPoint LastTipLocation
        {
            get { return _lastTipLocation; }
            set { _lastTipLocation = value; }
        }

        public double TipLength
        {
            get { return _tipLength; }
            set { _tipLength = value; }
        }

        /// <summary>
        /// Gets or sets the distance away from a target non-approach point to move in a straight line
        /// before moving in towards the final target point along the straight line target path.
        /// This distance is used for pipettes.
        /// </summary>
        /// <remarks>
        /// <para>The approach path is broken into three path segments.  
        /// The first path segment is a free move protected by IOctopusMotion32::PTP from the current position to the approach
        /// distance position along a straight line path, except that the axis rotations are coordinated to match the
        /// arrival to the target rotations as closely as possible.
        /// </para>
        /// <para>
        /// The second path segment is a straight-line free move protected by IOctopusMotion32::JIA
        /// from the non-approach distance position along a straight line path towards the target point.  The 
        /// final arrival on the target position and rotation path is synchronized.
        /// </para>
        /// <para>
        /// The third path optionally occurs if a final approach vector different from
        /// the main approach vector is required.
        /// </para>
        /// </remarks>
        public double PipetteApproachDistance
        {
            get { return _pipetteApproachDistance; }
            set { _pipetteApproachDistance = value; }
        }

        /// <summary>
        /// Gets or sets the distance away from a target non-approach point to move in a straight line
        /// before moving in towards the final target point along the straight line target path.
        /// This distance is used for Single Cell.
        /// </summary>
        /// <remarks>
        /// <para>The approach path is broken into three path segments.  
        /// The first path segment is a free move protected by IOctopusMotion32::PTP from the current position to the approach
        /// distance position along a straight line path, except that the axis rotations are coordinated to match the
        /// arrival to the target rotations as closely as possible.
        /// </para>
        /// <para>
        /// The second path segment is a straight-line free move protected by IOctopusMotion32::JIA
        /// from the non-approach distance position along a straight line path towards the target point.  The 
        /// final arrival on the target position and rotation path is synchronized.
        /// </para>
        /// <para>
        /// The third path optionally occurs if a final approach vector different from
        /// the main approach vector is required.
        /// </para>
        /// </remarks>
        public double SingleCellApproachDistance
        {
            get { return _singleCellApproachDistance; }
            set { _singleCellApproachDistance = value; }
        }

        /// <summary>
        /// Gets or sets the distance away from a target non-approach point to move in a straight line
        /// before moving in towards the final target point along the straight line target path.
        /// </summary>
        /// <remarks>
        /// <para>The approach path is broken into three path segments.  
        /// The first path segment is a free move protected by IOctopusMotion32::PTP from the current position to the approach
        /// distance position along a straight line path, except that the axis rotations are coordinated to match the
        /// arrival to the target rotations as closely as possible.
        /// </para>
        /// <para>
        /// The second path segment is a straight-line free move protected by IOctopusMotion32::JIA
        /// from the non-approach distance position along a straight line path towards the target point.  The 
        /// final arrival on the target position and rotation path is synchronized.
        /// </para>
        /// <para>
        /// The third path optionally occurs if a final approach vector different from
        /// the main approach vector is required.
        /// </para>
        /// </remarks>
        [Obsolete("Do not use; use PipetteApproachDistance or SingleCellApproachDistance instead.  This exists only to load existing data for auto-upgrades of PROD data.  See TipStationData::GetTipStations() for details.")]
        public double ApproachDistance
        {
            get { return _singleApproachDistance; }
            set { _singleApproachDistance = value; }
        }

        public TipVolume TipVolume
        {
            get { return _tipVolume; }
            set { _tipVolume = value; }
        }

        public ToolTipOperationShape TipPickUpShape
        {
            get { return _tipPickUpShape; }
            set { _tipPickUpShape = value; }
        }

        /// <summary>
        /// Setting this stores the caller's list itself, so later changes the caller makes to that
        /// list show up here.
        /// </summary>
        public List<int> Tips
        {
            get { return _tips; }
            set { _tips = value; }
        }
    }
}
