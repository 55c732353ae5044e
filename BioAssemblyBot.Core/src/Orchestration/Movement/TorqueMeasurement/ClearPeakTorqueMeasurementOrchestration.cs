/*
 * Clears the robot's recorded peak torque as one orchestration step. Execute calls PeakTorqueClear
 * and marks the orchestration Finished. On any exception it marks it Faulted, logs the error and
 * raises an OrchestrationException through FireOnExceptionThrown.
 */
using System;
using log4net;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.Movement;
using BioAssemblyBot.Core.Provider;

namespace BioAssemblyBot.Core.Orchestration.Movement.TorqueMeasurement
{
    public sealed class ClearPeakTorqueMeasurementOrchestration : Components.Orchestration
    {
        private readonly IEventSender eventSender;
        private readonly IRobotProvider robot;
        private readonly ILog log = LogManager.GetLogger(typeof(ClearPeakTorqueMeasurementOrchestration));

        public ClearPeakTorqueMeasurementOrchestration(IRobotProvider robot, IEventSender eventSender)
        {
            this.robot = robot;
            this.eventSender = eventSender;
            this.Name = "Clear Peak Torque Measurement Orchestration";
        }

        public override void Execute()
        {
            try
            {
                robot.PeakTorqueClear();
                this.Status = OrchestratalStatus.Finished;
            }
            catch (Exception e)
            {
                // The exception is not rethrown; callers learn of the failure through Status and
                // the fired event.
                this.Status = OrchestratalStatus.Faulted;
                var message = "Error when Clearing Peak Robot Torque" + e.Message;
                log.Error(message, e);
                this.FireOnExceptionThrown(new OrchestrationException(this, message));
            }
        }
    }
}
