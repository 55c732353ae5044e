/*
 * Drives the robot through a list of calibration transition points as one orchestration step.
 * Execute hands the list to the base FollowTransitionPointList, which moves through the points in
 * order and then restores the robot's earlier power, speed and acceleration. Success leaves the
 * status Finished. Any exception instead marks the step Faulted, logs it, sends an Error event and
 * raises FireOnExceptionThrown.
 */
namespace BioAssemblyBot.Core.Orchestration.Movement
{
    using BioAssemblyBot.Core.Calibration;
    using RobotCalibration = BioAssemblyBot.Core.Calibration.RobotCalibration;
    using System.Collections.Generic;

    using CALBETOR.Core.Geometry;

    /// <summary>
    /// MoveOrchestration to list of points.
    /// </summary>
    public class MoveTransitionPointListOrchestration : MoveTransitionPointListBaseOrchestration
    {
        #region Private Fields

        private readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(MoveTransitionPointListOrchestration));
        private readonly IEventSender eventSender;
        /// <summary>
        /// Kept by reference rather than copied, so changes the caller makes to this list before
        /// Execute change the path that is followed.
        /// </summary>
        private readonly List<RobotCalibration.RobotTransitionPoint> transitionPointList;

        #endregion Private Fields

        #region Public Constructors

        public MoveTransitionPointListOrchestration(BioAssemblyBot.Core.Provider.IRobotProvider robot, IEventSender eventSender, List<RobotCalibration.RobotTransitionPoint> transitionPointList)
            : base(robot, nameof(MoveTransitionPointListOrchestration))
        {
            this.eventSender = eventSender;
            this.transitionPointList = transitionPointList;
        }

        #endregion Public Constructors

        #region Public Methods

        /// <summary>
        /// Executes this orchestration.
        /// </summary>
        public override void Execute()
        {
            this.Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Executing;
            try
            {
                // The base method sets and restores power, speed and acceleration around the path.
                this.FollowTransitionPointList(this.transitionPointList);
            }
            catch (System.Exception ex)
            {
                // If a point fails part-way, the base restore step never runs, so the robot is
                // left with the default high settings.
                this.Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Faulted;
                // The same text, including the exception, goes to the log and to the
                // Error-severity event.
                string message = string.Format(Localize(-73340877), ex);
                this.log.Error(message);
                this.eventSender.SendEvent(message, BabEvent.SeverityLevel.Error);
                FireOnExceptionThrown(new BioAssemblyBot.Core.Orchestration.Components.OrchestrationException(this, Localize(-73340795) + ex.Message));
                // Returning here skips the Finished assignment below, so a failed step keeps its
                // Faulted status.
                return;
            }

            this.Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Finished;
        }
        #endregion Public Methods
    }
}
