/*
 * Makes one point-to-point move by passing the stored point, move group, arm and noRepeatRotation
 * to Robot.GoToPoint. A false return is turned into an exception, so a refused move and a thrown
 * error share one failure path. That path sets Faulted, logs and sends an error event that include
 * the point and move group, fires the exception, and returns before Status can become Finished.
 */
using System;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Provider;
using log4net;

namespace BioAssemblyBot.Core.Orchestration.Movement
{
    /// <summary>
    /// Go Orchestration. Single movement to XYZ and UVW
    /// </summary>
    public class GoOrchestration : PrintStateOrchestration
    {
        private readonly ILog log;
        private readonly IEventSender eventSender;
        private readonly SixAxisPoint point;
        private readonly int moveGroup;
        private readonly RobotPartArm arm;
        /// <summary>
        /// Nullable and forwarded unchanged to GoToPoint; its default here is false, not null.
        /// </summary>
        private readonly bool? noRepeatRotation;

        /// <summary>
        /// The default move group is 0, the robot provider's default coordinate space. What
        /// optimize and overrideRelativeZ should change is not known: they are accepted and
        /// have no effect.
        /// </summary>
        public GoOrchestration(IRobotProvider robot, IEventSender eventSender, SixAxisPoint point, int moveGroup = 0,
            RobotPartArm arm = RobotPartArm.All, bool? noRepeatRotation = false, bool optimize = false, bool overrideRelativeZ = false)
            : base(robot, nameof(GoOrchestration))
        {
            log = LogManager.GetLogger(typeof(GoOrchestration));
            this.eventSender = eventSender;
            this.point = point;
            this.moveGroup = moveGroup;
            this.arm = arm;
            this.noRepeatRotation = noRepeatRotation;
        }

        public override void Execute()
        {
            this.Status = OrchestratalStatus.Executing;
            try
            {
                // No power, speed or acceleration is set here, so the move runs with whatever
                // values the robot provider already holds.
                if (!Robot.GoToPoint(point, moveGroup, arm, noRepeatRotation))
                    throw new RobotException("Failed to move.");
            }
            catch (Exception e)
            {
                this.Status = OrchestratalStatus.Faulted;
                // The message embeds the full exception text, including its stack trace, plus the
                // target and move group, for the log and the error event.
                string message = $"Could not move to position: {e}\nPoint: {point}\nMove Group: {moveGroup}";
                log.Error(message);
                eventSender.SendEvent(message, BabEvent.SeverityLevel.Error);
                FireOnExceptionThrown(new OrchestrationException(this, "Go failed. " + e.Message));
                // The early return keeps Status at Faulted instead of reaching Finished below.
                return;
            }

            this.Status = OrchestratalStatus.Finished;
        }
    }
}
