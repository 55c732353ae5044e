using System;
using System.Globalization;

namespace BioAssemblyBot.Epson.SpelPoints
{
    /// <summary>
    /// Describes a robot point in 6 axes space: X, Y, Z, U, V and W.
    /// Generally, this is the only point space supported by SPEL+ commands for curve functions.
    /// </summary>
    public sealed class SixAxisSpelPoint : ISpelPoint
    {
        /// <summary>
        /// The X position.
        /// </summary>
        private double _x;
        public double X
        {
            get { return _x; }
            set { _x = value; }
        }

        /// <summary>
        /// The Y position.
        /// </summary>
        private double _y;
        public double Y
        {
            get { return _y; }
            set { _y = value; }
        }

        /// <summary>
        /// The Z position.
        /// </summary>
        private double _z;
        public double Z
        {
            get { return _z; }
            set { _z = value; }
        }

        /// <summary>
        /// The U rotation of the tool (roll).
        /// </summary>
        private double _u;
        public double U
        {
            get { return _u; }
            set { _u = value; }
        }

        /// <summary>
        /// The V rotation of the tool (pitch).
        /// </summary>
        private double _v;
        public double V
        {
            get { return _v; }
            set { _v = value; }
        }

        /// <summary>
        /// The W rotation of the tool (yaw).
        /// </summary>
        private double _w;
        public double W
        {
            get { return _w; }
            set { _w = value; }
        }

        /// <summary>
        /// The robot coordinate space identifier.
        /// </summary>
        private int _coordinateSpace;
        public int CoordinateSpace
        {
            get { return _coordinateSpace; }
            set { _coordinateSpace = value; }
        }

        /// <summary>
        /// The robot arm (righty or lefty).
        /// </summary>
        private Arm _arm;
        public Arm RobotArm
        {
            get { return _arm; }
            set { _arm = value; }
        }

        /// <summary>
        /// The robot elbow inclination (above or below).
        /// </summary>
        private Elbow _elbow;
        public Elbow RobotElbow
        {
            get { return _elbow; }
            set { _elbow = value; }
        }

        /// <summary>
        /// The robot wrist rotation (flipped or not flipped)
        /// </summary>
        private Wrist _wrist;
        public Wrist RobotWrist
        {
            get { return _wrist; }
            set { _wrist = value; }
        }

        /// <summary>
        /// The robot internal J4Flag.
        /// </summary>
        private bool _j4Flag;
        public bool J4Flag
        {
            get { return _j4Flag; }
            set { _j4Flag = value; }
        }

        /// <summary>
        /// The robot internal J6Flag.
        /// </summary>
        private bool _j6Flag;
        public bool J6Flag
        {
            get { return _j6Flag; }
            set { _j6Flag = value; }
        }

        /// <summary>
        /// Defaults are Righty, Above, Flipped, and both J flags off, in coordinate space 0.
        /// </summary>
        public SixAxisSpelPoint()
        {
            RobotArm = Arm.Righty;
            RobotElbow = Elbow.Above;
            RobotWrist = Wrist.Flipped;
            J4Flag = false;
            J6Flag = false;
            CoordinateSpace = 0;
        }

        public SixAxisSpelPoint(double x, double y, double z, double u, double v, double w, Arm arm, Elbow elbow, Wrist wrist, bool j4, bool j6, int coordinateSpace)
        {
            X = x;
            Y = y;
            Z = z;
            U = u;
            V = v;
            W = w;
            J4Flag = j4;
            J6Flag = j6;
            RobotElbow = elbow;
            RobotWrist = wrist;
            RobotArm = arm;
            CoordinateSpace = coordinateSpace;
        }

        /// <summary>
        /// Converts this point to the Core 6-axis point. Will lose information in the process (for example arm, etc...).
        /// </summary>
        /// <returns>The equivalent 6-axis point.</returns>
        public CALBETOR.Core.Geometry.SixAxisPoint ToSixAxisPoint()
        {
            return new CALBETOR.Core.Geometry.SixAxisPoint
            {
                XYZ = new CALBETOR.Core.Geometry.Point3d(X, Y, Z),
                UVW = new CALBETOR.Core.Geometry.PointUVW(U, V, W)
            };
        }

        /// <summary>
        /// This method will render this point to a partial SPEL+ command-specific point. 
        /// </summary>
        /// <param name="renderEnum">The enum that indicates what data (e.g. position, rotation, etc.) should be included in the rendered expression.</param>
        public string ToPointExpression(SpelPointRenderEnum renderEnum)
        {
            switch (renderEnum)
            {
                case SpelPointRenderEnum.All:
                    var armString = RobotArm == Arm.Righty ? "/R" : "/L";
                    // Each pose field renders as one of two tokens. None falls into the
                    // non-matching branch, for example "/AB" for the elbow.
                    var elbowString = RobotElbow == Elbow.Below ? "/BE" : "/AB";
                    var wristString = RobotWrist == Wrist.Flipped ? "/F" : "/NF";
                    var j4FlagString = J4Flag ? "/J4Flag" : "/NJ4";
                    var j6FlagString = J6Flag ? "/J6Flag" : "/NJ6";
                    // The coordinate space and five flags follow the six values. For example, the
                    // default point in space 0 gives "... /0 /R /AB /F /NJ4 /NJ6".
                    return string.Format(CultureInfo.InvariantCulture, "X({0},)Y({1},)Z({2},)U({3},)V({4},)W({5},) /{6} {7} {8} {9} {10} {11}", X, Y, Z, U, V, W, CoordinateSpace, armString, elbowString, wristString, j4FlagString, j6FlagString);
                case SpelPointRenderEnum.PositionOnly:
                    return string.Format(CultureInfo.InvariantCulture, "X({0},)Y({1},)Z({2},)U({3},)V({4},)W({5},)", X, Y, Z, U, V, W);
                default:
                    throw new NotImplementedException(string.Format("The Spel point enum {0} is not supported by this class.", renderEnum));
            }
        }

        /// <summary>
        /// This method will render this point for use 
        /// in a Curve-like function. 
        /// </summary>
        public string ToCurveExpression()
        {
            // The trailing "NF NT 0" is fixed text and does not reflect this point's wrist or J
            // flags.
            return string.Format(CultureInfo.InvariantCulture, "XYZ({0},{1},{2},) UVW({3},{4},{5}) NF NT 0", X, Y, Z, U, V, W);
        }

        public void FromSpelPrintCommandResponse(string response, int destinationCoordinateSpace)
        {
            RobotArm = response.Contains("/R") ? Arm.Righty : Arm.Lefty;
            // The reading here mirrors rendering: "/NF" in the reply yields NotFlipped,
            // while rendering writes "/F" for Flipped.
            RobotWrist = response.Contains("/NF") ? Wrist.NotFlipped : Wrist.Flipped;
            // Likewise: "/AB" in the reply yields Above, as rendering writes "/AB" for
            // Above.
            RobotElbow = response.Contains("/AB") ? Elbow.Above : Elbow.Below;
            // Both J flags are set false when the "/NJ" tokens are present, which matches the
            // rendering convention. A round trip through render and parse therefore
            // preserves them.
            J4Flag = !response.Contains("/NJ4");
            J6Flag = !response.Contains("/NJ6");
            var xIndex = response.IndexOf("X(", StringComparison.Ordinal);
            var yIndex = response.IndexOf("Y(", StringComparison.Ordinal);
            var zIndex = response.IndexOf("Z(", StringComparison.Ordinal);
            var uIndex = response.IndexOf("U(", StringComparison.Ordinal);
            var vIndex = response.IndexOf("V(", StringComparison.Ordinal);
            var wIndex = response.IndexOf("W(", StringComparison.Ordinal);
            // W ends at the arm token. The lookup for "/L" is used when "/R" is absent. If neither
            // token is present, the index is -1 and Substring throws.
            var wEndIndex = response.Contains("/R") ? response.IndexOf("/R", StringComparison.Ordinal) : response.IndexOf("/L", StringComparison.Ordinal);
            // All six markers must be present and in order X through W. A missing marker yields
            // -1, and Substring then throws. Values are parsed as invariant-culture floats.
            X = Convert.ToSingle(response.Substring(xIndex + 2, yIndex - (xIndex + 2)), CultureInfo.InvariantCulture);
            Y = Convert.ToSingle(response.Substring(yIndex + 2, zIndex - (yIndex + 2)), CultureInfo.InvariantCulture);
            Z = Convert.ToSingle(response.Substring(zIndex + 2, uIndex - (zIndex + 2)), CultureInfo.InvariantCulture);
            U = Convert.ToSingle(response.Substring(uIndex + 2, vIndex - (uIndex + 2)), CultureInfo.InvariantCulture);
            V = Convert.ToSingle(response.Substring(vIndex + 2, wIndex - (vIndex + 2)), CultureInfo.InvariantCulture);
            W = Convert.ToSingle(response.Substring(wIndex + 2, wEndIndex - (wIndex + 2)), CultureInfo.InvariantCulture);
            CoordinateSpace = destinationCoordinateSpace;
        }
    }
}
