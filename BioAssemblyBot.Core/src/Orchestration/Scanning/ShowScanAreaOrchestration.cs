/*
 * Traces the outline of a scan rectangle with the tool. Execute sets power, speed and acceleration
 * and optionally sets the tool orientation. It then drives around the four corners at one fixed Z
 * three times and ends back on the first corner. Every move uses coordinate space 1 from
 * GetSessionRequiredTo. Any failed move or other exception ends Execute with a Faulted status and
 * an exception event instead of Finished.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.Microcontroller;
using log4net;
using System;

namespace BioAssemblyBot.Core.Orchestration.Scanning
{
    public class ShowScanAreaOrchestration : PrintStateOrchestration
    {
        private readonly ILog log;
        private readonly IStage stage;
        private readonly double offsetX;
        private readonly double offsetY;
        private readonly double width;
        private readonly double depth;
        private readonly double spacing;
        private readonly double moveToScanAreaZ;
        private readonly bool coarseTuningEnable;
        private readonly double coarseTuningOrientation;
        private readonly double coarseTuningU;
        private readonly double coarseTuningVW;
        private readonly IMicrocontroller microcontroller;

        /// <summary>
        /// The factory's height is the Z the tool moves at over the scan corners, and the custom
        /// tool orientation (U, V, W) is applied first when asked for. The displacement sensor is
        /// not used to show the area.
        /// </summary>
        public ShowScanAreaOrchestration(IRobotProvider robot, IDisplacementProvider displacementProvider, IPhysicalProvider physicalProvider,
            IMicrocontroller microcontroller, IStage stage, double x, double y, double width, double depth, double height, double resolution,
            bool isUsingCustomToolOrientation, double toolU, double toolV, double toolW)
            : base(robot, nameof(ShowScanAreaOrchestration))
        {
            log = LogManager.GetLogger(typeof(ShowScanAreaOrchestration));
            // The microcontroller is read only for its frame rate, which feeds the time estimate.
            this.microcontroller = microcontroller;
            this.stage = stage;
            offsetX = x;
            offsetY = y;
            this.width = width;
            this.depth = depth;
            moveToScanAreaZ = height;
            // spacing feeds only the step counts behind the estimated time shown to the user; the
            // tool itself visits just the corners.
            spacing = resolution;
            // toolU, toolV and toolW go into these three fields in order, and they reach
            // SetAbsoluteOrientation as its first three arguments in that same order.
            coarseTuningEnable = isUsingCustomToolOrientation;
            coarseTuningOrientation = toolU;
            coarseTuningU = toolV;
            coarseTuningVW = toolW;
        }

        /// <summary>
        /// The local coordinate space the tool moves in: 1, the frame the stage and bay moves use.
        /// </summary>
        private int GetSessionRequiredTo()
        {
            return 1;
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            try
            {
                log.Info($"Scan Start position is X:{offsetX} Y:{offsetY} Z:{moveToScanAreaZ}, X Width:{width} Y Depth:{depth}, Spacing:{spacing}mm");
                Robot.PrintState = PrintStates.Calibration;
                Robot.StepDescription = "Preparing to Scan";
                Robot.PrepareToMove();

                // Orientation is set at the low power, speed and acceleration; the high settings
                // that follow apply to all corner moves, whatever this branch did.
                if (coarseTuningEnable)
                {
                    Robot.PowerHigh = Robot.Robot.GetAllowedPowerLowSetting();
                    Robot.Speed = ReadOnlyCalibration.Default.LowSpeed;
                    Robot.Acceleration = ReadOnlyCalibration.Default.LowAcceleration;
                    if (!Robot.SetAbsoluteOrientation(coarseTuningOrientation, coarseTuningU, coarseTuningVW, GetSessionRequiredTo()))
                        throw new Exception(
                            $"Failed to adjust orientation of tip. Orientation {coarseTuningOrientation}, u:{coarseTuningU} vw:{coarseTuningVW}");
                }

                Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
                Robot.Speed = ReadOnlyCalibration.Default.HighSpeed;
                Robot.Acceleration = ReadOnlyCalibration.Default.HighAcceleration;

                log.Info("Moving to Scan Area");
                Robot.StepDescription = "Moving to Scan Area";
                // The U, V, W read here, after any orientation change, are reused for all four
                // corners, so the trace keeps one orientation.
                var fullPosition = Robot.GetFullPositionAsSixAxisPoint();

                // The corners add the displacement offsets, matching the positions a height map
                // scan commands, and they use width and depth in full rather than a truncated
                // grid. Example: offsetX 10, OffsetX 25 and width 40 put the left corners at X 35
                // and the right ones at X 75.
                var upperLeftScanCorner = new SixAxisPoint(
                    new Point3d(offsetX + ReadOnlyCalibration.Displacement.OffsetX,
                        offsetY + ReadOnlyCalibration.Displacement.OffsetY, moveToScanAreaZ), fullPosition.UVW);
                var lowerLeftScanCorner = new SixAxisPoint(
                    new Point3d(offsetX + ReadOnlyCalibration.Displacement.OffsetX,
                        offsetY + ReadOnlyCalibration.Displacement.OffsetY + depth, moveToScanAreaZ), fullPosition.UVW);
                var upperRightScanCorner = new SixAxisPoint(
                    new Point3d(offsetX + ReadOnlyCalibration.Displacement.OffsetX + width,
                        offsetY + ReadOnlyCalibration.Displacement.OffsetY, moveToScanAreaZ), fullPosition.UVW);
                var lowerRightScanCorner = new SixAxisPoint(
                    new Point3d(offsetX + ReadOnlyCalibration.Displacement.OffsetX + width,
                        offsetY + ReadOnlyCalibration.Displacement.OffsetY + depth, moveToScanAreaZ), fullPosition.UVW);

                // Both counts truncate, so a width or depth below spacing makes the estimate zero.
                var numStepsX = (int)(width / spacing);
                var numStepsY = (int)(depth / spacing);

                // The estimate assumes one sensor frame plus 0.16 s per grid point. Example: at 50
                // frames per second with 10 by 10 points it is (0.02 + 0.16) × 100 = 18 s. A frame
                // rate of zero leaves out the frame term.
                var frameSeconds = microcontroller.BallparkFrameRate > 0 ? 1f / microcontroller.BallparkFrameRate : 0f;
                TimeSpan estimatedTime = TimeSpan.FromSeconds(((frameSeconds + 0.16f) * numStepsX * numStepsY));

                // Each of the three passes runs upper left, lower left, lower right, upper right,
                // and the next pass's first move closes the rectangle. The description is reset
                // each pass with the same unchanged estimate.
                for(int i = 0; i < 3; i++)
                {
                    Robot.StepDescription =  "Scanning" + Environment.NewLine + "Estimated time: " + estimatedTime.ToString("hh\\:mm\\:ss");
                    //move to upper left scan corner
                    if (!Robot.MoveToPoint(upperLeftScanCorner, GetSessionRequiredTo()))
                    {
                        // Each failure message lists the target X, Y, Z and U, V, W, so the log
                        // shows which corner could not be reached.
                        throw new RobotException($"Could not move to room temp scan area. {upperLeftScanCorner.XYZ.X}, {upperLeftScanCorner.XYZ.Y}, {upperLeftScanCorner.XYZ.Z} " +
                            $"{upperLeftScanCorner.UVW.U}, {upperLeftScanCorner.UVW.V}, {upperLeftScanCorner.UVW.W}");
                    }
                    //move to lower left scan corner
                    if (!Robot.MoveToPoint(lowerLeftScanCorner, GetSessionRequiredTo()))
                    {
                        throw new RobotException($"Could not move to room temp scan area. {lowerLeftScanCorner.XYZ.X}, {lowerLeftScanCorner.XYZ.Y}, {lowerLeftScanCorner.XYZ.Z} " +
                            $"{lowerLeftScanCorner.UVW.U}, {lowerLeftScanCorner.UVW.V}, {lowerLeftScanCorner.UVW.W}");
                    }
                    //move to lower right scan corner
                    if (!Robot.MoveToPoint(lowerRightScanCorner, GetSessionRequiredTo()))
                    {
                        throw new RobotException($"Could not move to room temp scan area. {lowerRightScanCorner.XYZ.X}, {lowerRightScanCorner.XYZ.Y}, {lowerRightScanCorner.XYZ.Z} " +
                            $"{lowerRightScanCorner.UVW.U}, {lowerRightScanCorner.UVW.V}, {lowerRightScanCorner.UVW.W}");
                    }
                    //move to upper right scan corner
                    if (!Robot.MoveToPoint(upperRightScanCorner, GetSessionRequiredTo()))
                    {
                        throw new RobotException($"Could not move to room temp scan area. {upperRightScanCorner.XYZ.X}, {upperRightScanCorner.XYZ.Y}, {upperRightScanCorner.XYZ.Z} " +
                            $"{upperRightScanCorner.UVW.U}, {upperRightScanCorner.UVW.V}, {upperRightScanCorner.UVW.W}");
                    }
                }

                // This last move closes the third loop and leaves the tool on the upper left
                // corner, which is the first grid point of a height map scan.
                if (!Robot.MoveToPoint(upperLeftScanCorner, GetSessionRequiredTo()))
                {
                    throw new RobotException($"Could not move to room temp scan area. {upperLeftScanCorner.XYZ.X}, {upperLeftScanCorner.XYZ.Y}, {upperLeftScanCorner.XYZ.Z} " +
                        $"{upperLeftScanCorner.UVW.U}, {upperLeftScanCorner.UVW.V}, {upperLeftScanCorner.UVW.W}");
                }


            }
            catch (Exception e)
            {
                // Only the message reaches the exception event; the full exception goes to the log
                // as a warning.
                Status = OrchestratalStatus.Faulted;

                log.Warn($"AcquireHeightMapOrchestration had an error while scanning: {e}");

                FireOnExceptionThrown(new OrchestrationException(this, e.Message));
                return;
            }

            // Finished is reached only if all thirteen corner moves (three loops of four plus the
            // closing move) succeed and nothing else throws.
            Status = OrchestratalStatus.Finished;
        }
    }
}
