/*
 * Loads the stored pipette path data, finds the path with the requested name and drives the robot
 * through that path's waypoints in ascending Order. A PathTo waypoint moves the robot only when
 * its target position or orientation differs from the last known pose, with speeds chosen per
 * waypoint from the waypoint itself or from the calibration defaults. A Call waypoint records
 * where to resume on a stack and switches to the called path's waypoints; other actions are logged
 * as unsupported and skipped. The first loop runs until the currently active path ends, and the
 * second loop then pops return points one at a time and resumes each caller, so nested calls
 * unwind in last-in, first-out order.
 */
using CALBETOR.Core.Geometry;
using Calbetor.Data.Pipette;
using Calbetor.Data.Pipette.ToolPath;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Provider;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;



namespace BioAssemblyBot.Core.Orchestration.TissueAssembly
{

    /// <summary>
    /// Executes one named tool path against the robot; each call to FollowPathAsync reads the path
    /// data file again, so changes to it between runs are used.
    /// </summary>
    public sealed class TissueAssemblyPathFollower
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(TissueAssemblyPathFollower));
        /// <summary>
        /// Receives the motion, speed and orientation commands, and its StepDescription shows the
        /// current step.
        /// </summary>
        private readonly IRobotProvider _robot;
        /// <summary>
        /// Supplies the default, low and high speed and acceleration values that SetGripperSpeeds
        /// copies to the robot.
        /// </summary>
        private readonly CalibrationValues _calibration;


        public TissueAssemblyPathFollower(
            IRobotProvider robot,
            CalibrationValues calibration)
        {
            _robot = robot ??
                throw new ArgumentNullException("robot");

            _calibration = calibration ??
                throw new ArgumentNullException("calibration");
        }


        /// <summary>
        /// Runs synchronously and returns once the root path and every path reached through Call
        /// actions have been walked to their end. Throws KeyNotFoundException when no path has the
        /// given name, and InvalidOperationException for a Call with no target or for a PathTo
        /// whose U, V and W are all near zero.
        /// </summary>
        public void FollowPathAsync(string pathName)
        {
            _robot.StepDescription = "Executing Path " + pathName;


            // Load path.
            PipettePathData pipettePathData = LoadPathData();

            // Only the path's existence is checked here; its waypoints are looked up separately by
            // name, and the first matching path wins if names repeat.
            PipettePath path = pipettePathData.Paths
                .FirstOrDefault(p => p.Name == pathName);

            if (path == null)
                throw new KeyNotFoundException("No path found named " + pathName);

            // Waypoints are matched to a path by name and ordered by their Order, so the array
            // position used below is not the stored Order value.
            PipetteWayPoint[] wayPoints = pipettePathData.WayPoints
                .Where(wp => wp.PathName == pathName)
                .OrderBy(wp => wp.Order)
                .ToArray();

            // Empty path, nothing to do here.
            if (wayPoints.Length == 0)
            {
                // Clears the step text set above, so an empty root path leaves no step shown and
                // sends no motion.
                _robot.StepDescription = string.Empty;
                return;
            }


            // The pose is read from the robot only once; after that robotPositionXYZ and
            // robotPositionUVW track the last commanded target rather than being read again, so
            // later comparisons are against what this method sent.
            SixAxisPoint robotCurrentPosition = _robot.GetFullPositionAsSixAxisPoint();
            Point3d robotPositionXYZ = robotCurrentPosition.XYZ;
            Point3d robotPositionUVW = robotCurrentPosition.UVW.ToPoint3d();


            // Return points for Call actions, each holding the caller's path name and the index of
            // the waypoint after the Call. For example, if root path A has waypoints [P0, Call B,
            // P2], the Call at index 1 pushes (A, 2); when B ends, the second loop pops it and
            // resumes A at P2.
            Stack<PathIndex> calls = new Stack<PathIndex>();
            // Position in the current wayPoints array, not the waypoint's Order value.
            int wayPointIndex = 0;

            // Execute the waypoints.
            while (wayPointIndex < wayPoints.Length)
            {
                PipetteWayPoint wayPoint = wayPoints[wayPointIndex];
                _log.Info($"Path `{path.Name}` wayPoint index `{wayPointIndex}` name `{wayPoint.Name}`.");


                switch (wayPoint.Action)
                {
                    case PipetteAction.Call:

                        // Stores index + 1 so the Call itself is not run again when the caller
                        // resumes.
                        calls.Push(new PathIndex
                        {
                            PathName = path.Name,
                            WayPointIndex = wayPointIndex + 1
                        });

                        // The called path's waypoints are fetched from the shared waypoint list by
                        // its Name, so only the name of PathToFollow matters for what runs.
                        path = wayPoint.PathToFollow;

                        if (path == null)
                            throw new InvalidOperationException(
                                $"Call action specified no path to call.");

                        wayPointIndex = 0;

                        // A called path with no waypoints gives an empty array; the while
                        // condition then fails at once and control falls through to the stack
                        // unwinding below.
                        wayPoints = pipettePathData.WayPoints
                            .Where(wp => wp.PathName == path.Name)
                            .OrderBy(wp => wp.Order)
                            .ToArray();

                        // Skips the increment at the bottom of the loop, so execution starts at
                        // index 0 of the called path.
                        continue;


                    case PipetteAction.PathTo:

                        // Do a sanity check to make sure that the points have been defined
                        // and were not just the struct default constructor.
                        if (Math.Abs(wayPoint.Placement.U) < double.Epsilon &&
                            Math.Abs(wayPoint.Placement.V) < double.Epsilon &&
                            Math.Abs(wayPoint.Placement.W) < double.Epsilon)
                        {
                            // A waypoint is rejected only when U, V and W are all within
                            // double.Epsilon of zero; for example U=0, V=0, W=90 passes, while 0,
                            // 0, 0 throws before any speed is set or motion is sent.
                            throw new InvalidOperationException(
                                $"PathTo action {wayPoint.Name} specifies an explicit zero for UVW.  At least one must be non-zero.");
                        }


                        Point3d positionXYZ = new Point3d(
                            wayPoint.Placement.X,
                            wayPoint.Placement.Y,
                            wayPoint.Placement.Z);

                        Point3d positionUVW = new Point3d(
                            wayPoint.Placement.U,
                            wayPoint.Placement.V,
                            wayPoint.Placement.W);

                        // Tolerance for point comparison.
                        bool positionXYZChanged = !robotPositionXYZ.NearEqual(positionXYZ);
                        // XYZ and UVW are judged separately, so a change in orientation alone is
                        // sent as an orientation command without a full move.
                        bool positionUVWChanged = !robotPositionUVW.NearEqual(positionUVW);

                        // Set gripper movement speed and accelerations.
                        SetGripperSpeeds(wayPoint);


                        // If the xyz hasn't changed, don't move it.
                        if (positionXYZChanged)
                        {
                            _log.Info(
                                $"Position difference detected: " +
                                $"X was {wayPoint.Placement.X} uL.  " +
                                $"Y was {wayPoint.Placement.Y} mm.  " +
                                $"Z was {wayPoint.Placement.Z} mm.  " +
                                $"U was {wayPoint.Placement.U}.  " +
                                $"V was {wayPoint.Placement.V}.  " +
                                $"W was {wayPoint.Placement.W}.  ");

                            // A full six-axis move sends both the target position and the target
                            // orientation, so this one command also covers any UVW change.
                            _robot.MoveToPoint(
                                new SixAxisPoint(
                                    positionXYZ,
                                    positionUVW));

                            // The cache is updated only after the move call returns; if
                            // MoveToPoint throws, the exception leaves the method.
                            robotPositionXYZ = positionXYZ;

                            // The cached orientation is replaced only when outside the NearEqual
                            // tolerance, so a series of tiny orientation steps is compared against
                            // the older cached value until their total leaves the tolerance.
                            if (positionUVWChanged)
                                robotPositionUVW = positionUVW;
                        }
                        else if (positionUVWChanged)
                        {
                            _log.Info(
                                $"UVW orientation difference detected. " +
                                $"U was {wayPoint.Placement.U}.  " +
                                $"V was {wayPoint.Placement.V}.  " +
                                $"W was {wayPoint.Placement.W}.");

                            // Only the orientation is set when XYZ is within tolerance; the
                            // Point3d's X, Y and Z carry U, V and W here.
                            _robot.SetAbsoluteOrientation(positionUVW.X, positionUVW.Y, positionUVW.Z);
                            robotPositionUVW = positionUVW;
                        }

                        break;


                    // These actions are recognised but only produce a warning; an enum value not
                    // listed in any case also falls out of the switch doing nothing, and the loop
                    // moves on to the next waypoint.
                    case PipetteAction.PickTip:
                    case PipetteAction.PlaceTip:
                    case PipetteAction.SetTipWell:
                    case PipetteAction.AspirateFromStock:
                    case PipetteAction.SetStock:
                    case PipetteAction.AdvanceWayPoint:
                    case PipetteAction.Dump:
                    case PipetteAction.Stop:
                    case PipetteAction.Mix:
                    case PipetteAction.SlowDown:
                    case PipetteAction.CallExternal:
                    case PipetteAction.SingleCellPickUp:
                    case PipetteAction.SingleCellDropOff:
                    case PipetteAction.SingleCellPickUpFromWetwareCard:
                    case PipetteAction.SingleCellDropOffFromWetwareCard:
                    case PipetteAction.SingleCellDropOffFromWetwareWell:
                        {
                            // Not supported in TissueAssembly.
                            _log.Warn($"Path action not supported: {wayPoint}");
                            break;
                        }
                }


                // Reached after PathTo and unsupported actions; Call bypasses it through continue.
                wayPointIndex += 1;
            }


            // Have we called into any other paths.
            while (true)
            {
                // The stack is empty either when no Call ran or once every caller has been resumed
                // to its end.
                if (calls.Count == 0)
                {
                    _log.Info("Done executing all paths.");
                    break;
                }

                // The most recent Call is resumed first, so nested calls return to their innermost
                // caller before the outer ones.
                PathIndex index = calls.Pop();

                // The caller is looked up again by its saved name to restore the path used for
                // logging and waypoint lookup; First throws InvalidOperationException if no path
                // in Paths has that name.
                path = pipettePathData.Paths.First(p => p.Name == index.PathName);
                _log.Info("Returning to path " + path.Name);


                // Resumes at the waypoint after the Call; if the Call was the caller's last
                // waypoint, this equals wayPoints.Length and the inner loop does nothing.
                wayPointIndex = index.WayPointIndex;

                wayPoints = pipettePathData.WayPoints
                    .Where(wp => wp.PathName == path.Name)
                    .OrderBy(wp => wp.Order)
                    .ToArray();


                // Execute the waypoints.
                while (wayPointIndex < wayPoints.Length)
                {
                    PipetteWayPoint wayPoint = wayPoints[wayPointIndex];
                    _log.Info($"Path `{path.Name}` wayPoint index `{wayPointIndex}` name `{wayPoint.Name}`.");

                    switch (wayPoint.Action)
                    {
                        // Handled as in the first loop: the return point is pushed, and continue
                        // restarts this inner loop on the called path, whose own return is handled
                        // by a later pop.
                        case PipetteAction.Call:

                            calls.Push(new PathIndex
                            {
                                PathName = path.Name,
                                WayPointIndex = wayPointIndex + 1
                            });

                            path = wayPoint.PathToFollow;

                            if (path == null)
                                throw new InvalidOperationException(
                                    $"Call action specified no path to call.");

                            wayPointIndex = 0;

                            wayPoints = pipettePathData.WayPoints
                                .Where(wp => wp.PathName == path.Name)
                                .OrderBy(wp => wp.Order)
                                .ToArray();

                            continue;


                        case PipetteAction.PathTo:

                            // Do a sanity check to make sure that the points have been defined
                            // and were not just the struct default constructor.
                            if (Math.Abs(wayPoint.Placement.U) < double.Epsilon &&
                                Math.Abs(wayPoint.Placement.V) < double.Epsilon &&
                                Math.Abs(wayPoint.Placement.W) < double.Epsilon)
                            {
                                throw new InvalidOperationException(
                                    $"PathTo action {wayPoint.Name} specifies an explicit zero for UVW.  At least one must be non-zero.");
                            }


                            Point3d positionXYZ = new Point3d(
                                wayPoint.Placement.X,
                                wayPoint.Placement.Y,
                                wayPoint.Placement.Z);

                            Point3d positionUVW = new Point3d(
                                wayPoint.Placement.U,
                                wayPoint.Placement.V,
                                wayPoint.Placement.W);

                            // Tolerance.
                            bool positionXYZChanged = !robotPositionXYZ.NearEqual(positionXYZ);
                            bool positionUVWChanged = !robotPositionUVW.NearEqual(positionUVW);

                            // Set gripper movement speed and accelerations.
                            SetGripperSpeeds(wayPoint);


                            // If the xyz hasn't changed, don't move it.
                            if (positionXYZChanged)
                            {
                                _log.Info(
                                    $"Position difference detected: " +
                                    $"X was {wayPoint.Placement.X} uL.  " +
                                    $"Y was {wayPoint.Placement.Y} mm.  " +
                                    $"Z was {wayPoint.Placement.Z} mm.  " +
                                    $"U was {wayPoint.Placement.U}.  " +
                                    $"V was {wayPoint.Placement.V}.  " +
                                    $"W was {wayPoint.Placement.W}.  ");

                                _robot.MoveToPoint(
                                    new SixAxisPoint(
                                        positionXYZ,
                                        positionUVW));

                                robotPositionXYZ = positionXYZ;

                                if (positionUVWChanged)
                                    robotPositionUVW = positionUVW;
                            }
                            else if (positionUVWChanged)
                            {
                                _log.Info(
                                    $"UVW orientation difference detected. " +
                                    $"U was {wayPoint.Placement.U}.  " +
                                    $"V was {wayPoint.Placement.V}.  " +
                                    $"W was {wayPoint.Placement.W}.");

                                _robot.SetAbsoluteOrientation(positionUVW.X, positionUVW.Y, positionUVW.Z);
                                robotPositionUVW = positionUVW;
                            }

                            break;


                        case PipetteAction.PickTip:
                        case PipetteAction.PlaceTip:
                        case PipetteAction.SetTipWell:
                        case PipetteAction.AspirateFromStock:
                        case PipetteAction.SetStock:
                        case PipetteAction.AdvanceWayPoint:
                        case PipetteAction.Dump:
                        case PipetteAction.Stop:
                        case PipetteAction.Mix:
                        case PipetteAction.SlowDown:
                        case PipetteAction.CallExternal:
                        case PipetteAction.SingleCellPickUp:
                        case PipetteAction.SingleCellDropOff:
                        case PipetteAction.SingleCellPickUpFromWetwareCard:
                        case PipetteAction.SingleCellDropOffFromWetwareCard:
                        case PipetteAction.SingleCellDropOffFromWetwareWell:
                            {
                                // Not supported in TissueAssembly.
                                _log.Warn($"Path action not supported: {wayPoint}");
                                break;
                            }
                    }


                    wayPointIndex += 1;
                }

            }
        }


        /// <summary>
        /// Helper function to read in the path data.
        /// </summary>
        private PipettePathData LoadPathData()
        {
            // A missing file is reported as InvalidOperationException before any read is
            // attempted.
            if (!File.Exists(Paths.PipettePathData))
                throw new InvalidOperationException(
                    "No data exists at path " + Paths.PipettePathData);


            _log.Info("Loading data from " + Paths.PipettePathData);
            // The whole file is read into memory and parsed in one step; errors from
            // File.ReadAllText are not wrapped by the catch below.
            string text = File.ReadAllText(Paths.PipettePathData);

            try
            {
                return PipettePathData.Parse(text);
            }
            catch (Exception ex)
            {
                // Wraps any parse failure, keeping the original as InnerException and appending
                // its message so the cause shows in the outer message.
                throw new Exception(
                    "Failed to load pipette path data. " +
                    ex.Message, ex);
            }
        }


        /// <summary>
        /// Sets all four motion values on the robot before each PathTo, even when no motion
        /// follows, so the last PathTo's speed choice remains on the robot after the path ends.
        /// Custom takes linear speed and acceleration from the waypoint but rotation values from
        /// the calibration defaults; Fast is the only choice that also uses the high rotation
        /// values.
        /// </summary>
        private void SetGripperSpeeds(PipetteWayPoint wp)
        {
            if (wp.ToolSpeed == PipetteToolSpeed.Custom)
            {
                _robot.Speed = wp.MoveSpeed;
                _robot.Acceleration = wp.MoveAcceleration;
                _robot.RotationSpeed = _calibration.Default.RotationSpeed;
                _robot.RotationAcceleration = _calibration.Default.RotationAcceleration;
            }
            else
            {
                // Slow, Normal and Fast map to the low, default and high calibration sets in that
                // order.
                switch (wp.ToolSpeed)
                {
                    case PipetteToolSpeed.Slow:

                        _robot.Speed = _calibration.Default.LowSpeed;
                        _robot.Acceleration = _calibration.Default.LowAcceleration;
                        _robot.RotationSpeed = _calibration.Default.RotationSpeed;
                        _robot.RotationAcceleration = _calibration.Default.RotationAcceleration;
                        break;

                    case PipetteToolSpeed.Normal:

                        _robot.Speed = _calibration.Default.Speed;
                        _robot.Acceleration = _calibration.Default.Acceleration;
                        _robot.RotationSpeed = _calibration.Default.RotationSpeed;
                        _robot.RotationAcceleration = _calibration.Default.RotationAcceleration;
                        break;

                    case PipetteToolSpeed.Fast:

                        _robot.Speed = _calibration.Default.HighSpeed;
                        _robot.Acceleration = _calibration.Default.HighAcceleration;
                        _robot.RotationSpeed = _calibration.Default.HighRotationSpeed;
                        _robot.RotationAcceleration = _calibration.Default.HighRotationAcceleration;
                        break;

                    case PipetteToolSpeed.Custom:
                        throw new ArgumentOutOfRangeException("ToolSpeed was not valid.");
                    default:
                        // Any value outside the enum's named members throws here, before any robot
                        // property has been changed.
                        throw new ArgumentOutOfRangeException("ToolSpeed was not valid.");
                }
            }
        }
    }


    /// <summary>
    /// Return point for a Call: the caller's path name and the waypoint index to resume from.
    /// </summary>
    struct PathIndex
    {
        public string PathName;
        public int WayPointIndex;
    }

}
