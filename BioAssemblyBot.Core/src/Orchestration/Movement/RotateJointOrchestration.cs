/*
 * Rotates one robot joint by a relative angle and reports a failure through Status, a log entry,
 * an event and an OrchestrationException.
 */
using log4net;
using System;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Provider;

namespace BioAssemblyBot.Core.Orchestration.Movement
{
    /// <summary>
    /// Rotate a single joint of the Robot.
    /// Joint = Axis.
    /// The desired angle is relative to the current angle.
    /// </summary>
    public sealed class RotateJointOrchestration : PrintStateOrchestration
    {

        readonly ILog logger;
        readonly IEventSender sender;
        /// <summary>
        /// jointNumber and angleToRotate are passed to SetRotateJoint unchecked, so their valid
        /// range is whatever the robot provider accepts.
        /// </summary>
        readonly int jointNumber;
        readonly double angleToRotate;
        public RotateJointOrchestration(IRobotProvider robot, IEventSender eventSender, int jointNumber, double angleToRotate)
            : base(robot, nameof(RotateJointOrchestration))
        {
            logger = LogManager.GetLogger(typeof(RotateJointOrchestration));
            sender = eventSender;
            this.jointNumber = jointNumber;
            this.angleToRotate = angleToRotate;
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            try
            {
                Robot.PrepareToMove();
                // A false result is turned into a RobotException so that it takes the same catch
                // path as a thrown error.
                if (!Robot.SetRotateJoint(jointNumber, angleToRotate))
                {
                    throw new RobotException("Error setting Coordinates by Angle for (" + 
                        jointNumber.ToString() + ", " + angleToRotate.ToString() + ")");
                }
            }
            catch(Exception e)
            {
                Status = OrchestratalStatus.Faulted;
                // The log line repeats the joint and angle but not the exception; the exception's
                // message reaches only the OrchestrationException.
                logger.Error("Error setting Coordinates by Angle for (" + jointNumber.ToString() + ", " + angleToRotate.ToString() + ")");
                sender.SendEvent("Unable to rotate joint", BabEvent.SeverityLevel.Anomaly);
                FireOnExceptionThrown(new OrchestrationException(this, "Rotate Joint Orchestration Error: " + e.Message));
                return;
            }
            
            // Reached only when SetRotateJoint returned true; the catch returns early so that
            // Faulted is kept.
            Status = OrchestratalStatus.Finished;
        }
        
    }
}
