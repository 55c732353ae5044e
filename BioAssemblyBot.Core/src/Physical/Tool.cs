/*
 * Models a tool the robot can carry: its type, identifier, holder, readiness and the storage bays
 * it may not be placed in. The main constructor fills in an approximate size and offset position
 * for three ambient tool types when none is present, and logs a warning each time. Callers can
 * poll readiness with BlockTaskUntilReady, check a bay number against the comma-separated disallow
 * list, and compare positions within a tolerance.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using CALBETOR.Core.Geometry;
using log4net;

namespace BioAssemblyBot.Core.Physical
{
    [Serializable]
    [DataContract(IsReference = true)]
    public class Tool : PhysicalObject
    {
        #region Constructor Fields

        private static readonly ILog _log = LogManager.GetLogger(typeof(Tool));

        #endregion Constructor Fields

        #region Constructor Methods

        /// <summary>
        /// Size and Position are tested only after base(physical) has run, so a value already
        /// present at that point is kept. Tool types outside the three switch cases keep a null
        /// size or position.
        /// </summary>
        public Tool(IPhysicalProvider physical, ToolType type, Guid identifier, bool ready = true, float maximumTimeToGetReady = 0)
            : base(physical)
        {
            ToolType = type;
            ToolHolder = null;
            Ready = ready;
            MaximumTimeToGetReady = maximumTimeToGetReady;
            Identifier = identifier;
            if (Size == null)
            {
                switch (type)
                {
                    case ToolType.AmbientPipette8Channel:
                        Size = new Point3d(193.31, 119.16, 192.28);
                        _log.Warn($"Size for tool type {type} not available from the driver. Using approximate size ({Size.X}, {Size.Y}, {Size.Z}).");
                        break;
                    case ToolType.AmbientMechanicalDispense:
                        Size = new Point3d(150, 130, 210);
                        _log.Warn($"Size for tool type {type} not available from the driver. Using approximate size ({Size.X}, {Size.Y}, {Size.Z}).");
                        break;
                    case ToolType.AmbientLargeCapacity:
                        Size = new Point3d(130, 145, 200);
                        _log.Warn($"Size for tool type {type} not available from the driver. Using approximate size ({Size.X}, {Size.Y}, {Size.Z}).");
                        break;
                }
            }

            // Each fallback offset moves along one axis only, with zero rotation: X for the
            // 8-channel pipette and Y for the other two types.
            if (Position == null)
            {
                switch (type)
                {
                    case ToolType.AmbientPipette8Channel:
                        Position = new SixAxisPoint(-18.9, 0, 0, 0, 0, 0);
                        _log.Warn($"XYZ position for tool type {type} not available from the driver. Using approximate position ({Position.XYZ.X}, {Position.XYZ.Y}, {Position.XYZ.Z}).");
                        break;
                    case ToolType.AmbientMechanicalDispense:
                        Position = new SixAxisPoint(0, 30, 0, 0, 0, 0);
                        _log.Warn($"XYZ position for tool type {type} not available from the driver. Using approximate position ({Position.XYZ.X}, {Position.XYZ.Y}, {Position.XYZ.Z}).");
                        break;
                    case ToolType.AmbientLargeCapacity:
                        Position = new SixAxisPoint(0, -42.5, 0, 0, 0, 0);
                        _log.Warn($"XYZ position for tool type {type} not available from the driver. Using approximate position ({Position.XYZ.X}, {Position.XYZ.Y}, {Position.XYZ.Z}).");
                        break;
                }
            }
        }

        /// <summary>
        /// Passes a null provider to the base and leaves every property at its default.
        /// </summary>
        public Tool()
            : base(null)
        {
        }

        #endregion Constructor Methods

        #region Public Properties

        [DataMember]
        [XmlAttribute]
        public ToolType ToolType { get; set; }

        /// <summary>
        /// XmlSerializer finds ShouldSerialize methods by naming convention, so an empty Guid makes
        /// it leave the Identifier attribute out.
        /// </summary>
        public bool ShouldSerializeIdentifier()
        {
            return Identifier != Guid.Empty;
        }

        [DataMember]
        [XmlAttribute]
        public Guid Identifier { get; set; }

        [DataMember]
        [XmlIgnore]
        public IToolHolder ToolHolder { get; set; }

        /// <summary>
        /// Ready has no DataMember and is XmlIgnore, so neither serializer carries it, and it
        /// starts from the constructor argument.
        /// </summary>
        [XmlIgnore]
        public bool Ready { get; set; }

        /// <summary>
        /// BlockTaskUntilReady reads this value as milliseconds.
        /// </summary>
        [XmlIgnore]
        public float MaximumTimeToGetReady { get; set; }

        /// <summary>
        /// Same convention: a null or empty list leaves the element out of the XML.
        /// </summary>
        public bool ShouldSerializeDisallowedStorageBayNumbers()
        {
            return !string.IsNullOrEmpty(DisallowedStorageBayNumbers);
        }

        [DataMember]
        public string DisallowedStorageBayNumbers { get; set; }

        /// <summary>
        /// A tool that works from its storage bay and is never powered through the robot tool output.
        /// </summary>
        [DataMember]
        [XmlAttribute]
        public bool IsBayTool { get; set; }

        /// <summary>
        /// A tool the vision tip detector can find, whether or not it dispenses.
        /// </summary>
        [DataMember]
        [XmlAttribute]
        public bool VisionDetectable { get; set; }
        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Polls Ready every 50 ms until it turns true, MaximumTimeToGetReady milliseconds pass, or
        /// cancellation is seen, and then returns Ready as it stands. With the default limit of 0
        /// the loop body never runs, so the result is simply the current Ready.
        /// </summary>
        public async Task<bool> BlockTaskUntilReady(CancellationToken cancellationToken)
        {
            var startTime = DateTime.UtcNow;
            while (!Ready &&
                   DateTime.UtcNow.Subtract(startTime).TotalMilliseconds < MaximumTimeToGetReady)
            {
                // The token is checked only between delays and is not passed to Task.Delay, so a
                // cancellation can take up to one 50 ms step to be noticed.
                if (cancellationToken != CancellationToken.None && cancellationToken.IsCancellationRequested)
                {
                    _log.Info("BlockTaskUntilReady() cancellation requested.");
                    return Ready;
                }
                await Task.Delay(50);
            }

            return Ready;
        }
        public string FriendlyName()
        {
            return Utilities.DescriptionAttr(ToolType);
        }

        /// <summary>
        /// Returns false only when the bay number appears in the disallow list once spaces are
        /// removed. For example, the string "2, 5" becomes ["2","5"], so bay 5 gives false and bay
        /// 3 gives true.
        /// </summary>
        public bool IsAppropriateStorageBay(int storageBayNumber)
        {
            if (string.IsNullOrEmpty(DisallowedStorageBayNumbers)) { return true; }
            var bayNos = this.DisallowedStorageBayNumbers.Replace(" ", string.Empty).Split(',');
            if (bayNos.Length == 0) { return true; }
            // Entries are compared as exact strings against the number's ToString form.
            return !bayNos.Contains(storageBayNumber.ToString());
        }

        /// <summary>
        /// Whether the given position equals this tool's position in each of the six fields, within the tolerance.
        /// </summary>
        public bool PositionMatches(SixAxisPoint position, double tolerance = 0.01)
        {
            // When either side is null the result is a plain == comparison, so two nulls match.
            // Otherwise each of the six differences must lie within the tolerance.
            if (Position == null || position == null) { return Position == position; }
            var xyz = Position.XYZ - position.XYZ;
            var uvw = Position.UVW - position.UVW;
            // With the default tolerance of 0.01, an X difference of 0.005 passes, but a
            // difference of 0.02 on any one axis fails.
            return new[] { xyz.X, xyz.Y, xyz.Z, uvw.U, uvw.V, uvw.W }.All(d => Math.Abs(d) <= tolerance);
        }

        #endregion Public Methods
    }
}
