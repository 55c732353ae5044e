using System.Collections.Generic;
using Newtonsoft.Json;

namespace Calbetor.Data.Pipette.ToolPath
{
    /// <summary>
    /// The pipette protocol file (PipettePathData.json): named paths and the way points of all paths.
    /// </summary>
    public sealed class PipettePathData
    {
        public List<PipettePath> Paths { get; set; } = new List<PipettePath>();

        public List<PipetteWayPoint> WayPoints { get; set; } = new List<PipetteWayPoint>();

        /// <summary>
        /// Reads the protocol from its JSON text; null for empty text.
        /// </summary>
        public static PipettePathData Parse(string json) => JsonConvert.DeserializeObject<PipettePathData>(json);
    }

    /// <summary>
    /// A named pipette path; its way points name it in <see cref="PipetteWayPoint.PathName"/>.
    /// </summary>
    public sealed class PipettePath
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// A robot placement: position X, Y, Z and rotations U, V, W.
    /// </summary>
    public sealed class PipettePlacement
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double U { get; set; }
        public double V { get; set; }
        public double W { get; set; }
    }

    /// <summary>
    /// The volume to handle at one well of a microplate.
    /// </summary>
    public sealed class PipetteWellVolume
    {
        public int WellIndex { get; set; }
        public double Volume { get; set; }
    }

    /// <summary>
    /// One step of a pipette path, carried out in <see cref="Order"/>.
    /// </summary>
    public sealed class PipetteWayPoint
    {
        public string Name { get; set; }
        public string PathName { get; set; }
        public int Order { get; set; }
        public bool IsNotDisabled { get; set; } = true;
        public PipetteAction Action { get; set; }
        public PipetteToolType PipetteToolType { get; set; }
        public PipetteToolSpeed ToolSpeed { get; set; }
        public double MoveSpeed { get; set; }
        public double MoveAcceleration { get; set; }
        public PipettePlacement Placement { get; set; } = new PipettePlacement();

        /// <summary>Microlitres per second; 0 takes the default rate.</summary>
        public double Rate { get; set; }

        /// <summary>Microlitres.</summary>
        public double Volume { get; set; }

        public int RepetitionCount { get; set; }
        public double Duration { get; set; }
        public string RockerStageName { get; set; }
        public PipettePath PathToFollow { get; set; }
        public string MicroplateName { get; set; }
        public bool IsVolumeVarying { get; set; }
        public List<PipetteWellVolume> WellVolumes { get; set; } = new List<PipetteWellVolume>();
        public bool IsPathFollowedBetweenWells { get; set; }
        public int WellCountBetweenFollowingPath { get; set; }
        public string TipStationName { get; set; }
        public string TipWasteStationName { get; set; }
    }
}
