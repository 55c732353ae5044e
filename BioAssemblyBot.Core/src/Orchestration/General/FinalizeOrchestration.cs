using System;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Provider;
using log4net;
using BioAssemblyBot.Core.Physical;

namespace BioAssemblyBot.Core.Orchestration.General
{
    /// <summary>
    /// Orchestration that returns the robot to the ready state after a series of orchestrations has been run
    /// </summary>
    /// <seealso cref="BioAssemblyBot.Core.Orchestration.Components.Orchestration" />
    public sealed class FinalizeOrchestration : Components.Orchestration
    {
        /// <summary>
        /// The robot
        /// </summary>
        private readonly IRobotProvider _robot;
        /// <summary>
        /// The log
        /// </summary>
        private readonly ILog _log = LogManager.GetLogger(typeof(FinalizeOrchestration));

        /// <summary>
        /// Initializes a new instance of the <see cref="FinalizeOrchestration"/> class.
        /// </summary>
        /// <param name="robot">The robot.</param>
        /// <param name="name">The name.</param>
        public FinalizeOrchestration(IRobotProvider robot, string name)
            : base(name, 10, false, null, OrchestratalPriorityLevel.Default, false)
        {
            // Only resets the print state; no motion or hardware is touched.
            _robot = robot;
        }

        /// <summary>
        /// Executes this instance.
        /// </summary>
        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;

            try
            {
                // Return the print state to ready
                _robot.PrintState = PrintStates.Ready;
            }
            catch (Exception ex)
            {
                // Faulted is reported if the state setter throws; the robot may then stay in its
                // previous state.
                Status = OrchestratalStatus.Faulted;
                _log.Error("Finalize Failed", ex);

                // Trigger the On Exception Thrown event
                FireOnExceptionThrown(new OrchestrationException(this, $"Finalize Failed: {ex.Message}"));

                return;
            }

            Status = OrchestratalStatus.Finished;
        }
    }
}
