/*
 * Runs the tip-cleaning path. It loads the cleaning configuration, puts the robot in the
 * calibration print state, picks a power setting and defines a measured tool from the ink tip
 * offset. It then walks the waypoints in PathSequenceNumber order. Move waypoints go to the
 * waypoint's XYZ with the orientation read before the loop, optionally shifted by a random offset.
 * Dispense waypoints wait for the arm to stop, then pressurise and open one or two air lines for a
 * set time. The walk ends after the waypoint numbered lastStep, and tool 0 is restored however the
 * loop ends; any exception faults the orchestration.
 */
namespace BioAssemblyBot.Core.Orchestration.Printing
{
    using CALBETOR.Core.Geometry;
    using BioAssemblyBot.Core.Orchestration.Components;
    using BioAssemblyBot.Core.Physical;
    using BioAssemblyBot.Core.Physical.Dispenser;
    using BioAssemblyBot.Core.Physical.Robots;
    using BioAssemblyBot.Core.Print.CleanDispensingTip;
    using BioAssemblyBot.Core.Provider;
    using log4net;
    using System;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// This is <see href="CleanDispensingTipOrchestration"/>.
    /// </summary>
    public class CleanDispensingTipOrchestration : PrintStateOrchestration
    {
        /// <summary>
        /// The log.
        /// </summary>
        private readonly ILog log = LogManager.GetLogger(typeof(CleanDispensingTipOrchestration));

        /// <summary>
        /// The event sender.
        /// </summary>
        private readonly IEventSender eventSender;

        /// <summary>
        /// Chooses between the robot's allowed high and low power settings when Execute sets
        /// PowerHigh; any value other than High selects the low setting.
        /// </summary>
        private readonly RobotPowerLevel level;

        /// <summary>
        /// Tool-frame origin passed to DefineTool, so the moves in the loop are positioned by the
        /// ink tip rather than by tool 0.
        /// </summary>
        private readonly Point3d inkTipOriginOffset;

        /// <summary>
        /// PathSequenceNumber after which the waypoint loop stops; the matching waypoint still runs
        /// first. If no waypoint carries this number, the whole path runs.
        /// </summary>
        private readonly int lastStep;

        /// <summary>
        /// Cycle count tested against each dispense waypoint's SkipDispenseCount by IsMoveInterval;
        /// it is fixed for the instance, so waypoints with the same count all get the same answer
        /// in one run.
        /// </summary>
        private readonly int firstStep;

        /// <summary>
        /// Initializes a new instance of the <see cref="CleanDispensingTipOrchestration"/> class.
        /// </summary>
        /// <param name="lastStep">The waypoint number the path ends on (-1: the whole path).</param>
        /// <param name="firstStep">The cleaning cycle count the skip-dispense intervals count from.</param>
        public CleanDispensingTipOrchestration(IRobotProvider robot, IEventSender eventSender, RobotPowerLevel level, Point3d inkTipOriginOffset, int lastStep, int firstStep = 0)
            : base(robot, "Clean Dispensing Tip")
        {
            this.eventSender = eventSender;
            this.level = level;
            this.inkTipOriginOffset = inkTipOriginOffset;
            this.lastStep = lastStep;
            this.firstStep = firstStep;
        }

        /// <summary>
        /// Executes the orchestration.
        /// </summary>
        public override void Execute()
        {
            // Everything, including the configuration load, sits inside this try so that any
            // failure ends in the Faulted status below instead of escaping Execute.
            try
            {
                // Blocks on the asynchronous load; a failure inside it surfaces wrapped in an
                // AggregateException, and that wrapper's message is what gets reported.
                var configuration = CleanDispensingTipConfiguration.Load().Result;
                // An empty path is treated as a failed load and routed to the outer catch before
                // the robot is touched.
                if (configuration.WayPoints.Count == 0)
                {
                    throw new InvalidOperationException($"Failed to load configuration.");
                }

                // Set before any motion; it goes back to Ready only at the end of a run that
                // completed without an exception.
                this.Robot.PrintState = Provider.PrintStates.Calibration;

                this.Robot.PrepareToMove();

                //// set the power level
                this.Robot.PowerHigh = this.level == RobotPowerLevel.High ? this.Robot.Robot.GetAllowedPowerHighSetting() : this.Robot.Robot.GetAllowedPowerLowSetting();

                // Orientation part of the tool definition: the two listed tool types use their own
                // calibrated orientation, and any other tool gets only the default U rotation with
                // V and W at zero.
                var UVW = this.Robot.Robot.CurrentTool(true).ToolType switch
                              {
                                  ToolType.AmbientViproHead500 => ReadOnlyCalibration.AmbientViproHead500.ToolOrientation,
                                  ToolType.AmbientLargeCapacity => ReadOnlyCalibration.LargeCapacity.ToolOrientation,
                                  _ => new PointUVW(ReadOnlyCalibration.Default.URotation, 0, 0),
                              };

                // The measured tool is defined and then selected, so every MoveToPoint in the loop
                // is relative to the ink tip offset until the finally block selects tool 0 again.
                var toolNumber = ReadOnlyCalibration.Default.MeasuredToolNumber;
                this.Robot.DefineTool(toolNumber, this.inkTipOriginOffset, UVW);
                this.Robot.SetTool(toolNumber);

                // This inner try/finally only restores the tool; exceptions still continue to the
                // outer catch afterwards.
                try
                {
                    // Orientation is read once here and reused for every move, so waypoints supply
                    // only XYZ and the orientation stored in PositionAndOrientation is not used.
                    var currentUVW = this.Robot.GetFullPositionAsSixAxisPoint(1).UVW;

                    // Sorting by PathSequenceNumber makes the execution order independent of the
                    // order in the configuration.
                    foreach (CleanDispensingTipWayPoint waypoint in configuration.WayPoints.OrderBy(p => p.PathSequenceNumber).ToList().AsReadOnly())
                    {
                        switch (waypoint.Action)
                        {
                            case CleanDispensingTipAction.Move:
                                {
                                    var log = $"Executing Clean Dispensing Tip Action. Step {waypoint.PathSequenceNumber} - Moving to point {waypoint.PositionAndOrientation} at {waypoint.Speed} speed.";

                                    this.Robot.StepDescription = log;
                                    this.log.Info(log);

                                    //// where speed is Low, Default or High
                                    switch (waypoint.Speed)
                                    {
                                        // Each speed level sets a matching speed and acceleration
                                        // pair from the default calibration; an unrecognised value
                                        // aborts the whole path through the outer catch.
                                        case CleanDispensingTipSpeed.Low:
                                            this.Robot.Speed = ReadOnlyCalibration.Default.LowSpeed;
                                            this.Robot.Acceleration = ReadOnlyCalibration.Default.LowAcceleration;
                                            break;
                                        case CleanDispensingTipSpeed.Default:
                                            this.Robot.Speed = ReadOnlyCalibration.Default.Speed;
                                            this.Robot.Acceleration = ReadOnlyCalibration.Default.Acceleration;
                                            break;
                                        case CleanDispensingTipSpeed.High:
                                            this.Robot.Speed = ReadOnlyCalibration.Default.HighSpeed;
                                            this.Robot.Acceleration = ReadOnlyCalibration.Default.HighAcceleration;
                                            break;
                                        default:
                                            throw new InvalidOperationException($"Configuration file contains unknown Dispensing Tip Speed value {waypoint.Speed}.");
                                    }

                                    // Starts from the waypoint's XYZ with the orientation captured
                                    // before the loop; any random offset is added to this point.
                                    var adjustedPoint = new SixAxisPoint(waypoint.PositionAndOrientation.XYZ, currentUVW);

                                    // Randomization is best effort: each missing or NaN bound is
                                    // logged, and the move then goes to the unshifted point
                                    // instead of failing.
                                    if (waypoint.IsPlacementRandomized)
                                    {
                                        // check is valid make up point
                                        var isValid = true;
                                        if (waypoint.RandomizationMin == null)
                                        {
                                            this.log.Error("No minimum XYZ Randomization values are initialized.");
                                            isValid = false;
                                        }
                                        else
                                        {
                                            if (float.IsNaN(waypoint.RandomizationMin.X))
                                            {
                                                this.log.Error("Minimum X randomization value is not a number.");
                                                isValid = false;
                                            }

                                            if (float.IsNaN(waypoint.RandomizationMin.Y))
                                            {
                                                this.log.Error("Minimum Y randomization value is not a number.");
                                                isValid = false;
                                            }

                                            if (float.IsNaN(waypoint.RandomizationMin.Z))
                                            {
                                                this.log.Error("Minimum Z randomization value is not a number.");
                                                isValid = false;
                                            }
                                        }

                                        if (waypoint.RandomizationMax == null)
                                        {
                                            this.log.Error("No maximum XYZ Randomization values are initialized.");
                                            isValid = false;
                                        }
                                        else
                                        {
                                            if (float.IsNaN(waypoint.RandomizationMax.X))
                                            {
                                                this.log.Error("Maximum X randomization value is not a number.");
                                                isValid = false;
                                            }

                                            if (float.IsNaN(waypoint.RandomizationMax.Y))
                                            {
                                                this.log.Error("Maximum Y randomization value is not a number.");
                                                isValid = false;
                                            }

                                            if (float.IsNaN(waypoint.RandomizationMax.Z))
                                            {
                                                this.log.Error("Maximum Z randomization value is not a number.");
                                                isValid = false;
                                            }
                                        }

                                        // Reached only when both bounds exist and none of their
                                        // six components is NaN.
                                        if (isValid)
                                        {
                                            var random = new Random();
                                            // Each axis offset is Min + NextDouble() * (Max -
                                            // Min), ranging from Min up to but not including Max.
                                            // Example: Min X -1, Max X 1 and NextDouble 0.75 give
                                            // -1 + 0.75 * 2 = 0.5, added to the waypoint's X.
                                            var x = (random.NextDouble() * (waypoint.RandomizationMax.X - waypoint.RandomizationMin.X)) + waypoint.RandomizationMin.X;
                                            var y = (random.NextDouble() * (waypoint.RandomizationMax.Y - waypoint.RandomizationMin.Y)) + waypoint.RandomizationMin.Y;
                                            var z = (random.NextDouble() * (waypoint.RandomizationMax.Z - waypoint.RandomizationMin.Z)) + waypoint.RandomizationMin.Z;

                                            this.log.Info($"Adding randomized XYZ coordinates ({x}, {y}, {z}).");
                                            adjustedPoint.XYZ.X += (float)x;
                                            adjustedPoint.XYZ.Y += (float)y;
                                            adjustedPoint.XYZ.Z += (float)z;
                                        }
                                    }
                                    else
                                    {
                                        this.log.Info("No XYZ randomization will be applied.");
                                    }

                                    // The move uses the speed and acceleration the switch above
                                    // just set for this waypoint.
                                    this.Robot.MoveToPoint(adjustedPoint, 1, RobotPartArm.All);
                                }

                                break;
                            case CleanDispensingTipAction.Dispense:
                                {
                                    var log = $"Executing Clean Dispensing Tip Action Step {waypoint.PathSequenceNumber} - Dispensing for {waypoint.DurationSeconds} seconds at Primary Pressure {waypoint.PrimaryPressure} and Secondary Pressure {waypoint.SecondaryPressure}.";

                                    this.Robot.StepDescription = log;
                                    this.log.Info(log);

                                    // Lets the previous move finish so that dispensing happens
                                    // with the arm at rest.
                                    this.Robot.WaitForStop();

                                    // A zero or negative duration, or a dispenser with no air
                                    // lines, leaves this step as just the log line and the wait.
                                    if (waypoint.DurationSeconds > 0)
                                    {
                                        var dispenser = this.Robot.Robot.PhysicalProvider.Dispenser;
                                        if (dispenser.AirLineCount > 0)
                                        {
                                            // move condition check - skip every N minutes
                                            if (waypoint.SkipDispenseCount <= 0 || IsMoveInterval(this.firstStep, waypoint.SkipDispenseCount))
                                            {
                                                // A SkipDispenseCount of zero or less dispenses on
                                                // every run and, by short-circuiting, keeps
                                                // IsMoveInterval from taking a modulus by b + 1;
                                                // otherwise IsMoveInterval decides whether this run
                                                // dispenses.
                                                var dispenseAirLines = new System.Collections.Generic.List<Task>();
                                                var halTaskPressures = new System.Collections.Generic.List<Task>();

                                                if (waypoint.PrimaryPressure > 0)
                                                {
                                                    halTaskPressures.Add(dispenser.SetPressureAsync(waypoint.PrimaryPressure, 0));
                                                    dispenseAirLines.Add(dispenser.DispenseAsync(0));  //// primary
                                                }

                                                if (dispenser.AirLineCount > 1 && waypoint.SecondaryPressure > 0)
                                                {
                                                    halTaskPressures.Add(dispenser.SetPressureAsync(waypoint.SecondaryPressure, 1));
                                                    dispenseAirLines.Add(dispenser.DispenseAsync(1));  //// secondary
                                                }

                                                // If neither pressure is positive nothing was
                                                // started, and the step ends without waiting or
                                                // calling stop.
                                                if (halTaskPressures.Count >= 1)
                                                {
                                                    // wait for pressure to settle on each line
                                                    Task.WaitAll(halTaskPressures.ToArray());  //// wait for pressure to settle

                                                    // After every pressure task completes, this waits
                                                    // for the dispense tasks, holds for DurationSeconds,
                                                    // then blocks until StopAllAsync completes.
                                                    Task.WaitAll(dispenseAirLines.ToArray());
                                                    Task.Delay(TimeSpan.FromSeconds(waypoint.DurationSeconds)).Wait();
                                                    dispenser.StopAllAsync().Wait();
                                                }
                                            }
                                            else
                                            {
                                                // Example: with firstStep 4 and SkipDispenseCount 2,
                                                // 4 % 3 is 1, so this branch only logs and dispenses
                                                // nothing.
                                                this.log.Info($"Skipping dispensing on step {this.firstStep} as this is not the Nth-minute of {waypoint.SkipDispenseCount}.");
                                            }
                                        }
                                    }
                                }

                                break;
                            default:
                                // Unknown actions abort the path; the finally block still restores
                                // tool 0 before the outer catch runs.
                                throw new InvalidOperationException($"Configuration file contains unknown Dispensing Tip Action value {waypoint.Action}.");
                        }

                        // Checked after the action runs, so the waypoint numbered lastStep is the
                        // final one executed.
                        if (waypoint.PathSequenceNumber == this.lastStep)
                        {
                            break;
                        }
                    }
                }
                finally
                {
                    // Runs on normal completion, early break and exception alike, so the measured
                    // tool is deselected however the loop ends.
                    this.Robot.SetTool(0);
                }

                // Clears the progress text only after a complete run; after a failure the last
                // step description remains.
                this.Robot.StepDescription = string.Empty;

                this.Robot.PrintState = Provider.PrintStates.Ready;
                this.Status = OrchestratalStatus.Finished;
            }
            catch (Exception ex)
            {
                // A failure is logged, raised as an OrchestrationException to the base class's
                // listeners, marked Faulted and sent as an error event, in that order.
                this.log.Error("An exception was thrown while trying to move to each configured waypoint for this Clean Dispensing Tip procedure.", ex);
                this.FireOnExceptionThrown(new OrchestrationException(this, ex.Message));
                this.Status = OrchestratalStatus.Faulted;
                this.eventSender.SendEvent(ex.Message, BabEvent.SeverityLevel.Error);
            }
        }

        /// <summary>
        /// Returns true when a is a multiple of b + 1, so dispensing happens on one cycle in every
        /// b + 1. Example: b 2 gives true for a 0, 3 and 6, and false for 1, 2, 4 and 5; the
        /// default firstStep of 0 therefore dispenses.
        /// </summary>
        private static bool IsMoveInterval(int a, int b)
        {
            return (a % (b + 1)) == 0;
        }
    }
}
