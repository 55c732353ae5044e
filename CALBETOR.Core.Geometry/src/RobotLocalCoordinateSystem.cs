/*
 * Converts robot poses between the world frame and a local frame defined by one six-axis pose. A
 * pose is a position plus U, V, W angles in degrees. The constructor builds four MathNet
 * coordinate systems: the full transform and a rotation-only one, each with its inverse. FromWorld
 * applies a forward system and ToWorld an inverse one. Both go through MapPoint, which moves the
 * position and composes the pose's own rotation with the frame rotation before turning the product
 * back into angles. The Point3d overloads reuse one shared static pose under a static lock.
 */
using System;

using MathNet.Spatial.Euclidean;
using MathNet.Spatial.Units;

namespace CALBETOR.Core.Geometry
{
    public sealed class RobotLocalCoordinateSystem
    {
        /// <summary>
        /// This pose is shared by all instances and its XYZ is overwritten by the Point3d
        /// overloads, so it is only touched inside _lock. Its UVW stays zero, so only position
        /// affects those results.
        /// </summary>
        private static readonly SixAxisPoint _ptWithoutOrientation = new SixAxisPoint(Point3d.Zero, PointUVW.Zero);

        private readonly CoordinateSystem _lcs;
        private readonly CoordinateSystem _lcsInverted;
        private readonly CoordinateSystem _lcsOrientationOnly;
        private readonly CoordinateSystem _lcsOrientationOnlyInverted;

        private static readonly object _lock = new object();

        public RobotLocalCoordinateSystem(SixAxisPoint localDefinition)
        {
            var translation = new Vector3D(localDefinition.XYZ.X, localDefinition.XYZ.Y, localDefinition.XYZ.Z);
            // Starting from the world axes, the frame is translated by the negated definition
            // position. It is then transformed by yaw, pitch and roll built from the negated U, V
            // and W angles, in that order.
            _lcs = new CoordinateSystem(new Point3D(0d, 0d, 0d), new Vector3D(1, 0, 0).Normalize(), new Vector3D(0, 1, 0).Normalize(), new Vector3D(0, 0, 1).Normalize())
                    .SetTranslation(translation.ScaleBy(-1))
                    .TransformBy(CoordinateSystem.Yaw(Angle.FromDegrees(localDefinition.UVW.U * -1.0f)))
                    .TransformBy(CoordinateSystem.Pitch(Angle.FromDegrees(localDefinition.UVW.V * -1.0f)))
                    .TransformBy(CoordinateSystem.Roll(Angle.FromDegrees(localDefinition.UVW.W * -1.0f)));

            // The inverse of the forward system gives the local-to-world mapping used by ToWorld.
            _lcsInverted = _lcs.Invert();

            // This uses the same three rotations with no translation, for callers that pass
            // orientationOnly.
            _lcsOrientationOnly = new CoordinateSystem(new Point3D(0d, 0d, 0d), new Vector3D(1, 0, 0).Normalize(), new Vector3D(0, 1, 0).Normalize(), new Vector3D(0, 0, 1).Normalize())
                   .TransformBy(CoordinateSystem.Yaw(Angle.FromDegrees(localDefinition.UVW.U * -1.0f)))
                   .TransformBy(CoordinateSystem.Pitch(Angle.FromDegrees(localDefinition.UVW.V * -1.0f)))
                   .TransformBy(CoordinateSystem.Roll(Angle.FromDegrees(localDefinition.UVW.W * -1.0f)));

            _lcsOrientationOnlyInverted = _lcsOrientationOnly.Invert();
        }

        public SixAxisPoint FromWorld(SixAxisPoint worldPoint, bool orientationOnly = false)
        {
            // orientationOnly only picks which system is used; the pose's own angles are combined
            // with the frame rotation in both cases.
            if(orientationOnly)
            {
                return MapPoint(worldPoint, _lcsOrientationOnly);
            }

            return MapPoint(worldPoint, _lcs);
        }

        public SixAxisPoint ToWorld(SixAxisPoint localPoint, bool orientationOnly = false)
        {
            if(orientationOnly)
            {
                return MapPoint(localPoint, _lcsOrientationOnlyInverted);
            }

            return MapPoint(localPoint, _lcsInverted);
        }

        public Point3d FromWorld(Point3d worldPoint, bool orientationOnly = false)
        {
            lock(_lock)
            {
                // Overwrites the shared pose's position; MapPoint returns a new pose, so the
                // shared one is not handed out.
                _ptWithoutOrientation.XYZ = worldPoint;

                if(orientationOnly)
                {
                    return MapPoint(_ptWithoutOrientation, _lcsOrientationOnly).XYZ;
                }

                return MapPoint(_ptWithoutOrientation, _lcs).XYZ;
            }
        }

        public Point3d ToWorld(Point3d localPoint, bool orientationOnly = false)
        {
            lock(_lock)
            {
                _ptWithoutOrientation.XYZ = localPoint;

                if(orientationOnly)
                {
                    return MapPoint(_ptWithoutOrientation, _lcsOrientationOnlyInverted).XYZ;
                }

                return MapPoint(_ptWithoutOrientation, _lcsInverted).XYZ;
            }
        }

        private static SixAxisPoint MapPoint(SixAxisPoint point, CoordinateSystem intoCs)
        {
            // U, V and W are read as degrees about Z, Y and X. On column vectors, yaw * pitch *
            // roll applies roll first, then pitch, then yaw.
            var yaw = MathNet.Spatial.Euclidean.Matrix3D.RotationAroundZAxis(Angle.FromDegrees(point.UVW.U));
            var pitch = MathNet.Spatial.Euclidean.Matrix3D.RotationAroundYAxis(Angle.FromDegrees(point.UVW.V));
            var roll = MathNet.Spatial.Euclidean.Matrix3D.RotationAroundXAxis(Angle.FromDegrees(point.UVW.W));
            var rotation = yaw * pitch * roll;

            // The position goes through the full transform. Only the 3x3 rotation part of intoCs
            // is multiplied onto the pose rotation, so translation never reaches the angles.
            var newPt = intoCs.Transform(new Point3D(point.XYZ.X, point.XYZ.Y, point.XYZ.Z));
            var eulerawAngles = ExtractEulerAngles(intoCs.GetRotationSubMatrix() * rotation);

            // Results are narrowed to float. The extracted Z, Y and X angles are written back as
            // U, V and W, matching the axes they were read from.
            return new SixAxisPoint
            {
                XYZ = new Point3d
                {
                    X = (float)newPt.X,
                    Y = (float)newPt.Y,
                    Z = (float)newPt.Z
                },
                UVW = new PointUVW
                {
                    U = (float)eulerawAngles.Z,
                    V = (float)eulerawAngles.Y,
                    W = (float)eulerawAngles.X
                }
            };
        }

        /// <summary>
        /// Splits a rotation matrix R = Rz(z)·Ry(y)·Rx(x) into its angles in degrees; sqt is |cos
        /// y|, taken from the first column. Example: a pure 90° turn about Z has R[0,0]=0,
        /// R[1,0]=1, R[2,0]=0, R[2,1]=0 and R[2,2]=1. That gives sqt=1, z=atan2(1,0)=90°,
        /// y=atan2(0,1)=0 and x=atan2(0,1)=0.
        /// </summary>
        private static Vector3D ExtractEulerAngles(MathNet.Numerics.LinearAlgebra.Matrix<double> rotationMatrix)
        {
            var sqt = Math.Sqrt(rotationMatrix[0, 0] * rotationMatrix[0, 0] + rotationMatrix[1, 0] * rotationMatrix[1, 0]);
            double x;
            double y;
            double z;

            // Below 1e-6 the pitch is near ±90° (gimbal lock), and x and z can no longer be
            // separated. In that case z is fixed at 0 and the remaining rotation is put into x.
            if(sqt >= 1e-6)
            {
                x = Math.Atan2(
                    rotationMatrix[2, 1],
                    rotationMatrix[2, 2]);
                y = Math.Atan2(
                    -rotationMatrix[2, 0],
                    sqt);
                z = Math.Atan2(
                    rotationMatrix[1, 0],
                    rotationMatrix[0, 0]);
            }
            else
            {
                x = Math.Atan2(
                    -rotationMatrix[1, 2],
                    rotationMatrix[1, 1]);
                y = Math.Atan2(
                    -rotationMatrix[2, 0],
                    sqt);
                z = 0;
            }

            return new Vector3D(
                Angle.FromRadians(x).Degrees,
                Angle.FromRadians(y).Degrees,
                Angle.FromRadians(z).Degrees);
        }
    }
}
