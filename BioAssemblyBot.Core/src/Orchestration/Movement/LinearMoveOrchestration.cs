using System;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Provider;
using CALBETOR.Core.Geometry;
using log4net;

namespace BioAssemblyBot.Core.Orchestration.Movement
{
    /// <summary>
    /// Linear Move Orchestration
    /// </summary>
    public sealed class LinearMoveOrchestration : PrintStateOrchestration
    {
        /// <summary>
        /// Logger for this class.
        /// </summary>
        private readonly ILog log;
        private readonly IEventSender eventSender;
        private readonly Point3d point;
        private readonly int toolNum;
        private readonly bool ForceHighSpeed;

        /// <summary>
        /// The tool number is the local coordinate space of the move, 0 by default; high speed is
        /// off unless asked for.
        /// </summary>
        public LinearMoveOrchestration(IRobotProvider robot, IEventSender eventSender, Point3d point, int toolNum = 0, bool forceHighSpeed = false)
            : base(robot, nameof(LinearMoveOrchestration))
        {
            log = LogManager.GetLogger(typeof(LinearMoveOrchestration));
            this.eventSender = eventSender;
            this.point = point;
            this.toolNum = toolNum;
            ForceHighSpeed = forceHighSpeed;
        }

        /// <summary>
        /// Executes the orchestration.
        /// </summary>
        public override void Execute()
        {
            this.Status = OrchestratalStatus.Executing;

            bool safe;
            // The motion settings are saved so that a forced high-speed move can put them back
            // afterwards.
            bool oldHighPower = Robot.PowerHigh;
            double oldSpeed = Robot.Speed;
            double oldAcceleration = Robot.Acceleration;

            try
            {
                // THis is a linear move.
                try
                {
                    // Try and go without prepping.
                    safe = false;
                    try
                    {
                        // The first attempt is made without PrepareToMove; if it throws, the robot
                        // is prepared and the move is tried again.
                        GoLinear();
                        safe = true;
                    }
                    // It may fail if we skip prep, so just carry on.
                    catch (Exception e)
                    {
                        log.Warn("Unprepared, Linear Move failed.", e);
                    }

                    if (!safe)
                    {
                        // This can fail for any number of reasons.
                        // It needs to be fatal.
                        Robot.PrepareToMove();
                        // A failure on the second attempt goes to the outer catch and faults the
                        // orchestration.
                        GoLinear();
                    }
                }
                finally
                {
                    // The saved settings are restored only for forced high speed; the normal path
                    // leaves the default speed and acceleration in place.
                    if (ForceHighSpeed)
                    {
                        Robot.PowerHigh = oldHighPower;
                        Robot.Speed = oldSpeed;
                        Robot.Acceleration = oldAcceleration;
                    }
                }

                this.Status = OrchestratalStatus.Finished;
            }
            catch (Exception e)
            {
                this.Status = OrchestratalStatus.Faulted;
                string message = $"Could not move to position: {e}\nPoint: {point}\nTool Number: {toolNum}";
                log.Error(message);
                FireOnExceptionThrown(new OrchestrationException(this, e.Message));
            }
        }

        private void GoLinear()
        {
            // PERFORM THE LINEAR MOVE TO THE ABOVE POINT
            if (ForceHighSpeed)
            {
                // Power is raised only in high-speed mode; the normal path leaves the power
                // setting as it is.
                Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
                Robot.Speed = ReadOnlyCalibration.Default.HighSpeed;
                Robot.Acceleration = ReadOnlyCalibration.Default.HighAcceleration;
            }
            else
            {
                Robot.Speed = ReadOnlyCalibration.Default.Speed;
                Robot.Acceleration = ReadOnlyCalibration.Default.Acceleration;
            }
            if (!Robot.LinearMoveInLocal(point, toolNum, 0))
                throw new RobotException("Failed to move in a linear move to above position with pick up speed.");
        }

    }
}
