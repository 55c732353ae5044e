using System;
using System.Globalization;

namespace BioAssemblyBot.Epson.SpelPoints
{
    /// <summary>
    /// Describes a robot point in 4 axes space: X, Y, Z and U.
    /// Use for SPEL+ commands that are NOT within a Curve function (for Curves, always use 6 axes space).
    /// </summary>
    public class FourAxisSpelPoint : ISpelPoint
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
        /// The robot arm (righty or lefty).
        /// </summary>
        private Arm _arm;
        public Arm RobotArm
        {
            get { return _arm; }
            set { _arm = value; }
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
        /// The parameterless constructor defaults the arm to Lefty. The 6-axis point defaults to
        /// Righty.
        /// </summary>
        public FourAxisSpelPoint()
        {
            RobotArm = Arm.Lefty;
            CoordinateSpace = 0;
        }

        public FourAxisSpelPoint(double x, double y, double z, double u, Arm arm, int coordinateSpace)
        {
            X = x;
            Y = y;
            Z = z;
            U = u;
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
                UVW = new CALBETOR.Core.Geometry.PointUVW(U, 0, 0)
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
                    // Every arm value other than Righty, including None, renders as "/L".
                    var armString = RobotArm == Arm.Righty ? "/R" : "/L";
                    // The arm flag is preceded by the coordinate space as "/N". For example,
                    // (1,2,3,4) in space 0 with the Righty arm gives "X(1,)Y(2,)Z(3,)U(4,) /0 /R".
                    return string.Format(CultureInfo.InvariantCulture, "X({0},)Y({1},)Z({2},)U({3},) /{4} {5}", X, Y, Z, U, CoordinateSpace, armString);
                case SpelPointRenderEnum.PositionOnly:
                    return string.Format(CultureInfo.InvariantCulture, "X({0},)Y({1},)Z({2},)U({3},)", X, Y, Z, U);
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
            // V and W are written as 0 because this point has only four axes. This keeps the Curve
            // form at six values.
            return string.Format(CultureInfo.InvariantCulture, "XYZ({0},{1},{2},) UVW({3},{4},{5}) NF NT 0", X, Y, Z, U, 0, 0);
        }

        public void FromSpelPrintCommandResponse(string response, int destinationCoordinateSpace)
        {
            // Any "/R" in the reply selects Righty, and anything else is read as Lefty. None
            // cannot be produced by parsing.
            RobotArm = response.Contains("/R") ? Arm.Righty : Arm.Lefty;
            var xIndex = response.IndexOf("X(", StringComparison.Ordinal);
            var yIndex = response.IndexOf("Y(", StringComparison.Ordinal);
            var zIndex = response.IndexOf("Z(", StringComparison.Ordinal);
            var uIndex = response.IndexOf("U(", StringComparison.Ordinal);
            // The reply is expected to contain "V(" after U, and that position ends the U value.
            // If "V(" is missing, IndexOf returns -1 and Substring throws.
            var valueEnd = response.IndexOf("V(", StringComparison.Ordinal);
            // Each value is the text between one "X(", "Y(", "Z(" or "U(" marker and the next. The
            // markers must appear in that order. Parsing uses the invariant culture and goes through
            // float, so precision drops to single.
            X = Convert.ToSingle(response.Substring(xIndex + 2, yIndex - (xIndex + 2)), CultureInfo.InvariantCulture);
            Y = Convert.ToSingle(response.Substring(yIndex + 2, zIndex - (yIndex + 2)), CultureInfo.InvariantCulture);
            Z = Convert.ToSingle(response.Substring(zIndex + 2, uIndex - (zIndex + 2)), CultureInfo.InvariantCulture);
            U = Convert.ToSingle(response.Substring(uIndex + 2, valueEnd - (uIndex + 2)), CultureInfo.InvariantCulture);
            // The coordinate space is taken from the caller and is not parsed from the reply.
            CoordinateSpace = destinationCoordinateSpace;
        }
    }
}
