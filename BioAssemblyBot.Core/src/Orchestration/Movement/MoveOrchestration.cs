/*
 * Moves the robot through one or more six-axis points in list order using MoveToPoint, with the
 * same local index and arm for every move. Both constructors call Setup, and the single-point one
 * wraps its destination in a one-element list. A failed move or any exception sets Faulted, logs
 * and sends an Anomaly naming the last point attempted, and raises the orchestration exception.
 * Otherwise Status ends as Finished.
 */
namespace BioAssemblyBot.Core.Orchestration.Movement
{
    using System;
    using System.Collections.Generic;
    using BioAssemblyBot.Core.Orchestration.Components;
    using Provider;

    using CALBETOR.Core.Geometry;

    /// <summary>
    /// MoveOrchestration to points.
    /// </summary>
    public partial class MoveOrchestration : PrintStateOrchestration
    {
        private readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(MoveOrchestration));

        private IEventSender eventSender;
        private IList<SixAxisPoint> destinationPoints;
        /// <summary>
        /// Passed unchanged to every MoveToPoint call; 0 unless the caller gives another index.
        /// </summary>
        private int local;
        private RobotPartArm arm;

        public MoveOrchestration(IRobotProvider robot, IEventSender eventSender, SixAxisPoint destination, int local = 0, RobotPartArm arm = RobotPartArm.All)
            : base(robot, Localize(-73336051))
        {
            Setup(robot, eventSender, new List<SixAxisPoint>() { destination}, local, arm);
        }

        public MoveOrchestration(IRobotProvider robot, IEventSender eventSender, IList<SixAxisPoint> destinationPoints, int local = 0, RobotPartArm arm = RobotPartArm.All)
            : base(robot, Localize(-73336051))
        {
            Setup(robot, eventSender, destinationPoints, local, arm);
        }

        private void Setup(IRobotProvider robot, IEventSender eventSender, IList<SixAxisPoint> destinationPoints, int local, RobotPartArm arm)
        {
            this.eventSender = eventSender;
            this.destinationPoints = destinationPoints;
            this.local = local;
            this.arm = arm;
        }

        /// <summary>
        /// Executes this orchestration.
        /// </summary>
        public override void Execute()
        {
            this.Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Executing;
            SixAxisPoint destinationPointToLog = null;

            try
            {
                // An empty list skips the loop and finishes at once. A null list throws here, and
                // the catch reports it as a fault.
                foreach (SixAxisPoint destinationPoint in destinationPoints)
                {
                    // Recorded before the move so that a failure message names the point that
                    // failed.
                    destinationPointToLog = destinationPoint;

                    // A false return stops the loop, so no later point is attempted.
                    if (!Robot.MoveToPoint(destinationPoint, this.local, this.arm))
                        throw new RobotException(Localize(-73336386));


                    // The pause check runs only between points. It polls every 500 ms until some
                    // other code changes Status, so a pause cannot interrupt a move already in
                    // progress.
                    while (Status == BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Paused)
                    {
                        System.Threading.Thread.Sleep(500);
                    }
                }
            }
            catch (Exception ex)
            {
                Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Faulted;
                // The point is null when the failure happens before the first iteration, for
                // example with a null list.
                string message = string.Format(Localize(-73336185), ex, destinationPointToLog, this.local);
                this.log.Error(message);
                this.eventSender.SendEvent(message, BabEvent.SeverityLevel.Anomaly);
                FireOnExceptionThrown(new BioAssemblyBot.Core.Orchestration.Components.OrchestrationException(this, Localize(-73336329) + ex.Message));
                return;
            }

            this.Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Finished;
        }

    }
}
