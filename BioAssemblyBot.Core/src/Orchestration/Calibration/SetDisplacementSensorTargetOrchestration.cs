/*
 * Computes where the displacement target lies in the stage's local frame and saves its X and Y as
 * the displacement target calibration. It takes the tool offset from an earlier
 * MeasureToolOrchestration, rotates it by the measurement pose's orientation and adds the
 * measurement position. The robot then converts that world point to local coordinates, and the
 * result is written under the calibration write lock. Any failure, including a save error, sets
 * Faulted and raises the base exception hook.
 */
using System;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Spatial.Euclidean;

namespace BioAssemblyBot.Core.Orchestration.Calibration
{
    public sealed class SetDisplacementSensorTargetOrchestration : Components.Orchestration
    {
        private readonly log4net.ILog _log;
        private readonly IRobotProvider _robot;
        private readonly IPhysicalProvider _physicalProvider;
        private readonly IEventSender _eventSender;
        /// <summary>
        /// The robot pose at which the tool was measured; both its XYZ position and its U, V, W
        /// angles in degrees feed the transform.
        /// </summary>
        private readonly SixAxisPoint _measurementPosition;

        public SetDisplacementSensorTargetOrchestration(IRobotProvider robot, IPhysicalProvider physicalProvider, IEventSender eventSender, SixAxisPoint measurementPosition)
            : base(nameof(SetDisplacementSensorTargetOrchestration))
        {
            _log = log4net.LogManager.GetLogger(typeof(SetDisplacementSensorTargetOrchestration));
            _robot = robot;
            _physicalProvider = physicalProvider;
            _eventSender = eventSender;
            _measurementPosition = measurementPosition;
        }

        public override void Execute()
        {
            Status = Components.OrchestratalStatus.Executing;

            try
            {
                // If this is null, reading its Offset below throws and the outer catch faults the
                // step.
                var measuredTool = GetPreviousOrchestration<ToolMeasurement.MeasureToolOrchestration>();

                //transform from tool sensor position to the center of the 384 well plate
                Vector<double> measureToolTranslation = Vector<double>.Build.Dense(new double[]
                    {_measurementPosition.XYZ.X, _measurementPosition.XYZ.Y, _measurementPosition.XYZ.Z});
                Matrix<double> rotZ = Matrix3D.RotationAroundZAxis(MathNet.Spatial.Units.Angle.FromDegrees(_measurementPosition.UVW.U));
                DenseMatrix rotY = Matrix3D.RotationAroundYAxis(MathNet.Spatial.Units.Angle.FromDegrees(_measurementPosition.UVW.V));
                DenseMatrix rotX = Matrix3D.RotationAroundXAxis(MathNet.Spatial.Units.Angle.FromDegrees(_measurementPosition.UVW.W));
                // Applied to a column vector, this product rotates about X by W first, then about
                // Y by V, then about Z by U. Changing the multiplication order changes the result
                // whenever more than one angle is nonzero.
                Matrix<double> toolRotationMatrix = rotZ * rotY * rotX;
                Vector<double> toolTipTransform = Vector<double>.Build.Dense(new double[]
                    {measuredTool.Offset.X, measuredTool.Offset.Y, measuredTool.Offset.Z});
                // Example: U=90 and V=W=0, with tool offset (1,0,0) and measurement position
                // (100,200,50). The offset rotates to (0,1,0), giving a world point of
                // (100,201,50).
                Vector<double> wellPlateLocationInRobotCoordinates = toolRotationMatrix * toolTipTransform + measureToolTranslation;

                // The orientation passed along is the measurement pose's own, unchanged. Only X
                // and Y of the local result are kept below, and Z is discarded.
                var wellPlateLocationInLocalCoordinates = _robot.WorldPositionToLocal(
                    new SixAxisPoint(new Point3d(
                        wellPlateLocationInRobotCoordinates[0],
                        wellPlateLocationInRobotCoordinates[1],
                        wellPlateLocationInRobotCoordinates[2]),
                        _measurementPosition.UVW));

                try
                {
                    var calibration = CalibrationValues.GetWritableLock();

                    calibration.Displacement.TargetX = wellPlateLocationInLocalCoordinates.XYZ.X;
                    calibration.Displacement.TargetY = wellPlateLocationInLocalCoordinates.XYZ.Y;

                    CalibrationValues.CommitWritableLock(calibration);
                }
                catch (Exception ex)
                {
                    _eventSender.SendEvent("Failed to save Displacement targets", BabEvent.SeverityLevel.Anomaly);
                    _log.Error($"Error saving measured tool. Err: {ex.Message} Data: {ex.Data}");
                    throw;
                }
                finally
                {
                    // Runs whether the commit succeeded or any step inside the try threw.
                    CalibrationValues.ReleaseWritableLock();
                }
            }
            catch (Exception e)
            {
                Status = Components.OrchestratalStatus.Faulted;
                _log.Warn($"Unable to set Displacement Target {e}");
                FireOnExceptionThrown(new Components.OrchestrationException(this, e.Message));
                return;
            }

            Status = Components.OrchestratalStatus.Finished;
        }
    }
}
