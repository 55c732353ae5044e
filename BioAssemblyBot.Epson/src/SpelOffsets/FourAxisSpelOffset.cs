using System;
using System.Globalization;
using System.Text;

namespace BioAssemblyBot.Epson.SpelOffsets
{
    /// <summary>
    /// Describes a SPEL+ frame offset in up to 4 axes. 
    /// </summary>
    public class FourAxisSpelOffset : ISpelOffset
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
        /// The yaw (U) rotation.
        /// </summary>
        private double _u;
        public double U
        {
            get { return _u; }
            set { _u = value; }
        }

        /// <summary>
        /// The Rz direction.
        /// </summary>
        private double _rz;

        public double Rz
        {
            get { return _rz; }
            set { _rz = value; }
        }

        /// <summary>
        /// The ToolU direction.
        /// </summary>
        private double _toolU;

        public double ToolU
        {
            get { return _toolU; }
            set { _toolU = value; }
        }

        public FourAxisSpelOffset(double x, double y, double z, double u, double rz, double tlu)
        {
            X = x;
            Y = y;
            Z = z;
            U = u;
            Rz = rz;
            ToolU = tlu;
        }

        /// <summary>
        /// This method will translate this offset into an absolute frame offset expression string.
        /// </summary>
        /// <param name="offsetEnum">The enum that indicates what data (e.g. position, rotation, etc.) should be included in the rendered expression.</param>
        /// <param name="favorToolRotation">Indicates whether the frame should favor the tool rotation directions [Rz, ToolU] over the robot rotation direction [U].</param>
        /// <returns>The absolute offset expression string.</returns>
        public string ToAbsoluteOffsetExpression(SpelOffsetRenderEnum offsetEnum, bool favorToolRotation = true)
        {
            switch (offsetEnum)
            {
                case SpelOffsetRenderEnum.All:
                    // Only X carries a leading minus. A negative X therefore renders as "--5", for
                    // example.
                    return string.Format("-{0}, {1}, {2}, {3}", X, Y, Z, U);
                case SpelOffsetRenderEnum.PositionOnly:
                    return string.Format("-{0}, {1}, {2}", X, Y, Z);
                case SpelOffsetRenderEnum.RotationOnly:
                    // Without tool rotation, U goes in the fourth slot. With tool rotation, U
                    // moves to the sixth slot and the preceding slots are zero-filled.
                    if (!favorToolRotation)
                        return string.Format("0, 0, 0, {0}", U);

                    return string.Format("0, 0, 0, 0, 0, {0}", U);
                default:
                    throw new NotImplementedException(string.Format("The Spel offset enum {0} is not supported by this class.", offsetEnum));
            }
        }

        /// <summary>
        /// This method will translate this offset into a relative frame offset expression string.
        /// </summary>
        /// <param name="offsetEnum">The enum that indicates what data (e.g. position, rotation, etc.) should be included in the rendered expression.</param>
        /// <param name="favorToolRotation">Indicates whether the frame should favor the tool rotation directions [Rz, ToolU] over the robot rotation direction [U].</param>
        /// <returns>The relative offset expression string.</returns>
        public string ToRelativeOffsetExpression(SpelOffsetRenderEnum offsetEnum, bool favorToolRotation = true)
        {
            var sb = new StringBuilder();

            switch (offsetEnum)
            {
                case SpelOffsetRenderEnum.All:
                    // Each nonzero axis becomes one Shift term, with its sign moved outside the
                    // call and the magnitude inside. For example, X=-2.5 gives "-Shift(Here,
                    // X=2.5).". Zero axes are skipped, so an all-zero offset renders as an empty
                    // string.
                    if (X != 0)
                        sb.Append((X < 0 ? "-Shift(Here, X=" : "+Shift(Here, X=") + Math.Abs(X).ToString(CultureInfo.InvariantCulture) + ").");
                    if (Y != 0)
                        sb.Append((Y < 0 ? "-Shift(Here, Y=" : "+Shift(Here, Y=") + Math.Abs(Y).ToString(CultureInfo.InvariantCulture) + ").");
                    if (Z != 0)
                        sb.Append((Z < 0 ? "-Shift(Here, Z=" : "+Shift(Here, Z=") + Math.Abs(Z).ToString(CultureInfo.InvariantCulture) + ").");
                    if (U != 0)
                        sb.Append((U < 0 ? "-Shift(Here, U=" : "+Shift(Here, U=") + Math.Abs(U).ToString(CultureInfo.InvariantCulture) + ").");
                    if (Rz != 0)
                        sb.Append((Rz < 0 ? "-Shift(Here, Rz=" : "+Shift(Here, Rz=") + Math.Abs(Rz).ToString(CultureInfo.InvariantCulture) + ").");
                    if (ToolU != 0)
                        sb.Append((ToolU < 0 ? "-Shift(Here, ToolU=" : "+Shift(Here, ToolU=") + Math.Abs(ToolU).ToString(CultureInfo.InvariantCulture) + ").");

                    // The Curve frame term is appended only when some rotation is present and no
                    // position is. A mixed offset carries its rotations only as Shift terms.
                    var hasPosition = X != 0 || Y != 0 || Z != 0;
                    if ((U != 0 || Rz != 0 || ToolU != 0) && !hasPosition)
                    {
                        sb.Append("+Curve(FramePX, FramePY, FramePZ, FrameRX, FrameRY, FrameRZ)");
                    }
                    break;
                case SpelOffsetRenderEnum.PositionOnly:
                    if (X != 0)
                        sb.Append((X < 0 ? "-Shift(Here, X=" : "+Shift(Here, X=") + Math.Abs(X) + ").");
                    if (Y != 0)
                        sb.Append((Y < 0 ? "-Shift(Here, Y=" : "+Shift(Here, Y=") + Math.Abs(Y) + ").");
                    if (Z != 0)
                        sb.Append((Z < 0 ? "-Shift(Here, Z=" : "+Shift(Here, Z=") + Math.Abs(Z) + ").");
                    break;
                // In this case the Curve term depends on favorToolRotation rather than on the
                // position, because position is never rendered here.
                case SpelOffsetRenderEnum.RotationOnly:
                    if (U != 0)
                        sb.Append((U < 0 ? "-Shift(Here, U=" : "+Shift(Here, U=") + Math.Abs(U) + ").");
                    if (Rz != 0)
                        sb.Append((Rz < 0 ? "-Shift(Here, Rz=" : "+Shift(Here, Rz=") + Math.Abs(Rz) + ").");
                    if (ToolU != 0)
                        sb.Append((ToolU < 0 ? "-Shift(Here, ToolU=" : "+Shift(Here, ToolU=") + Math.Abs(ToolU) + ").");

                    // If no rotation axis is nonzero, nothing is appended and the result is an
                    // empty string.
                    if ((U != 0 || Rz != 0 || ToolU != 0) && favorToolRotation)
                    {
                        sb.Append("+Curve(FramePX, FramePY, FramePZ, FrameRX, FrameRY, FrameRZ)");
                    }
                    break;
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Describes a SPEL+ frame offset in up to 6 axes. 
    /// </summary>
    public class SixAxisSpelOffset : ISpelOffset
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
        /// The yaw (U) rotation.
        /// </summary>
        private double _u;
        public double U
        {
            get { return _u; }
            set { _u = value; }
        }

        /// <summary>
        /// The pitch (V) rotation.
        /// </summary>
        private double _v;
        public double V
        {
            get { return _v; }
            set { _v = value; }
        }

        /// <summary>
        /// The roll (W) rotation.
        /// </summary>
        private double _w;
        public double W
        {
            get { return _w; }
            set { _w = value; }
        }

        /// <summary>
        /// The Rx direction.
        /// </summary>
        private double _rx;

        public double Rx
        {
            get { return _rx; }
            set { _rx = value; }
        }

        /// <summary>
        /// The Ry direction.
        /// </summary>
        private double _ry;

        public double Ry
        {
            get { return _ry; }
            set { _ry = value; }
        }

        /// <summary>
        /// The Rz direction.
        /// </summary>
        private double _rz;

        public double Rz
        {
            get { return _rz; }
            set { _rz = value; }
        }

        /// <summary>
        /// The ToolU direction.
        /// </summary>
        private double _toolU;

        public double ToolU
        {
            get { return _toolU; }
            set { _toolU = value; }
        }

        public SixAxisSpelOffset(double x, double y, double z, double u, double v, double w, double rx, double ry, double rz, double tlu)
        {
            X = x;
            Y = y;
            Z = z;
            U = u;
            V = v;
            W = w;
            Rx = rx;
            Ry = ry;
            Rz = rz;
            ToolU = tlu;
        }

        /// <summary>
        /// This method will translate this offset into an absolute frame offset expression string.
        /// </summary>
        /// <param name="offsetEnum">The enum that indicates what data (e.g. position, rotation, etc.) should be included in the rendered expression.</param>
        /// <param name="favorToolRotation">Indicates whether the frame should favor the tool rotation directions [Rz, ToolU] over the robot rotation direction [U].</param>
        /// <returns>The absolute offset expression string.</returns>
        public string ToAbsoluteOffsetExpression(SpelOffsetRenderEnum offsetEnum, bool favorToolRotation = true)
        {
            switch (offsetEnum)
            {
                case SpelOffsetRenderEnum.All:
                    // As in the 4-axis form, the minus applies to X only. Rx, Ry, Rz and ToolU are
                    // not part of the absolute expression.
                    return string.Format("-{0}, {1}, {2}, {3}, {4}, {5}", X, Y, Z, U, V, W);
                case SpelOffsetRenderEnum.PositionOnly:
                    return string.Format("-{0}, {1}, {2}", X, Y, Z);
                case SpelOffsetRenderEnum.RotationOnly:
                    if (!favorToolRotation)
                        return string.Format("0, 0, 0, {0}, {1}, {2}", U, V, W);
                    
                    // The tool-rotation form puts U, V and W after six zeros, which makes nine
                    // slots instead of six.
                    return string.Format("0, 0, 0, 0, 0, 0, {0}, {1}, {2}", U, V, W); 
                default:
                    throw new NotImplementedException(string.Format("The Spel offset enum {0} is not supported by this class.", offsetEnum));
            }
        }

        /// <summary>
        /// This method will translate this offset into a relative frame offset expression string.
        /// </summary>
        /// <param name="offsetEnum">The enum that indicates what data (e.g. position, rotation, etc.) should be included in the rendered expression.</param>
        /// <param name="favorToolRotation">Indicates whether the frame should favor the tool rotation directions [Rx, Ry, Rz, ToolU] over the robot rotation direction [U].</param>
        /// <returns>The relative offset expression string.</returns>
        public string ToRelativeOffsetExpression(SpelOffsetRenderEnum offsetEnum, bool favorToolRotation = true)
        {
            var sb = new StringBuilder();

            switch (offsetEnum)
            {
                case SpelOffsetRenderEnum.All:
                    if(X != 0)
                        sb.Append((X < 0 ? "-Shift(Here, X=" : "+Shift(Here, X=") + Math.Abs(X) + ").");
                    if (Y != 0)
                        sb.Append((Y < 0 ? "-Shift(Here, Y=" : "+Shift(Here, Y=") + Math.Abs(Y) + ").");
                    if (Z != 0)
                        sb.Append((Z < 0 ? "-Shift(Here, Z=" : "+Shift(Here, Z=") + Math.Abs(Z) + ").");
                    if (U != 0)
                        sb.Append((U < 0 ? "-Shift(Here, U=" : "+Shift(Here, U=") + Math.Abs(U) + ").");
                    if (V != 0)
                        sb.Append((V < 0 ? "-Shift(Here, V=" : "+Shift(Here, V=") + Math.Abs(V) + ").");
                    if (W != 0)
                        sb.Append((W < 0 ? "-Shift(Here, W=" : "+Shift(Here, W=") + Math.Abs(W) + ").");
                    if (Rx != 0)
                        sb.Append((Rx < 0 ? "-Shift(Here, Rx=" : "+Shift(Here, Rx=") + Math.Abs(Rx) + ").");
                    if (Ry != 0)
                        sb.Append((Ry < 0 ? "-Shift(Here, Ry=" : "+Shift(Here, Ry=") + Math.Abs(Ry) + ").");
                    if (Rz != 0)
                        sb.Append((Rz < 0 ? "-Shift(Here, Rz=" : "+Shift(Here, Rz=") + Math.Abs(Rz) + ").");
                    if (ToolU != 0)
                        sb.Append((ToolU < 0 ? "-Shift(Here, ToolU=" : "+Shift(Here, ToolU=") + Math.Abs(ToolU) + ").");

                    // Same rule as the 4-axis class: the Curve term is added for rotation-only
                    // offsets and omitted when any of X, Y or Z is nonzero.
                    var hasPosition = X != 0 || Y != 0 || Z != 0;
                    if ((U != 0 || V != 0 || W != 0 || Rx != 0 || Ry != 0 || Rz != 0 || ToolU != 0) && !hasPosition)
                    {
                        sb.Append("+Curve(FramePX, FramePY, FramePZ, FrameRX, FrameRY, FrameRZ)");
                    }
                    break;
                case SpelOffsetRenderEnum.PositionOnly:
                    if (X != 0)
                        sb.Append((X < 0 ? "-Shift(Here, X=" : "+Shift(Here, X=") + Math.Abs(X) + ").");
                    if (Y != 0)
                        sb.Append((Y < 0 ? "-Shift(Here, Y=" : "+Shift(Here, Y=") + Math.Abs(Y) + ").");
                    if (Z != 0)
                        sb.Append((Z < 0 ? "-Shift(Here, Z=" : "+Shift(Here, Z=") + Math.Abs(Z) + ").");
                    break;
                case SpelOffsetRenderEnum.RotationOnly:
                    if (U != 0)
                        sb.Append((U < 0 ? "-Shift(Here, U=" : "+Shift(Here, U=") + Math.Abs(U) + ").");
                    if (V != 0)
                        sb.Append((V < 0 ? "-Shift(Here, V=" : "+Shift(Here, V=") + Math.Abs(V) + ").");
                    if (W != 0)
                        sb.Append((W < 0 ? "-Shift(Here, W=" : "+Shift(Here, W=") + Math.Abs(W) + ").");
                    if (Rx != 0)
                        sb.Append((Rx < 0 ? "-Shift(Here, Rx=" : "+Shift(Here, Rx=") + Math.Abs(Rx) + ").");
                    if (Ry != 0)
                        sb.Append((Ry < 0 ? "-Shift(Here, Ry=" : "+Shift(Here, Ry=") + Math.Abs(Ry) + ").");
                    if (Rz != 0)
                        sb.Append((Rz < 0 ? "-Shift(Here, Rz=" : "+Shift(Here, Rz=") + Math.Abs(Rz) + ").");
                    if (ToolU != 0)
                        sb.Append((ToolU < 0 ? "-Shift(Here, ToolU=" : "+Shift(Here, ToolU=") + Math.Abs(ToolU) + ").");

                    if ((U != 0 || V != 0 || W != 0 || Rx != 0 || Ry != 0 || Rz != 0 || ToolU != 0) &&
                        favorToolRotation)
                    {
                        sb.Append("+Curve(FramePX, FramePY, FramePZ, FrameRX, FrameRY, FrameRZ)");
                    }
                    break;
            }

            return sb.ToString();
        }
    }
}
