using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Calbetor.Data.SingleCell.ToolPath
{
    /// <summary>
    /// The single-cell protocol file (SingleCellPathData.json): named paths and the way points of
    /// the whole protocol.
    /// </summary>
    public sealed class SingleCellPathData
    {
        public string Name { get; set; }

        public List<SingleCellPath> Paths { get; set; } = new List<SingleCellPath>();

        public List<SingleCellWayPoint> WayPoints { get; set; } = new List<SingleCellWayPoint>();

        /// <summary>
        /// Reads the protocol from its JSON text; null for empty text.
        /// </summary>
        public static SingleCellPathData Parse(string json) => JsonConvert.DeserializeObject<SingleCellPathData>(json);

        /// <summary>
        /// The whole protocol as one path: its name and all its way points.
        /// </summary>
        public SingleCellPath AsPath() => new SingleCellPath { Name = Name, WayPoints = WayPoints.ToList() };
    }

    /// <summary>
    /// A list of way points carried out in sequence-number order.
    /// </summary>
    public class SingleCellWorkflow
    {
        public string Name { get; set; }

        public List<SingleCellWayPoint> WayPoints { get; set; } = new List<SingleCellWayPoint>();
    }

    /// <summary>
    /// A named path of a sub-region; way points follow it through PathToFollow.
    /// </summary>
    public sealed class SingleCellPath : SingleCellWorkflow
    {
        public string SubRegionName { get; set; }
    }

    /// <summary>
    /// A robot placement: position X, Y, Z and rotations U, V, W.
    /// </summary>
    public sealed class SingleCellPlacement
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double U { get; set; }
        public double V { get; set; }
        public double W { get; set; }
    }

    /// <summary>
    /// One step of a single-cell protocol.
    /// </summary>
    public sealed class SingleCellWayPoint
    {
        public string Name { get; set; }
        public int SequenceNumber { get; set; }

        /// <summary>
        /// The step's own sequence number, or 0 when it has none.
        /// </summary>
        public int TryGetStepSequenceNumber() => SequenceNumber;

        public SingleCellAction Action { get; set; }
        public SingleCellToolSpeed ToolSpeed { get; set; }
        public double MoveSpeed { get; set; }
        public double MoveAcceleration { get; set; }
        public SingleCellPlacement Placement { get; set; } = new SingleCellPlacement();

        /// <summary>The path this step belongs to (clog-burst paths name theirs here).</summary>
        public SingleCellPath Path { get; set; }

        /// <summary>The path a FollowPath step runs.</summary>
        public SingleCellPath PathToFollow { get; set; }

        /// <summary>Seconds.</summary>
        public double Duration { get; set; }

        public float PressureMbar { get; set; }
        public float HoldingPressureMbar { get; set; }
        public int NumberOfEvents { get; set; }
        public int LowerEventThreshold { get; set; }
        public int UpperEventThreshold { get; set; }
        public bool HasTipExtension { get; set; }
        public bool AspirationMustContainEvents { get; set; }
        public int NumberOfFailuresBeforeStopping { get; set; }
        public double SingleCellApproachDistance { get; set; }
        public int Iterations { get; set; }
        public int? PlateType { get; set; }
        public SingleCellMicroplateWellTraversalPathType MicroplateWellTraversalPathType { get; set; }
        public bool IsPathFollowedBetweenWells { get; set; }
        public int WellCountBetweenFollowingPath { get; set; }
        public SingleCellToolWashSequenceType WashSequenceType { get; set; }
        public int WashIterations { get; set; }

        public string MicroplateName { get; set; }
        public string MediaStationName { get; set; }
        public string WasteStationName { get; set; }
        public string WashStationName { get; set; }
        public string TipStationName { get; set; }
        public string TipExtensionStationName { get; set; }
        public string TipExtensionWasteStationName { get; set; }

        /// <summary>The way point at the lower left of the stage, whose micrometer offset the readiness check looks at.</summary>
        public bool IsLowerLeft { get; set; }

        public string CurrentMicrometerAzimuthAndDistanceFromOffsetId { get; set; }
    }
}
