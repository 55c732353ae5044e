/*
 * Moves the robot directly to AboveSensorPosition, inherited from
 * MoveLightHeadSensorBaseOrchestration, with a single MoveToPoint call. A false result becomes a
 * RobotException naming all six coordinates. That exception, or any other, sets Status to Faulted,
 * is logged, sends an error event and calls FireOnExceptionThrown, while success sets Finished.
 */
using BioAssemblyBot.Core.Orchestration.Components;
using log4net;
using System;
using BioAssemblyBot.Core.Provider;

namespace BioAssemblyBot.Core.Orchestration.Calibration.LightHead
{
    /// <summary>
    /// Moves straight to AboveSensorPosition, which must already be set on the base class.
    /// </summary>
    public sealed class MoveAboveLightHeadSensorOrchestration : MoveLightHeadSensorBaseOrchestration
    {
        private readonly ILog log = LogManager.GetLogger(typeof(MoveAboveLightHeadSensorOrchestration));
        private readonly IEventSender eventsender;

        public MoveAboveLightHeadSensorOrchestration(IRobotProvider robot, IEventSender eventSender)
            : base(robot, nameof(MoveAboveLightHeadSensorOrchestration))
        {
            eventsender = eventSender;
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            try
            {
                log.Info("Move to light head sensor orchestration");

                // The move and the error message both use this one read of the position.
                var abovelightsensor = this.AboveSensorPosition;
                // A null AboveSensorPosition is not checked first; building the error message
                // would then throw while reading its coordinates.
                if (!Robot.MoveToPoint(abovelightsensor, 1, CALBETOR.Core.Geometry.RobotPartArm.All))
                    throw new RobotException($"Unable to use MoveToPoint to move robot to location: x:{abovelightsensor.XYZ.X},y: {abovelightsensor.XYZ.Y},z: {abovelightsensor.XYZ.Z}," +
                        $"u: {abovelightsensor.UVW.U},v: {abovelightsensor.UVW.V},w: {abovelightsensor.UVW.W}");
            
            }
            catch (Exception ex)
            {
                Status = OrchestratalStatus.Faulted;
                log.Error("Exception Thrown", ex);
                // This is the same error event that GoSafetyLightHeadSensorOrchestration sends, so
                // both moves report under one system name.
                eventsender.SendEvent("Light Calibration System", BabEvent.SeverityLevel.Error, null);
                FireOnExceptionThrown(new OrchestrationException(this,"Exception thrown: " + ex.Message));
                return;
            }
            // Only reached when the move succeeded, because the catch block returns first on any
            // fault.
            Status = OrchestratalStatus.Finished;
        }

    }
}
