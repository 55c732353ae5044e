/*
 * Defines the route for one pass of the servo self test and the full list of labels the base class
 * verifies before starting. Each pass runs five phases in a fixed order: picture positions, plate
 * corners, tube rack, thaw and trash, each beginning and ending at the label 121 (A01). Speed and
 * acceleration are robot settings that persist, so a phase that does not set one inherits the
 * value left by the previous phase, and acceleration also carries into the next pass. Every move
 * goes through the base GoToPoint, so once the print state leaves Calibration the remaining moves
 * are skipped.
 */
using System.Collections.Generic;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using log4net;
using BioAssemblyBot.Core.Calibration;

namespace BioAssemblyBot.Core.Orchestration.Demo._400
{
    /// <summary>
    /// Moves robot to all points that exist in the robot for time.
    /// </summary>
    public sealed class ServoSelfTest400Orchestration : ServoSelfTestOrchestration
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ServoSelfTest400Orchestration"/> class.
        /// </summary>
        /// <param name="robot">The robot.</param>
        /// <param name="physicalProvider">The physical provider.</param>
        /// <param name="io">The gpio manager.</param>
        /// <param name="eventSender">The event sender</param>
        public ServoSelfTest400Orchestration(IRobotProvider robot, IPhysicalProvider physicalProvider, IGpioManager io, IEventSender eventSender)
            : base(robot, physicalProvider, io, eventSender)
        {
        }

        /// <summary>
        /// Runs one demo iteration.
        /// </summary>
        protected override void RunOneDemoIteration()
        {
            Log.Info("Running one demo iteration on the 400.");
            // Speed is reset to medium at the start of each pass but acceleration is not, so from
            // the second pass on it starts at the fast value set by GoToTrash.
            Robot.PrepareToMove();
            Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
            Robot.Speed = ReadOnlyCalibration.SelfTest.ServoTestMediumSpeed;
            Log.Info("Starting servo self test iteration");
            Log.Info("Taking Picture for each plate");
            TakeOutPlates();
            Log.Info("Pictures taken");
            Log.Info("Going to point corners");
            PointCornersInOrder();
            Log.Info("Point corners completed");
            Log.Info("Going to the the tube rack");
            GoToTubeRack();
            Log.Info("Tube rack completed");
            Log.Info("Going to the thaw");
            GoToThaw();
            Log.Info("Thaw completed");
            Log.Info("Going to the trash");
            GoToTrash();
            Log.Info("Trash completed");
            Log.Info("Completed self test iteration");
        }

        /// <summary>
        /// Loads the points to check.
        /// </summary>
        /// <returns></returns>
        protected override List<string> LoadPointsToCheck()
        {
            // Every label used by the phases below appears in this list, so the base check catches
            // a label missing on the controller before any motion.
            return new List<string>
            {
                // Picture positions
                "Top Right Picture Position",
                "Top Middle Picture Position",
                "Top Left Picture Position",

                // Corners 
                "Top Left Plate Corner",
                "Top Right Plate Corner",
                "Bottom Right Plate Corner",
                "Bottom Left Plate Corner",
                "Plate Center",

                // Rack picking and aspirating
                "Tube Rack Unpipette Pickup",
                "Tube Rack Pipette Pickup",
                "Tube Rack Pickup 20ml",
                "Tube Rack Pickup Uncap",

                // Thaw picking and dispensing
                "Thaw Unpipette Pickup",
                "Thaw Pickup 20ml",
                "Thaw Pipette Pickup",
                "1400 / P03 (R-1, C6) Above Bag 6a",
                "1402 / P03 (R-1, C5) In Bag 5a",
                "1401 / P03 (R-1C6) In Bag 6a",
                "1406 / P03 (R-1, C4) Above Bag 4a",
                "1405 / P03 (R-1, C4) In Bag 4a",
                "1408 / P03 (R-1, C3) In Bag 3a",

                // Trash
                "Trash Zone 1",
                "Trash Zone 2",
                "Trash Zone 3",
                "Trash Zone 4",
                "Trash Approach",

                // Midpoint
                "121 (A01)"
            };
        }

        /// <summary>
        /// Takes the out plates.
        /// </summary>
        private void TakeOutPlates()
        {
            Robot.Speed = ReadOnlyCalibration.SelfTest.ServoTestMediumSpeed;
            // Visits the three picture positions in the order middle, left, right, returning to
            // 121 (A01) between each: seven moves in all.
            GoToPoint("121 (A01)");
            GoToPoint("Top Middle Picture Position");
            GoToPoint("121 (A01)");
            GoToPoint("Top Left Picture Position");
            GoToPoint("121 (A01)");
            GoToPoint("Top Right Picture Position");
            GoToPoint("121 (A01)");
        }
        
        /// <summary>
        /// Points the corners.
        /// </summary>
        private void PointCornersInOrder()
        {
            // Fast speed is set here and is still in effect when GoToTubeRack makes its first
            // move.
            Robot.Speed = ReadOnlyCalibration.SelfTest.ServoTestFastSpeed;

            GoToPoint("121 (A01)");
            // Each corner is a move, a descent to absolute Z -50 and a move back to the same
            // label; five corners and the centre plus the two midpoint moves give twelve point
            // moves and five descents.
            GoToPointDescendReturn("Top Left Plate Corner", -50f);
            GoToPointDescendReturn("Top Right Plate Corner", -50f);
            GoToPointDescendReturn("Bottom Right Plate Corner", -50f);
            GoToPointDescendReturn("Bottom Left Plate Corner", -50f);
            GoToPointDescendReturn("Plate Center", -50f);
            GoToPoint("121 (A01)");
        }
        
        /// <summary>
        /// Goes to tube rack.
        /// </summary>
        private void GoToTubeRack()
        {
            // This first move runs at the speed left by the previous phase, before fast speed and
            // medium acceleration are applied.
            GoToPoint("121 (A01)"); 
            Robot.Speed = ReadOnlyCalibration.SelfTest.ServoTestFastSpeed;
            Robot.Acceleration = ReadOnlyCalibration.SelfTest.ServoTestMediumAcceleration;
            GoToPoint("Tube Rack Unpipette Pickup");
            GoToPointDescendReturn("Tube Rack Pipette Pickup", -50f);
            GoToPointDescendReturn("Tube Rack Pickup 20ml", -50f);
            GoToPoint("Tube Rack Pickup Uncap");
            GoToPoint("121 (A01)");
        }

        /// <summary>
        /// Goes to thaw.
        /// </summary>
        private void GoToThaw()
        {
            // Acceleration is set before the first move, but speed is set only inside the loop, so
            // the first move to 121 (A01) uses the speed left by the previous phase.
            Robot.Acceleration = ReadOnlyCalibration.SelfTest.ServoTestMediumAcceleration;

            GoToPoint("121 (A01)");
            // Runs the same seventeen-move route twice; the speed assignment inside repeats on the
            // second pass with the same value.
            for (int i = 1; i <= 2; i++)
            {
                GoToPoint("Thaw Unpipette Pickup");
                Robot.Speed = ReadOnlyCalibration.SelfTest.ServoTestFastSpeed;
                GoToPoint("Thaw Pickup 20ml");
                GoToPoint("Thaw Unpipette Pickup");
                GoToPoint("121 (A01)");
                GoToPoint("Thaw Pipette Pickup");
                // In-bag moves alternate with returns to an above-bag label, so the arm passes
                // through an above-bag position between in-bag positions.
                GoToPoint("1400 / P03 (R-1, C6) Above Bag 6a");
                GoToPoint("1401 / P03 (R-1C6) In Bag 6a");
                GoToPoint("1400 / P03 (R-1, C6) Above Bag 6a");
                GoToPoint("1402 / P03 (R-1, C5) In Bag 5a");
                GoToPoint("1400 / P03 (R-1, C6) Above Bag 6a");
                GoToPoint("1406 / P03 (R-1, C4) Above Bag 4a");
                GoToPoint("1405 / P03 (R-1, C4) In Bag 4a");
                GoToPoint("1406 / P03 (R-1, C4) Above Bag 4a");
                GoToPoint("1408 / P03 (R-1, C3) In Bag 3a");
                GoToPoint("1406 / P03 (R-1, C4) Above Bag 4a");
                GoToPoint("121 (A01)");
            }
        }

        /// <summary>
        /// Goes to trash.
        /// </summary>
        private void GoToTrash()
        {
            // Fast acceleration is set before the first move and fast speed after it; the approach
            // and four zones are then cycled three times, nine moves per cycle and twenty-nine
            // moves in the phase.
            Robot.Acceleration = ReadOnlyCalibration.SelfTest.ServoTestFastAcceleration;
            GoToPoint("121 (A01)");
            Robot.Speed = ReadOnlyCalibration.SelfTest.ServoTestFastSpeed;
            for (int i = 1; i <= 3; i++)
            {
                GoToPoint("Trash Approach");
                GoToPoint("Trash Zone 1");
                GoToPoint("Trash Approach");
                GoToPoint("Trash Zone 2");
                GoToPoint("Trash Approach");
                GoToPoint("Trash Zone 3");
                GoToPoint("Trash Approach");
                GoToPoint("Trash Zone 4");
                GoToPoint("Trash Approach");
            }
            GoToPoint("121 (A01)");
        }
    }
}
