/*
 * Base for orchestrations that walk the robot through a calibrated list of transition points.
 * FollowTransitionPointList saves the current power, speed and acceleration, then switches to the
 * allowed high power and the default high speed and acceleration. For each point in list order it
 * makes a Go or a Move motion according to the point's movement type, and it restores the saved
 * settings when the loop completes.
 */
namespace BioAssemblyBot.Core.Orchestration.Movement
{
    using BioAssemblyBot.Core.Calibration;
    using RobotCalibration = BioAssemblyBot.Core.Calibration.RobotCalibration;
    using BioAssemblyBot.Core.Orchestration.Components;
    using System.Collections.Generic;

    using CALBETOR.Core.Geometry;

    /// <summary>
    ///  Base for MoveOrchestration to list of points.
    /// </summary>
    public abstract class MoveTransitionPointListBaseOrchestration : PrintStateOrchestration
    {
        #region Public Constructors

        protected MoveTransitionPointListBaseOrchestration(BioAssemblyBot.Core.Provider.IRobotProvider robot, string name) : base(robot, name)
        {
        }

        #endregion Public Constructors
        #region Public Methods

        public void FollowTransitionPointList(IList<RobotCalibration.RobotTransitionPoint> transitionPointList)
        {
            // The saved values are restored only when every point has been handled; an exception
            // from the loop leaves the high settings in place.
            var powerHigh = Robot.PowerHigh;
            var speed = Robot.Speed;
            var acceleration = Robot.Acceleration;

            Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
            Robot.Speed = ReadOnlyCalibration.Default.HighSpeed;
            Robot.Acceleration = ReadOnlyCalibration.Default.HighAcceleration;

            // An empty list makes no motion and just sets and then restores the settings.
            foreach (var singleTP in transitionPointList)
            {
                switch (singleTP.MovementType)
                {
                    case RobotCalibration.RobotMovementTypeEnum.Go:
                        {
                            // Go motions call GoToPoint and Move motions call MoveToPoint, each
                            // with the stored six-axis point.
                            Robot.GoToPoint(singleTP.SixAxisPoint);
                            break;
                        }
                    case RobotCalibration.RobotMovementTypeEnum.Move:
                        {
                            Robot.MoveToPoint(singleTP.SixAxisPoint);
                            break;
                        }
                    default: // RobotCalibration.RobotMovementTypeEnum.Unknown
                        {
                            // Any other movement type throws with the type in the message. Points
                            // earlier in the list have already been visited by then.
                            throw new System.NotImplementedException(string.Format(Localize(-73333845), singleTP.MovementType));
                        }
                }
            }

            // The settings are restored in the same order they were saved: power, speed, then
            // acceleration.
            Robot.PowerHigh = powerHigh;
            Robot.Speed = speed;
            Robot.Acceleration = acceleration;
        }
        #endregion Public Methods
    }
}
