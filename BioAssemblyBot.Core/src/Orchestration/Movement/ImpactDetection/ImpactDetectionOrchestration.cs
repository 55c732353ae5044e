using System;
using System.Collections.Generic;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Provider;
using log4net;

namespace BioAssemblyBot.Core.Orchestration.Movement.ImpactDetection
{
    /// <summary>
    /// Turns on and off collision detection and also set the robot's torque limit to the max-defined limit or to half of the max-defined limit.
    /// </summary>
    public sealed class ImpactDetectionOrchestration : Components.Orchestration
    {
        /// <summary>
        /// Logger for this class.
        /// </summary>
        private readonly ILog log = log4net.LogManager.GetLogger(typeof(ImpactDetectionOrchestration));
        /// <summary>
        /// Reference to the robot.
        /// </summary>
        private readonly IRobotProvider robot;
        private readonly IEventSender eventSender;
        private readonly bool highImpactDetection;
        private readonly bool lowImpactDetection;

        public ImpactDetectionOrchestration(IRobotProvider robot, IEventSender eventSender, bool highImpactDetection, bool lowImpactDetection)
        {
            this.robot = robot;
            this.eventSender = eventSender;
            this.highImpactDetection = highImpactDetection;
            this.lowImpactDetection = lowImpactDetection;

            Name = "Set Impact Detection";
        }

        #region Orchestration Members

        /// <summary>
        /// Executes the orchestration.
        /// </summary>
        public override void Execute()
        {
            try
            {
                // Turn commanded detection on/off
                if (!robot.SetCollisionDetection(highImpactDetection))
                    throw new Exception($"Could not set collision detection to {highImpactDetection}.");

                // Low Impact detection means set the max torque limits to half
                if (lowImpactDetection)
                {
                    // A null list counts as failure. The message is empty because the provider
                    // reports the error itself.
                    if (!robot.GetTorqueLimitsMax(false, out List<int> torqueLimit) || torqueLimit == null)
                        throw new Exception(string.Empty); //Error handling done in provider

                    // Halve the torque limits.
                    for (int i = 0; i < torqueLimit.Count; i++)
                        torqueLimit[i] = (int)(torqueLimit[i] * 0.5f);

                    // Both the non-temporary and the temporary limits are written, non-temporary
                    // first, and either failure faults the orchestration.
                    if (!robot.SetTorqueLimits(false, torqueLimit))
                        throw new Exception("Could not set not temporary torque limit to 50% of max.");

                    if (!robot.SetTorqueLimits(true, torqueLimit))
                        throw new Exception("Could not set temporary torque limit to 50% of max.");
                }
                else
                {
                    // High Impact detection means the max torque limits
                    if (!robot.SetTorqueLimitsToMax(false))
                        throw new Exception("Could not set not temporary torque limit to max.");

                    if (!robot.SetTorqueLimitsToMax(true))
                        throw new Exception("Could not set temporary torque limit to max.");
                }
            }
            catch (Exception e)
            {
                // Status is never set to Executing here; it changes only at the end to Faulted or
                // Finished.
                this.Status = OrchestratalStatus.Faulted;
                string message = $"Failed to get robot ready for impact detection.\n{e}";
                log.Error(message);
                // This failure is reported as an Anomaly, not an Error.
                eventSender.SendEvent(message, BabEvent.SeverityLevel.Anomaly);
                FireOnExceptionThrown(new OrchestrationException(this, "Failed to get robot ready for impact detection." + e.Message));
                return;
            }

            this.Status = OrchestratalStatus.Finished;
        }

        #endregion
    }
}
