/*
 * Describes a well plate by its well counts, height and ridge offset. XmlInclude lets
 * XmlSerializer read and write the six fixed-size subclasses through this base type.
 * GenerateWellPlateCellPositions turns well names such as B1 or D12 into robot poses by linear
 * interpolation between the A1 and H12 centres. Only the 96-well layout is handled.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using CALBETOR.Core.Geometry;

namespace BioAssemblyBot.Core.Physical
{
    [Serializable]
    [XmlInclude(typeof(WellPlate384))]
    [XmlInclude(typeof(WellPlate96))]
    [XmlInclude(typeof(WellPlate54))]
    [XmlInclude(typeof(WellPlate24))]
    [XmlInclude(typeof(WellPlate12))]
    [XmlInclude(typeof(WellPlate6))]
    public class WellPlate : PhysicalObject, IWellPlate
    {
        #region Constructor Methods

        public WellPlate()
            : base(null)
        {
        }

        public WellPlate(
            IPhysicalProvider physical,
            int numWellsX,
            int numWellsY,
            float heightZ,
            float ridgeOffsetZ)
            : base(physical)
        {
            NumWellsX = numWellsX;
            NumWellsY = numWellsY;
            HeightZ = heightZ;
            RidgeOffsetZ = ridgeOffsetZ;
        }

        #endregion Constructor Methods

        #region Public Properties

        [XmlAttribute]
        public int NumWellsX { get; set; }

        [XmlAttribute]
        public int NumWellsY { get; set; }

        [XmlAttribute]
        public float HeightZ { get; set; }

        [XmlAttribute]
        public float RidgeOffsetZ { get; set; }

        #endregion Public Properties

        #region Public Methods

        public static List<SixAxisPoint> GenerateWellPlateCellPositions(Point3d wellPlateA1,
                                                                        Point3d wellPlateH12,
                                                                        float wellPlateTopZHeight,
                                                                        PointUVW rotation,
                                                                        int wellPlateType,
                                                                        List<string> requestedPositions)
        {
            var targetPositions = new List<SixAxisPoint>();
            // Rows A to H step along X and columns 1 to 12 along Y, so the A1 to H12 span is
            // divided into 7 and 11 gaps. For example, A1 at X 0 and H12 at X 63 give a spacing of
            // 9, so row C lands at X 18.
            if (wellPlateType == 96)
            {
                var xSpacing = (wellPlateH12.X - wellPlateA1.X) / 7;
                var ySpacing = (wellPlateH12.Y - wellPlateA1.Y) / 11;
                foreach (var p in requestedPositions)
                {
                    // Only the length is checked here. Letters and digits are not range-checked,
                    // so a name outside A1 to H12 is placed by the same formula.
                    if (p.Length < 2 || p.Length > 3)
                    {
                        throw new NotSupportedException("Target string is " + p +
                                                        ", but expected something like B1, or D12. May " +
                                                        "only specify 1 target.");
                    }
                    // The character code minus 65 maps uppercase 'A' to row 0 and 'H' to row 7.
                    float x = p[0] - 65; // ASCII A=65.
                    x = x * xSpacing + wellPlateA1.X;
                    float y;
                    switch (p.Length)
                    {
                        case 2:
                            // A single digit maps '1' to column 0. Two-digit columns are parsed
                            // instead, so "D12" gives 11, which times ySpacing lands on H12's Y.
                            y = p[1] - 49; // ASCII 1=49.
                            break;

                        case 3:
                            y = int.Parse(p.Substring(1)) - 1;
                            break;

                        default:
                            throw new NotSupportedException("Target string is " + p +
                                                            ", but expected something like B1, or D12. May " +
                                                            "only specify 1 target.");
                    }
                    y = y * ySpacing + wellPlateA1.Y;
                    // Every pose shares the given top Z height and rotation; only X and Y vary
                    // between wells.
                    targetPositions.Add(new SixAxisPoint(new Point3d(x, y, wellPlateTopZHeight), new Point3d(rotation.U, rotation.V, rotation.W)));
                }
            }
            else
            {
                // Any wellPlateType other than 96 throws, even when requestedPositions is empty.
                throw new NotImplementedException($"WellPlate type {wellPlateType} is not implemented.");
            }

            return targetPositions;
        }

        #endregion Public Methods
    }
}
