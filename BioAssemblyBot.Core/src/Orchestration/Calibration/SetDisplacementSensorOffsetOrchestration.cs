/*
 * Stores the displacement sensor offset as the difference between the robot's current X and Y and
 * the calibrated displacement target, then sends an event with the new values. It calls the
 * parameterless SetTool before reading the position. Only the first element of GetFullPosition is
 * used. The calibration write uses the same get, commit and release lock sequence as the other
 * calibration steps, and any failure ends in Faulted with the base exception hook.
 */
using System;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;

namespace BioAssemblyBot.Core.Orchestration.Calibration
{
    public sealed class SetDisplacementSensorOffsetOrchestration : Components.Orchestration
    {
        private readonly log4net.ILog _log;
        private readonly IRobotProvider _robot;
        private readonly IPhysicalProvider _physicalProvider;
        private readonly IEventSender _eventSender;

        public SetDisplacementSensorOffsetOrchestration(IRobotProvider robot, IPhysicalProvider physicalProvider, IEventSender eventSender)
            : base(nameof(SetDisplacementSensorOffsetOrchestration))
        {
            _log = log4net.LogManager.GetLogger(typeof(SetDisplacementSensorOffsetOrchestration));
            _robot = robot;
            _physicalProvider = physicalProvider;
            _eventSender = eventSender;
        }

        public override void Execute()
        {
            Status = Components.OrchestratalStatus.Executing;

            try
            {
                _robot.SetTool();

                var position = _robot.GetFullPosition();
                CalibrationValues calibration;
                try
                {
                    calibration = CalibrationValues.GetWritableLock();
                    // Offset is measured minus target: at X 120.5 with TargetX 118.0, OffsetX
                    // becomes 2.5. The targets must already be in the calibration, for example
                    // from SetDisplacementSensorTargetOrchestration.
                    calibration.Displacement.OffsetX = position[0].X - calibration.Displacement.TargetX;
                    calibration.Displacement.OffsetY = position[0].Y - calibration.Displacement.TargetY;
                    CalibrationValues.CommitWritableLock(calibration);
                }
                catch (Exception ex)
                {
                    _eventSender.SendEvent("Failed to save Displacement Calibration", BabEvent.SeverityLevel.Anomaly);
                    _log.Error($"Error saving Displacement offsets. Err: {ex.Message} Data: {ex.Data}");
                    // Rethrowing lets the outer catch set Faulted. This is also why the later read
                    // of calibration compiles, since this path never reaches it.
                    throw;
                }
                finally
                {
                    // Runs whether the commit succeeded or any step inside the try threw.
                    CalibrationValues.ReleaseWritableLock();
                }

                _eventSender.SendEvent($@"New Displacement Offsets Applied; X -> {
                    calibration.Displacement.OffsetX}; Y -> {ReadOnlyCalibration.Displacement.OffsetY}");
            }
            catch (Exception e)
            {
                Status = Components.OrchestratalStatus.Faulted;
                _log.Warn($"Unable to set Displacement offsets {e}");
                FireOnExceptionThrown(new Components.OrchestrationException(this, e.Message));
                return;
            }

            Status = Components.OrchestratalStatus.Finished;
        }
    }
}
