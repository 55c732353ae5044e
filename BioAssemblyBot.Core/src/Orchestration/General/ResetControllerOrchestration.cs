using System;
using System.Collections.Generic;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.Dispenser;
using BioAssemblyBot.Core.Provider;
using log4net;

namespace BioAssemblyBot.Core.Orchestration.General
{
    /// <summary>
    /// Orchestration to reset the controller.
    /// </summary>
    /// <seealso cref="BioAssemblyBot.Core.Orchestration.Components.Orchestration" />
    public sealed class ResetControllerOrchestration : Components.Orchestration
    {
        /// <summary>
        /// The robot
        /// </summary>
        private readonly IRobotProvider _robot;
        /// <summary>
        /// The event manager
        /// </summary>
        private readonly IEventSender _eventSender;
        /// <summary>
        /// The dispenser provider
        /// </summary>
        private readonly IDispenserProvider _dispenser;
        /// <summary>
        /// The log
        /// </summary>
        private readonly ILog _log = LogManager.GetLogger(typeof(ResetControllerOrchestration));

        /// <summary>
        /// Initializes a new instance of the <see cref="ResetControllerOrchestration"/> class.
        /// </summary>
        /// <param name="robot">The robot instance.</param>
        /// <param name="dispenser">The dispenser.</param>
        /// <param name="eventSender">The event sender.</param>
        public ResetControllerOrchestration(IRobotProvider robot, IDispenserProvider dispenser, 
                                      IEventSender eventSender) 
            : base("Reset Controller", 10, false, null, OrchestratalPriorityLevel.Default, false)
        {
            // Only the robot is required; the dispenser is optional and its reset is skipped when
            // null.
            _robot = robot;
            _eventSender = eventSender; 
            _dispenser = dispenser;
            var requirements = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(() => _robot != null, "Robot cannot be null."), 
            };
            Requirements = requirements.AsReadOnly();
        }

        /// <summary>
        /// Executes this instance.
        /// </summary>
        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;

            try
            {
                _log.Info("Hard Resetting Controller");

                // Log the event in the database
                EventLog.AddEvent(new BabEvent("Hard Resetting Controller", BabEvent.SeverityLevel.Normal));
                // Disconnects before the hard reset so the controller is not in use while it
                // restarts.
                _robot.Disconnect();
                // hardReset reports success; a failed reset is only logged and the orchestration
                // still finishes as Finished.
                _robot.HardResetControllerAndOtherHardware(
                    out var hardReset);

                if (_dispenser != null)
                {
                    // Log the event in the database
                    EventLog.AddEvent(new BabEvent("Resetting Dispenser", BabEvent.SeverityLevel.Normal));
                    // The dispenser reset is not awaited, so Finished can be reported before it
                    // completes.
                    _dispenser.ResetAsync();
                }

                // Explicit comparison, since hardReset may be a nullable bool.
                if (hardReset == true)
                {
                    // Log the event in the database
                    EventLog.AddEvent(new BabEvent("Controller Successfully Reset", BabEvent.SeverityLevel.Normal));
                    _log.Info("Controller Successfully Reset");
                }
                else
                {
                    _log.Info("Failed to Reset Controller. Please check the log for details.");
                }
            }
            catch (Exception ex)
            {
                Status = OrchestratalStatus.Faulted;
                _log.Error("Failed to Reset Controller", ex);
                _eventSender.SendEvent("Controller Reset Failure", BabEvent.SeverityLevel.Anomaly); 

                // Trigger the On Exception Thrown event
                FireOnExceptionThrown(new OrchestrationException(this, $"Controller Reset Failed: {ex.Message}"));

                return;
            }

            Status = OrchestratalStatus.Finished;
        } 
    }
}
