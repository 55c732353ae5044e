/*
 * Reads the robot's peak torque values, logs them, and appends a tab-separated record of local
 * time, measurement name and the comma-joined values to the peak-torque measurement file. On
 * success the status becomes Finished. If the read or the file write fails, the status becomes
 * Faulted, the error is logged and the exception event is raised instead of throwing.
 */
#region

using System;
using System.Linq;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Provider;
using log4net;

#endregion

namespace BioAssemblyBot.Core.Orchestration.Movement.TorqueMeasurement
{
    public sealed class ReadPeakTorqueMeasurementOrchestration : Components.Orchestration
    {
        private readonly IEventSender eventSender;
        private readonly IRobotProvider robot;
        private readonly string measurementName;

        private readonly ILog log = LogManager.GetLogger(typeof(ReadPeakTorqueMeasurementOrchestration));

        public ReadPeakTorqueMeasurementOrchestration(IRobotProvider robot, IEventSender eventSender, string measurementName)
        {
            this.robot = robot;
            this.eventSender = eventSender;
            // A null name is replaced so every record still has a name column.
            this.measurementName = measurementName ?? "NO_SPECIFIED_NAME";
            this.Name = "ReadPeakTorqueMeasurement";
        }

        public override void Execute()
        {
            try
            {
                var torque = robot.PeakTorque();
                log.Info("Peak torques: " + string.Join(", ", torque));
                // For name T1 and torques 1.2 and 3.4 the line is the timestamp, a tab, T1, a tab,
                // then "1.2, 3.4" and a newline.
                System.IO.File.AppendAllText(Paths.PeakTorqueMeasurements, string.Format("{0}\t{1}\t{2}{3}", DateTime.Now, measurementName, string.Join(", ", torque), Environment.NewLine));
                this.Status = OrchestratalStatus.Finished;
            }
            catch (Exception ex)
            {
                this.Status = OrchestratalStatus.Faulted;
                var message = "There is an exception during execution. Orchestration error message: " + ex.Message;
                log.Error(message, ex);
                this.FireOnExceptionThrown(new OrchestrationException(this, message));
            }
        }
    }
}
