using System.Collections.Generic;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using log4net;
using BioAssemblyBot.Core.Calibration;

namespace BioAssemblyBot.Core.Orchestration.Demo._200
{
    /// <summary>
    /// Moves robot to all points that exist in the robot for time.
    /// </summary>
    public sealed class ServoSelfTest200Orchestration : ServoSelfTestOrchestration
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ServoSelfTest200Orchestration"/> class.
        /// </summary>
        /// <param name="robot">The robot.</param>
        /// <param name="physicalProvider">The physical provider.</param>
        /// <param name="io">The gpio manager.</param>
        /// <param name="eventSender">The event sender</param>
        public ServoSelfTest200Orchestration(IRobotProvider robot, IPhysicalProvider physicalProvider, IGpioManager io, IEventSender eventSender)
            : base(robot, physicalProvider, io, eventSender)
        {
        }

        /// <summary>
        /// Runs one demo iteration.
        /// </summary>
        protected override void RunOneDemoIteration()
        {
            // Visits the midpoint, then every B-series point, then the midpoint again.
            Log.Info("Running one demo iteration on the 200.");
            Robot.PrepareToMove();
            Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
            Robot.Speed = ReadOnlyCalibration.SelfTest.ServoTestMediumSpeed;
            Log.Info("Moving to Zero");
            GoToPoint("121 (A01)");

            // i from 2 to 33 yields "12 (B01)" through "133 (B32)"; this must match
            // LoadPointsToCheck or a missing point is only found mid-move.
            for (int i = 2; i <= 33; i++)
            {
                GoToPoint($"1{i} (B{i - 1:00})");
            }

            GoToPoint("121 (A01)");
            Log.Info("Completed self test iteration"); 
        }

        /// <summary>
        /// Loads the points to check.
        /// </summary>
        /// <returns></returns>
        protected override List<string> LoadPointsToCheck()
        {
            // Must list every label RunOneDemoIteration visits, so missing points are caught
            // before the arm moves.
            var pointsToCheck = new List<string>();
            for (int i = 2; i <= 33; i++)
            {
                pointsToCheck.Add($"1{i} (B{i-1:00})");
            }
            pointsToCheck.Add("121 (A01)");

            return pointsToCheck;
        }
    }
}
