/*
 * Records where the stage surface is, relative to the tool measurement made by an earlier
 * MeasureToolOrchestration, as the tip-to-stage offset calibration. It switches to the measured
 * tool to read the robot position, then makes the parameterless SetTool call. It stores that point
 * with the measured tool's world positions, tip detection point and offset under the calibration
 * write lock. A save failure also sends an anomaly event, and every exception ends in Faulted with
 * the base exception hook.
 */
using System;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;

namespace BioAssemblyBot.Core.Orchestration.Calibration
{
    public sealed class SetStageHeightOrchestration : Components.Orchestration
    {
        private readonly log4net.ILog _log;
        private readonly IRobotProvider _robot;
        private readonly IEventSender _eventSender;
        private readonly CALBETOR.Core.Geometry.SixAxisPoint _measurementPosition;

        /// <summary>
        /// The physical provider the factory passes is not kept.
        /// </summary>
        public SetStageHeightOrchestration(IRobotProvider robot, IPhysicalProvider physicalProvider, IEventSender eventSender, CALBETOR.Core.Geometry.SixAxisPoint measurementPosition)
            : base(nameof(SetStageHeightOrchestration))
        {
            _log = log4net.LogManager.GetLogger(typeof(SetStageHeightOrchestration));
            _robot = robot;
            _eventSender = eventSender;
            _measurementPosition = measurementPosition;
        }

        public override void Execute()
        {
            Status = Components.OrchestratalStatus.Executing;

            try
            {
                // This step must come after the tool measurement in the same sequence. A null
                // result is rejected before any robot call.
                var measureToolCalibrationOrchestration = GetPreviousOrchestration<ToolMeasurement.MeasureToolOrchestration>();

                if (measureToolCalibrationOrchestration == null)
                {
                    throw new InvalidOperationException("Can't measure the previous orchestration was null");
                }
                CALBETOR.Core.Geometry.Point3d pointOnStage = null;
                try
                {
                    // The parameterless SetTool in the finally runs even if reading Position
                    // throws, so this tool change is always followed by it.
                    _robot.SetTool(ReadOnlyCalibration.Default.MeasuredToolNumber);
                    // Read while the measured tool number is set, so the position is the one the
                    // robot reports for that tool.
                    pointOnStage = _robot.Position;
                }
                finally
                {
                    _robot.SetTool();
                }
                CalibrationValues calibration;
                try
                {
                    calibration = CalibrationValues.GetWritableLock();
                    // The whole TipToStageOffset object is replaced, so nothing from the previous
                    // stage offset survives. ToolSensorType is always set to the dual camera
                    // sensor.
                    calibration.TipToStageOffset = new TipToStageOffsetCalibration
                    {
                        PointOnStage = pointOnStage,
                        WorldPosition = measureToolCalibrationOrchestration.WorldPosition,
                        WorldToolTipPosition = measureToolCalibrationOrchestration.WorldToolTipPosition,
                        MeasuredToolTipDetectionPoint = measureToolCalibrationOrchestration.StageLocalToolTipPosition.XYZ,
                        TipOffset = measureToolCalibrationOrchestration.Offset,
                        ToolSensorType = Device.DualCameraToolSensor
                    };
                    CalibrationValues.CommitWritableLock(calibration);
                }
                catch (Exception ex)
                {
                    _eventSender.SendEvent("Failed to save Measured Tool Calibration", BabEvent.SeverityLevel.Anomaly);
                    _log.Error($"Error saving measured tool. Err: {ex.Message} Data: {ex.Data}");
                    throw;
                }
                finally
                {
                    CalibrationValues.ReleaseWritableLock();
                }

                // Reads the committed writable copy. It is assigned on every path that reaches
                // this line because the catch rethrows.
                _log.Info($"Setting stage height to {calibration.TipToStageOffset.PointOnStage}");

                _eventSender.SendEvent($"Setting stage height to {calibration.TipToStageOffset.PointOnStage}");
            }
            catch (Exception e)
            {
                Status = Components.OrchestratalStatus.Faulted;
                _log.Warn($"Unable to set stage height {e}");
                FireOnExceptionThrown(new Components.OrchestrationException(this, e.Message));
                return;
            }

            Status = Components.OrchestratalStatus.Finished;
        }
    }
}
