/*
 * Applies one relative rotation to the robot's tool through a local linear move with zero
 * translation, after setting rotation speed and acceleration from calibration defaults.
 */
using log4net;
using System;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Provider;

namespace BioAssemblyBot.Core.Orchestration.Movement
{
    /// <summary>
    /// Rotates the Tool on the Z-axis relative to its current angle
    /// </summary>
    public sealed class RelativeToolRotationOrchestration : PrintStateOrchestration
    {

        readonly ILog logger;
        readonly IEventSender sender;
        /// <summary>
        /// The three values are stored as given; Execute passes rotationVector2 as the fifth
        /// argument of LinearRelativeMoveInLocal, and rotationVector0 and rotationVector1 as the
        /// eighth and ninth.
        /// </summary>
        readonly double rotationVector0;
        readonly double rotationVector1;
        readonly double rotationVector2;

        public RelativeToolRotationOrchestration(IRobotProvider robot, IEventSender eventSender, double rotationVector0, double rotationVector1, double rotationVector2)
            : base(robot, nameof(RelativeToolRotationOrchestration))
        {
            logger = LogManager.GetLogger(typeof(RelativeToolRotationOrchestration));
            sender = eventSender;
            this.rotationVector0 = rotationVector0;
            this.rotationVector1 = rotationVector1;
            this.rotationVector2 = rotationVector2;
        }

        public override void Execute()
        {
            logger.Info($"RelativeToolRotation Seting({rotationVector0} {rotationVector1} {rotationVector2})");
            Status = OrchestratalStatus.Executing;
            try
            {
                Robot.PrepareToMove();
                Robot.RotationSpeed = ReadOnlyCalibration.Default.RotationSpeed;
                Robot.RotationAcceleration = ReadOnlyCalibration.Default.RotationAcceleration;
                // All three translation arguments are zero, so only the rotation values move the
                // tool.
                Robot.LinearRelativeMoveInLocal(1, 0, 0, 0, rotationVector2, 0, 0, rotationVector0, rotationVector1, 0);
                Status = OrchestratalStatus.Finished;
            }
            catch (Exception e)
            {
                // Failures are logged and sent as an Error-severity event, but unlike the other
                // movement orchestrations here, no OrchestrationException is raised.
                var errStr = $"RelativeToolRotation Error {e.Message}";
                logger.Error(errStr, e);
                Status = OrchestratalStatus.Faulted;
                sender.SendEvent(errStr, BabEvent.SeverityLevel.Error);
            }
        }


    }
}
