using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.Robots;
using BioAssemblyBot.Core.Provider;
using log4net;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Spatial.Euclidean;
using MathNet.Spatial.Units;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using BioAssemblyBot.Core.Properties;

namespace BioAssemblyBot.Core.Orchestration.ToolMeasurement
{
    public sealed class ReportMeasuredToolTipPositionOrchestration : Orchestration.Components.Orchestration
    {
        #region Members

        private readonly ILog _gui;
        private readonly IRobotProvider _robot;
        private readonly IEventSender _eventSender;
        private readonly IPhysicalProvider physical;

        #endregion
    }

    /// <summary>
    /// Offset tool tip position = P + Mr(0).Mr(1)...,Mr(n-2).Mr(n-1).(-K)
    /// Cumulative offset              = Mr(0).Mr(1)...,Mr(n-2).Mr(n-1).(K - P)
    /// Cumulative offset transpose = transpose(K - P).transpose(Mr(n-2).Mr(n-1)), ..., transpose(Mr(1)).transpose(Mr(0))
    /// Cumulative offset transpose = (transpose(Mr(n-2).Mr(n-1)), ..., transpose(Mr(1)).transpose(Mr(0))) . transpose(K - P) = Y
    /// Find: tool tip offset from point - tool tip offset from plane = Q
    /// Cumulative offset             = Y - Q
    /// 
    /// Solving Y = -Q for Q is a known problem.
    /// </summary>
    public sealed class ToolTipOffsetCalculator
    {
        /// <summary>
        /// Flange poses in the order added. Each consecutive pair adds three rows to the system, so
        /// n poses give 3(n-1) equations.
        /// </summary>
        private readonly List<SixAxisPoint> poses = new List<SixAxisPoint>();

        public ToolTipOffsetCalculator()
        {

        }

        /// <summary>
        /// The estimated tool tip offset in the XYZ axis.
        /// Conceptually, <see cref="Error(RobotEnvironmentManipulationType)"/> is how near to zero this estimate might be.
        /// In this way, <see cref="Error(RobotEnvironmentManipulationType)"/> is our confidence in this result.
        /// </summary>
        public Point3d Offset(
            RobotEnvironmentManipulationType manipulationType)
        {
            if (manipulationType == RobotEnvironmentManipulationType.SixAxisArm)
            {
                return SixAxisArmOffset();
            }
            else
            {
                throw new NotImplementedException($"Not supported with {manipulationType}");
            }
        }

        /// <summary>
        /// Not much tested. Pessimistic feedback on our confidence in this result. Conceptually, how far away from zero <see cref="Offset(RobotEnvironmentManipulationType)"/> might be.
        /// </summary>
        public Point3d Error(
            RobotEnvironmentManipulationType manipulationType)
        {
            return SixAxisArmOffset(manipulationType);
        }

        public void AddPose(SixAxisPoint pose)
        {
            if (pose is null)
            {
                throw new ArgumentNullException(nameof(pose));
            }

            poses.Add(pose);
        }

        private Point3d SixAxisArmOffset()
        {
            // At least two poses are needed to form one difference. With only two, the 3x3 system
            // is singular when the two rotations differ about a single axis, so more varied poses
            // give a steadier result.
            if (poses.Count < 2)
            {
                throw new InvalidOperationException("Minimum of two positions required to calculate Tool Tip Offset");
            }

            var dPointsKLocalRobotBase = new Vector<double>[poses.Count];
            var dPointsMrTransformations = new Matrix<double>[poses.Count];

            var builder = Vector<double>.Build;

            for (var i = 0; i < poses.Count; i++)
            {
                dPointsKLocalRobotBase[i] = builder.Dense(new double[] {
                   poses[i].XYZ.X,
                   poses[i].XYZ.Y,
                   poses[i].XYZ.Z });

                // Rotation order is Z by U, then Y by V, then X by W, with angles in degrees. This
                // must match TipPositionWorld and InvertPoseTransform.
                var Mrz = Matrix3D.RotationAroundZAxis(Angle.FromDegrees(poses[i].UVW.U));
                var Mry = Matrix3D.RotationAroundYAxis(Angle.FromDegrees(poses[i].UVW.V));
                var Mrx = Matrix3D.RotationAroundXAxis(Angle.FromDegrees(poses[i].UVW.W));

                dPointsMrTransformations[i] = Mrz * Mry * Mrx;
            }

            var A = dPointsMrTransformations[1] - dPointsMrTransformations[0];
            IEnumerable<double> b = dPointsKLocalRobotBase[1] - dPointsKLocalRobotBase[0];

            for (var i = 2; i < poses.Count; i++)
            {
                // Rows are stacked in the same order as the entries of b, so row k of A pairs with
                // entry k of b.
                A = A.Stack(dPointsMrTransformations[i] - dPointsMrTransformations[i - 1]);
                b = b.Concat(dPointsKLocalRobotBase[i] - dPointsKLocalRobotBase[i - 1]);
            }

            // The SVD solve gives a least-squares answer when there are more than three rows, and
            // it tolerates a rank-deficient A.
            var svd = A.Svd(computeVectors: true);
            var offset = svd.Solve(-builder.DenseOfArray(b.ToArray()));

            return new Point3d(offset[0], offset[1], offset[2]);
        }

        /// <summary>
        /// Run our regression analysis and just get a sense for how successful we've been.
        /// </summary>
        private Point3d SixAxisArmOffset(RobotEnvironmentManipulationType manipulationType)
        {
            if (manipulationType == RobotEnvironmentManipulationType.SixAxisArm)
            {
                return SixAxisArmError();
            }
            else
            {
                throw new NotImplementedException($"{manipulationType}");
            }
        }

        /// <summary>
        /// Applies the fitted offset back to every pose. Half the spread of the resulting tip
        /// points on each axis is reported. Example: tip X values 10.0, 10.4 and 10.2 give an error
        /// X of 0.2.
        /// </summary>
        private Point3d SixAxisArmError()
        {
            var offset = SixAxisArmOffset();

            // Let's take the range of our tool points as our measure of confidence (lower is better)
            var poseTransformations = poses.Select(p => TipPositionWorld(p, offset));

            var poseTransXs = poseTransformations.Select(p => p.X).ToArray();
            var poseTransYs = poseTransformations.Select(p => p.Y).ToArray();
            var poseTransZs = poseTransformations.Select(p => p.Z).ToArray();

            var xMin = poseTransXs.Min();
            var xRange = poseTransXs.Max() - xMin;

            var yMin = poseTransYs.Min();
            var yRange = poseTransYs.Max() - yMin;

            var zMin = poseTransZs.Min();
            var zRange = poseTransZs.Max() - zMin;

            var error = new Point3d(xRange / 2, yRange / 2, zRange / 2);
            return error;
        }

        /// <summary>
        /// Test based off of the XYZUVW from <see cref="IRobotConnector.GetCurrentPose(int)"/> with flange UnitFrame
        /// </summary>
        public static Point3d TipPositionWorld(SixAxisPoint poseWorldFlange, Point3d tipOffset)
        {
            // p' = p + Mz * My * Mx * pt
            var pt = Vector<double>.Build.Dense(new double[] {
                tipOffset.X,
                tipOffset.Y,
                tipOffset.Z });

            // Uses the same Z-Y-X convention as the fit, so error and offset agree.
            var Mrz = Matrix3D.RotationAroundZAxis(Angle.FromDegrees(poseWorldFlange.UVW.U));
            var Mry = Matrix3D.RotationAroundYAxis(Angle.FromDegrees(poseWorldFlange.UVW.V));
            var Mrx = Matrix3D.RotationAroundXAxis(Angle.FromDegrees(poseWorldFlange.UVW.W));

            var xyz = Mrz * Mry * Mrx * pt;

            Point3d poseWorldTool = new Point3d(xyz[0], xyz[1], xyz[2]);
            // The tip position in world space is the flange position plus the rotated offset.
            return poseWorldFlange.XYZ + poseWorldTool;
        }

        /// <summary>
        /// p' = p +  Mz * My * MX * pt
        /// p' - p = Mz * My * MX * pt
        /// inverse(Mz * My * MX) * (p' - p) = pt + e
        /// </summary>
        public static Point3d InvertPoseTransform(PointUVW pose, Point3d pt)
        {
            var vectorPt = Vector<double>.Build.Dense(new double[] {
                pt.X,
                pt.Y,
                pt.Z });

            var Mrz = Matrix3D.RotationAroundZAxis(Angle.FromDegrees(pose.U));
            var Mry = Matrix3D.RotationAroundYAxis(Angle.FromDegrees(pose.V));
            var Mrx = Matrix3D.RotationAroundXAxis(Angle.FromDegrees(pose.W));

            // The rotation matrix is orthonormal, so its inverse equals its transpose. The inverse
            // maps a world-frame vector into the flange frame.
            var invertMatrix = Mrz * Mry * Mrx;
            invertMatrix = invertMatrix.Inverse();

            var localTip = invertMatrix * vectorPt;
            return new Point3d(localTip[0], localTip[1], localTip[2]);
        }
    }
}
