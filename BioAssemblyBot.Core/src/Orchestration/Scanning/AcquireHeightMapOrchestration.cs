/*
 * Scans a rectangular grid with a displacement sensor and saves the readings as JSON. The
 * constructor only stores the scan settings, and Execute does all the work in one pass. It sets
 * power, speed and acceleration, optionally sets the tool orientation, and moves to the first grid
 * point. It then steps row by row, reading the sensor at each point, and finally writes a ScanData
 * object to the file. Every robot move uses coordinate space 1 from GetSessionRequiredTo, and any
 * exception in Execute ends it with a Faulted status and an exception event instead of Finished.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.Scanning;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace BioAssemblyBot.Core.Orchestration.Scanning
{
    /// <summary>
    /// Robot, Status and FireOnExceptionThrown come from PrintStateOrchestration; this class writes
    /// Robot.StepDescription at each stage of the scan so progress can be followed.
    /// </summary>
    public class AcquireHeightMapOrchestration : PrintStateOrchestration
    {
        private readonly ILog log;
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
        private readonly string file;
        private readonly ScanReferenceEnum? scanReference;
        private readonly IDisplacementProvider displacementProvider;
        private readonly IPhysicalProvider physicalProvider;

        /// <summary>
        /// The factory's height is the Z the scan moves at, its resolution the grid spacing, and
        /// the custom tool orientation (U, V, W) is applied first when asked for. The stage is not
        /// kept: the scan area is given by the offsets, width and depth.
        /// </summary>
        public AcquireHeightMapOrchestration(IRobotProvider robot, IDisplacementProvider displacementProvider, IPhysicalProvider physicalProvider,
            IStage stage, ScanReferenceEnum? scanReference, double x, double y, double width, double depth, double height, double resolution,
            bool isUsingCustomToolOrientation, double toolU, double toolV, double toolW, string filename)
            : base(robot, nameof(AcquireHeightMapOrchestration))
        {
            log = LogManager.GetLogger(typeof(AcquireHeightMapOrchestration));
            this.displacementProvider = displacementProvider;
            this.physicalProvider = physicalProvider;
            this.scanReference = scanReference;
            offsetX = x;
            offsetY = y;
            this.width = width;
            this.depth = depth;
            moveToScanAreaZ = height;
            spacing = resolution;
            coarseTuningEnable = isUsingCustomToolOrientation;
            // toolU, toolV and toolW go into these three fields in order, and they reach
            // SetAbsoluteOrientation as its first three arguments in that same order.
            coarseTuningOrientation = toolU;
            coarseTuningU = toolV;
            coarseTuningVW = toolW;
            file = filename;
        }

        /// <summary>
        /// The local coordinate space the scan moves in: 1, the frame the stage and bay moves use.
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

                // The orientation change runs at the low power, speed and acceleration settings;
                // the lines after this block raise them to the high settings for every later move,
                // whether or not this branch ran.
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
                // The U, V, W captured here, after any orientation change, are reused for every
                // move below, so the whole scan keeps one tool orientation.
                var fullPosition = Robot.GetFullPositionAsSixAxisPoint();
                // Displacement.OffsetX and OffsetY are added to every commanded position and
                // subtracted again when each ScanValue is stored, so stored X and Y stay in the
                // requested frame. Example: offsetX 10 with OffsetX 25 commands X 35 and stores X
                // 10 for the first column.
                var moveToPoint = new SixAxisPoint(
                    new Point3d(offsetX + ReadOnlyCalibration.Displacement.OffsetX,
                        offsetY + ReadOnlyCalibration.Displacement.OffsetY, moveToScanAreaZ), fullPosition.UVW);
                if (!Robot.MoveToPoint(moveToPoint, GetSessionRequiredTo()))
                {
                    throw new RobotException("Could not move to scan area.");
                }

                List<ScanValue> scanValues = new List<ScanValue>();

                // The casts truncate, so the grid covers offsets 0 to (n − 1) × spacing and may
                // stop short of the far edge. Example: width 10 and spacing 1 give 10 columns at 0
                // through 9, and width 10 and spacing 3 give 3 columns at 0, 3 and 6. A width
                // below spacing gives zero columns, so no point is read and the file still holds a
                // ScanData with an empty value list.
                var numStepsX = (int)(width / spacing);
                var numStepsY = (int)(depth / spacing);
                // totalSteps is a double, so the percentage below divides in floating point rather
                // than in integer arithmetic.
                double totalSteps = numStepsY * numStepsX;
                Stopwatch executionStopwatch = new Stopwatch();
                executionStopwatch.Start();

                for (var y = 0; y < numStepsY; y++)
                {
                    var currentY = offsetY + ReadOnlyCalibration.Displacement.OffsetY + (y * spacing);

                    for (var x = 0; x < numStepsX; x++)
                    {
                        // Pause is checked only before each point, so a pause takes effect after
                        // the current reading. While paused, the loop polls every 100 ms. When the
                        // pause ends, only Running or Calibration is accepted and the state is set
                        // back to Calibration; any other state aborts the scan with an exception.
                        if (Robot.PrintState == PrintStates.Paused)
                        {
                            while (Robot.PrintState == PrintStates.Paused)
                            {
                                Thread.Sleep(100);
                            }

                            if (!(Robot.PrintState == PrintStates.Running || Robot.PrintState == PrintStates.Calibration))
                            {
                                throw new Exception("Print state was illegal value after 'Paused'");
                            }
                            else
                            {
                                // reset state
                                Robot.PrintState = PrintStates.Calibration;
                            }

                        }

                        // currentSteps is the one-based count of points, including this one.
                        // Example: with 4 columns and 3 rows, at y 1 and x 2 it is 1 × 4 + 2 + 1 =
                        // 7, so percent is 7 / 12 × 100 = 58.3. After 14000 ms the average is 2000
                        // ms, and with 5 steps remaining the shown time is 00:00:10.
                        var currentSteps = (y * numStepsX) + x;
                        currentSteps++;

                        var percent = (currentSteps / totalSteps) * 100.0;
                        var averageRecentTimeMs = (double)executionStopwatch.ElapsedMilliseconds / currentSteps;
                        var stepsRemaining = (totalSteps) - currentSteps;
                        var estimatedTotalRemainingSecondsMs = TimeSpan.FromMilliseconds(averageRecentTimeMs * stepsRemaining);
                        var stepDescription = $"Step {x + 1}, {y + 1} of {numStepsX}, {numStepsY}";
                        var percentDescription = $"{Environment.NewLine}{percent:0.0}%";
                        var timeDescrption = $" ({estimatedTotalRemainingSecondsMs.ToString("hh\\:mm\\:ss")}, hh:mm:ss)";
                        Robot.StepDescription = stepDescription + percentDescription + timeDescrption;

                        var currentX = offsetX + ReadOnlyCalibration.Displacement.OffsetX + (x * spacing);

                        // The first point needs no move, because the move to the scan area already
                        // put the tool at grid position x 0, y 0.
                        if (!(y == 0 && x == 0))
                        {
                            var moveToScanPoint = new SixAxisPoint(new Point3d(currentX, currentY, moveToScanAreaZ),
                                fullPosition.UVW);
                            if (!Robot.MoveToPoint(moveToScanPoint, GetSessionRequiredTo()))
                            {
                                throw new RobotException("Could not move to scan point");
                            }
                        }

                        // ScanHeight is read back from Robot.WorldPosition after the move rather
                        // than copied from moveToScanAreaZ.
                        var scanValue = displacementProvider.NextDistanceAfter(TimeSpan.Zero, TimeSpan.FromSeconds(1));
                        scanValues.Add(new ScanValue
                        {
                            X = currentX - ReadOnlyCalibration.Displacement.OffsetX,
                            Y = currentY - ReadOnlyCalibration.Displacement.OffsetY,
                            Distance = scanValue,
                            ScanHeight = Robot.WorldPosition.Z
                        });
                    }
                }

                // Get the point on stage for the tip so that we can return to it later if needed
                Robot.StepDescription = "Getting point on stage under tip";
                var pointOnStage = Robot.ConvertCoordinate(new SixAxisPoint(ReadOnlyCalibration.TipToStageOffset.PointOnStage, new Point3d(0f, 0f, 0f)), GetSessionRequiredTo(),
                    0);

                // Width and Depth are stored as given, not as the truncated grid extent, so
                // Spacing and Values tell which points were actually read.
                var scanData = new ScanData
                {
                    Spacing = spacing,
                    Width = width,
                    Depth = depth,
                    Values = scanValues,
                    ScanReference = scanReference,
                    PointOnStageWorld = pointOnStage.XYZ
                };

                // An existing file is deleted before writing, so the file holds only this scan; a
                // failed delete or write lands in the catch below and sets Faulted.
                if (File.Exists(file))
                {
                    File.Delete(file);
                }

                File.WriteAllText(file, JsonConvert.SerializeObject(scanData));

            }
            catch (Exception e)
            {
                // Only the exception's message reaches the event; the full exception, with its
                // stack trace, goes to the log.
                Status = OrchestratalStatus.Faulted;

                log.Warn($"AcquireHeightMapOrchestration had an error while scanning: {e}");

                FireOnExceptionThrown(new OrchestrationException(this, e.Message));
                return;
            }

            // Finished is set only when the whole scan and the file write complete without
            // throwing.
            Status = OrchestratalStatus.Finished;
        }
    }
}
