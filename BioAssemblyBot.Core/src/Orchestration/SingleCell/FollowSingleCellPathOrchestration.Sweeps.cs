/*
 * Drives the single-cell tool through fixed motion patterns: wide sweeps with shuffles, a small
 * square scrub for clearing clogs, and short dispense sweeps into wells or a waste station. It
 * also computes approach, spray and aspirate points for the wash, waste and media stations from
 * their centre location and heights. Every motion routine sets a tool speed through the
 * ChangeSpeed overloads before moving, and the dispense sweeps put the earlier speed back
 * afterwards. Each move goes through Robot.MoveToPointContinuousPath or Robot.MoveToPoint, and a
 * false result is either thrown as an exception carrying the six-axis target or logged and
 * returned as false.
 */
#region

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CALBETOR.Core.Geometry;
using CALBETOR.SingleCellDispense.Core.Models;
using CALBETOR.SingleCellDispense.Core.Models.Responses;
using Calbetor.Data.SingleCell;
using Calbetor.Data.SingleCell.ToolPath;
using BioAssemblyBot.Core.Containers;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.SingleCell;
using log4net;
using Newtonsoft.Json;

#endregion

namespace BioAssemblyBot.Core.Orchestration.SingleCell
{
    public sealed partial class FollowSingleCellPathOrchestration : PrintStateOrchestration
    {
        /// <summary>
        /// Repeats a fixed pattern around location numSweeps times, and does nothing when numSweeps
        /// is zero or negative. Each sweep runs 5 outer rounds, and each round has 3 side-to-side
        /// round trips at ZFast speed followed by 10 vertical round trips at Shuffling speed. That
        /// is 26 moves per round and 130 per sweep. Cancellation is checked before every move, so a
        /// request stops the tool at the next point reached rather than partway through a round.
        /// </summary>
        void FollowPath (CancellationToken cancellationToken, SixAxisPoint location, int numSweeps)
        {
            // Both constants are floats, so halving gives 27.5 and 10 with no integer truncation:
            // toRight ends up at X+27.5, Z-10 and toLeft at X-27.5, Z+10.
            const float waferWidth = 55;
            const float stepSize = 20;
            SixAxisPoint toRight = new SixAxisPoint(location);
            toRight.XYZ.X += waferWidth / 2;
            toRight.XYZ.Z -= stepSize / 2;
            SixAxisPoint toLeft = new SixAxisPoint(location);
            toLeft.XYZ.X -= waferWidth / 2;
            toLeft.XYZ.Z += stepSize / 2;
            // below and above differ from location only in Z, at +10 and -10, so the shuffle phase
            // moves straight up and down over the centre.
            SixAxisPoint below = new SixAxisPoint(location);
            below.XYZ.Z += stepSize / 2;
            SixAxisPoint above = new SixAxisPoint(location);
            above.XYZ.Z -= stepSize / 2;

            for (int sweep = 0; sweep < numSweeps; sweep++)
            {
                for (int outer = 0; outer < 5; outer++)
                {
                    // The speed is set again at the start of each outer round because the shuffle
                    // phase below leaves it at Shuffling.
                    ChangeSpeed(SingleCellToolSpeed.ZFast);
                    for (int side = 0; side < 3; side++)
                    {
                        // Cancellation is logged and then raised as TaskCanceledException, so
                        // callers can tell it apart from a failed move, which throws a plain
                        // Exception.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            const string msg = "FollowPath Canceled in SELROVO";
                            _logger.Info(msg);
                            throw new TaskCanceledException(msg);
                        }

                        if (!Robot.MoveToPointContinuousPath(toRight))
                        {
                            throw new Exception($"ERROR: toRight: {toRight.XYZ.X}, {toRight.XYZ.Y}, {toRight.XYZ.Z}, " +
                                                $"{toRight.UVW.U}, {toRight.UVW.V}, {toRight.UVW.W}");
                        }

                        if (cancellationToken.IsCancellationRequested)
                        {
                            const string msg = "FollowPath Canceled in SELROVO";
                            _logger.Info(msg);
                            throw new TaskCanceledException(msg);
                        }

                        if (!Robot.MoveToPointContinuousPath(toLeft))
                        {
                            throw new Exception($"ERROR: toLeft: {toLeft.XYZ.X}, {toLeft.XYZ.Y}, {toLeft.XYZ.Z}, " +
                                                $"{toLeft.UVW.U}, {toLeft.UVW.V}, {toLeft.UVW.W}");
                        }
                    }

                    ChangeSpeed(SingleCellToolSpeed.Shuffling);
                    for (int inner = 0; inner < 10; inner++)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            const string msg = "FollowPath Canceled in SELROVO";
                            _logger.Info(msg);
                            throw new TaskCanceledException(msg);
                        }

                        if (!Robot.MoveToPointContinuousPath(above))
                        {
                            throw new Exception($"ERROR: above: {above.XYZ.X}, {above.XYZ.Y}, {above.XYZ.Z}, " +
                                                $"{above.UVW.U}, {above.UVW.V}, {above.UVW.W}");
                        }

                        if (cancellationToken.IsCancellationRequested)
                        {
                            const string msg = "FollowPath Canceled in SELROVO";
                            _logger.Info(msg);
                            throw new TaskCanceledException(msg);
                        }

                        if (!Robot.MoveToPointContinuousPath(below))
                        {
                            throw new Exception($"ERROR: below: {below.XYZ.X}, {below.XYZ.Y}, {below.XYZ.Z}, " +
                                                $"{below.UVW.U}, {below.UVW.V}, {below.UVW.W}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lowers the tool 15 below location and traces the edges of an 8-wide square centred under
        /// it, 12 times per pass for numSweeps passes. It then moves back to location. Integer
        /// halving of gridLineSpacing gives offsets of exactly ±4 in X and Y.
        /// </summary>
        void FollowClogBurstPath (CancellationToken cancellationToken, SixAxisPoint location, int numSweeps)
        {
            SixAxisPoint original = new SixAxisPoint(location);
            SixAxisPoint starting = new SixAxisPoint(original);
            starting.XYZ.Z -= 15;
            const int gridLineSpacing = 8;
            // Corners: pt1 (-4,-4), pt2 (+4,-4), pt3 (-4,+4), pt4 (+4,+4), all relative to
            // starting.
            SixAxisPoint pt1 = new SixAxisPoint(starting);
            pt1.XYZ.X -= gridLineSpacing / 2;
            pt1.XYZ.Y -= gridLineSpacing / 2;
            SixAxisPoint pt2 = new SixAxisPoint(starting);
            pt2.XYZ.X += gridLineSpacing / 2;
            pt2.XYZ.Y -= gridLineSpacing / 2;
            SixAxisPoint pt3 = new SixAxisPoint(starting);
            pt3.XYZ.X -= gridLineSpacing / 2;
            pt3.XYZ.Y += gridLineSpacing / 2;
            SixAxisPoint pt4 = new SixAxisPoint(starting);
            pt4.XYZ.X += gridLineSpacing / 2;
            pt4.XYZ.Y += gridLineSpacing / 2;

            // The approach goes to original first and then descends vertically to starting at the
            // between-pump speed. Only then is the slower in-water speed set.
            ChangeSpeed(SingleCellToolSpeed.BetweenPumpChanges);
            if (!Robot.MoveToPointContinuousPath(original))
            {
                throw new Exception($"ERROR: Original: {original.XYZ.X}, {original.XYZ.Y}, {original.XYZ.Z}, " +
                                    $"{original.UVW.U}, {original.UVW.V}, {original.UVW.W}");
            }

            if (!Robot.MoveToPointContinuousPath(starting))
            {
                throw new Exception($"ERROR: starting: {starting.XYZ.X}, {starting.XYZ.Y}, {starting.XYZ.Z}, " +
                                    $"{starting.UVW.U}, {starting.UVW.V}, {starting.UVW.W}");
            }

            ChangeSpeed(SingleCellToolSpeed.PumpWithTipInWater);
            for (int pass = 0; pass < numSweeps; pass++)
            {
                // The eight moves go round the square one way (pt1, pt2, pt4, pt3, pt1) and then
                // the other way (pt3, pt4, pt2). The next iteration's move to pt1 closes the last
                // edge.
                for (int point = 0; point < 12; point++)
                {
                    // Once cancellation is requested, each remaining move in the iteration is
                    // skipped rather than thrown. The check after the eighth move then raises
                    // TaskCanceledException, leaving the tool at its last reached corner.
                    if (!(cancellationToken.IsCancellationRequested) && !Robot.MoveToPointContinuousPath(pt1))
                    {
                        throw new Exception($"ERROR: pt1: {pt1.XYZ.X}, {pt1.XYZ.Y}, {pt1.XYZ.Z}, {pt1.UVW.U}, {pt1.UVW.V}, {pt1.UVW.W}");
                    }

                    if (!(cancellationToken.IsCancellationRequested) && !Robot.MoveToPointContinuousPath(pt2))
                    {
                        throw new Exception($"ERROR: pt2: {pt2.XYZ.X}, {pt2.XYZ.Y}, {pt2.XYZ.Z}, {pt2.UVW.U}, {pt2.UVW.V}, {pt2.UVW.W}");
                    }

                    if (!(cancellationToken.IsCancellationRequested) && !Robot.MoveToPointContinuousPath(pt4))
                    {
                        throw new Exception($"ERROR: pt4: {pt4.XYZ.X}, {pt4.XYZ.Y}, {pt4.XYZ.Z}, {pt4.UVW.U}, {pt4.UVW.V}, {pt4.UVW.W}");
                    }

                    if (!(cancellationToken.IsCancellationRequested) && !Robot.MoveToPointContinuousPath(pt3))
                    {
                        throw new Exception($"ERROR: pt3: {pt3.XYZ.X}, {pt3.XYZ.Y}, {pt3.XYZ.Z}, {pt3.UVW.U}, {pt3.UVW.V}, {pt3.UVW.W}");
                    }

                    if (!(cancellationToken.IsCancellationRequested) && !Robot.MoveToPointContinuousPath(pt1))
                    {
                        throw new Exception($"ERROR: pt1: {pt1.XYZ.X}, {pt1.XYZ.Y}, {pt1.XYZ.Z}, {pt1.UVW.U}, {pt1.UVW.V}, {pt1.UVW.W}");
                    }

                    if (!(cancellationToken.IsCancellationRequested) && !Robot.MoveToPointContinuousPath(pt3))
                    {
                        throw new Exception($"ERROR: pt3: {pt3.XYZ.X}, {pt3.XYZ.Y}, {pt3.XYZ.Z}, {pt3.UVW.U}, {pt3.UVW.V}, {pt3.UVW.W}");
                    }

                    if (!(cancellationToken.IsCancellationRequested) && !Robot.MoveToPointContinuousPath(pt4))
                    {
                        throw new Exception($"ERROR: pt4: {pt4.XYZ.X}, {pt4.XYZ.Y}, {pt4.XYZ.Z}, {pt4.UVW.U}, {pt4.UVW.V}, {pt4.UVW.W}");
                    }

                    if (!(cancellationToken.IsCancellationRequested) && !Robot.MoveToPointContinuousPath(pt2))
                    {
                        throw new Exception($"ERROR: pt2: {pt2.XYZ.X}, {pt2.XYZ.Y}, {pt2.XYZ.Z}, {pt2.UVW.U}, {pt2.UVW.V}, {pt2.UVW.W}");
                    }

                    if (cancellationToken.IsCancellationRequested)
                    {
                        const string msg = "FollowPath Canceled in SELROVO";
                        _logger.Info(msg);
                        throw new TaskCanceledException(msg);
                    }
                }
            }

            //Quick move back up XYZ for safety.
            ChangeSpeed(SingleCellToolSpeed.BetweenPumpChanges);
            if (!Robot.MoveToPointContinuousPath(original))
            {
                throw new Exception($"ERROR: Original: {original.XYZ.X}, {original.XYZ.Y}, {original.XYZ.Z}, " +
                                    $"{original.UVW.U}, {original.UVW.V}, {original.UVW.W}");
            }
        }

        /// <summary>
        /// Clears a clog by spraying at a wash station and, when a media station name is given,
        /// aspirating from it. The tool is then put back where it started. It returns false without
        /// moving when the calibration disallows it or the wash station is not found. It also
        /// returns false when a move to the raised or restored height fails. Spray or aspirate
        /// failures throw instead.
        /// </summary>
        bool ClogBurstAtWashStation (CancellationToken cancellationToken, SingleCellWayPoint wayPoint, string washStationName, string mediaStationName,
                                     double sprayDuration, float returnHeight, DateTime timeStamp, string route, int? wellId, int? magTarget)
        {
            if (!ReadOnlyCalibration.SingleCell.ClogBurstAllowed)
            {
                _logger.Info("Clog burst is not allowed by the calibration");
                return false;
            }

            // Only transitionPt is used here. Its Z sets the minimum safe height before the tool
            // leaves its current spot.
            if (!GoToWashStationSprayNozzle(washStationName, out SixAxisPoint transitionPt, out SixAxisPoint northWestPt,
                                            out SixAxisPoint sprayNotLoc, out SixAxisPoint sprayLoc))
            {
                _logger.Error("Clog burst: wash station " + washStationName + " could not be located");
                return false;
            }

            // The current pose is captured so the tool can return to it. raised starts as a copy,
            // so if the tool is already at or above the transition height, raised equals original
            // and no lift move is made.
            SixAxisPoint original = Robot.GetFullPositionAsSixAxisPoint(1);
            SixAxisPoint raised = new SixAxisPoint(original);
            if (raised.XYZ.Z < transitionPt.XYZ.Z)
            {
                raised.XYZ.Z = transitionPt.XYZ.Z;
                // Example: current Z 40 with transition Z 60 lifts the tool straight up to Z 60
                // with X, Y and orientation unchanged.
                if (!Robot.MoveToPoint(raised))
                {
                    _logger.Error($"ERROR: raised: {raised.XYZ.X}, {raised.XYZ.Y}, {raised.XYZ.Z}, " +
                              $"{raised.UVW.U}, {raised.UVW.V}, {raised.UVW.W}");
                    return false;
                }
            }

            if (!SprayAtWashStation(cancellationToken, wayPoint, wellId, magTarget, washStationName, _singleCellProvider.HasTipExtension, 2))
            {
                throw new Exception("Clog burst: spraying at the wash station failed");
            }

            // An empty or null mediaStationName skips aspiration entirely. Otherwise a failed
            // aspiration throws after the spray has already run.
            if (!string.IsNullOrEmpty(mediaStationName) && !AspirateFromMediaStation(cancellationToken, mediaStationName, timeStamp, _singleCellProvider.HasTipExtension, 150f,
                                                                                    sprayDuration, route, magTarget, wellId, string.Empty))
            {
                throw new Exception("Clog burst: aspirating from the media station failed");
            }

            // returnHeight is used only as a switch, where zero skips the intermediate stop at
            // raised. Its value is not applied to any coordinate.
            if (returnHeight != 0 && !Robot.MoveToPoint(raised))
            {
                _logger.Error($"ERROR: raised: {raised.XYZ.X}, {raised.XYZ.Y}, {raised.XYZ.Z}, " +
                          $"{raised.UVW.U}, {raised.UVW.V}, {raised.UVW.W}");
                return false;
            }

            if (!Robot.MoveToPoint(original))
            {
                _logger.Error($"ERROR: original: {original.XYZ.X}, {original.XYZ.Y}, {original.XYZ.Z}, " +
                          $"{original.UVW.U}, {original.UVW.V}, {original.UVW.W}");
            }

            return true;
        }

        /// <summary>
        /// Holds the tool in place by blocking the calling thread for the calibrated hover time.
        /// For example, 1.25 seconds sleeps 1250 ms, and zero or a negative value returns at once.
        /// </summary>
        void ManuallyDither ()
        {
            if (ReadOnlyCalibration.SingleCell.HoverOverWellNumberOfSeconds > 0)
                Thread.Sleep((int) (1000 * ReadOnlyCalibration.SingleCell.HoverOverWellNumberOfSeconds));
        }

        /// <summary>
        /// Caps the requested sweep diameter at half the plate's approximate well diameter. For
        /// example, a well of 0.8 with a request of 0.5 gives min(0.4, 0.5) = 0.4. If the plate's
        /// size lookup throws, the message is logged and the requested value is returned unchanged.
        /// The success message is logged even when the cap does not lower the value.
        /// </summary>
        float CalculateSweepDiameter (Microplate microplate, float sweepDiameter)
        {
            float returnDiameter = sweepDiameter;
            try
            {
                microplate.GetApproximateWellSize(1.5f, out _, out _, out float approximateWellDiameter);
                returnDiameter = Math.Min(approximateWellDiameter / 2, returnDiameter);
                _logger.Info($@"{Name} Dispense Into Container Using Sweep: sweepDiameter Was Reduced To {returnDiameter}");
            }
            catch (Exception e)
            {
                _logger.Info($@"{Name} Error Calculating True SweepDiameter From Container: {e.Message}. Using {returnDiameter} for SweepDiameter");
            }
            return returnDiameter;
        }

        float getWasteStationShuffleHeight ()
        {
            return 0.5f;
        }

        /// <summary>
        /// Makes a single continuous move from location to a point shifted by twice sweepDiameter
        /// in -X and by shuffleHeight in +Z. For example, a diameter of 0.4 and a height of 1 shift
        /// X by -0.8 and Z by +1. The move's success result is not checked.
        /// </summary>
        void SweepFromLocation (SixAxisPoint location, float sweepDiameter, float shuffleHeight)
        {
            SixAxisPoint target = new SixAxisPoint(location);
            target.XYZ.X -= sweepDiameter * 2;
            target.XYZ.Z += shuffleHeight;
            Robot.MoveToPointContinuousPath(target);
        }

        /// <summary>
        /// The tool speed in effect on entry is read first so the finally block can restore it. The
        /// restore happens even when the sweep or the diameter calculation throws.
        /// </summary>
        void DispenseIntoContainerUsingSweep (CancellationToken cancellationToken, Microplate microplate, SixAxisPoint location)
        {
            Calbetor.Data.SingleCell.ToolPath.SingleCellToolSpeed currentToolSpeed = _singleCellProvider.GetRobotSpeed.Value;
            try
            {
                // The sweep diameter is 0.5 capped by the well size, and the end height comes from
                // calibration.
                ChangeSpeed(SingleCellToolSpeed.DispenseIntoWell);
                SweepFromLocation(location
                                  , CalculateSweepDiameter(microplate, 0.5f)
                                  , ReadOnlyCalibration.SingleCell.DispenseIntoWellShuffleHeightTermination);
            }
            finally
            {
                ChangeSpeed(currentToolSpeed);
            }
        }

        /// <summary>
        /// Follows the same save, set and restore pattern for speed as the container sweep, with
        /// the waste-station speed and calibration height. The fixed 0.5 from
        /// getWasteStationShuffleHeight is passed in the sweepDiameter position.
        /// </summary>
        void DispenseIntoWasteStationUsingSweep (CancellationToken cancellationToken, SixAxisPoint location)
        {
            Calbetor.Data.SingleCell.ToolPath.SingleCellToolSpeed currentToolSpeed = _singleCellProvider.GetRobotSpeed.Value;
            try
            {
                ChangeSpeed(SingleCellToolSpeed.DispenseIntoWasteStation);
                SweepFromLocation(location
                                  , getWasteStationShuffleHeight(), ReadOnlyCalibration.SingleCell.DispenseIntoWasteStationShuffleHeightTermination);
            }
            finally
            {
                ChangeSpeed(currentToolSpeed);
            }
        }

        /// <summary>
        /// Computes points only and moves nothing. On success, startLocation is the station centre
        /// raised by its approach distance, and sprayNotLoc is the centre itself. sprayLoc sits at
        /// the fill level above the container bottom. For example, with centre Z 100, height 30 and
        /// fill 10, sprayLoc.Z is 80. On false, all three outputs stay null.
        /// </summary>
        bool GoToWasteStationSprayNozzle (string name, out SixAxisPoint startLocation, out SixAxisPoint sprayNotLoc, out SixAxisPoint sprayLoc)
        {
            startLocation = null;
            sprayNotLoc = null;
            sprayLoc = null;

            WasteStation locationOfInterestRaw = _physicalProvider.WasteStation(name)?.Station;
            if (locationOfInterestRaw == null)
            {
                return false;
            }

            startLocation = new SixAxisPoint(locationOfInterestRaw.CenterAreaLocation);
            startLocation.XYZ.Z += (float) locationOfInterestRaw.SingleCellApproachDistance;

            sprayNotLoc = new SixAxisPoint(locationOfInterestRaw.CenterAreaLocation);

            sprayLoc = new SixAxisPoint(locationOfInterestRaw.CenterAreaLocation);
            sprayLoc.XYZ.Z -= (float) locationOfInterestRaw.ContainerHeight;
            sprayLoc.XYZ.Z += (float) locationOfInterestRaw.FillLevelHeight;

            return true;
        }

        /// <summary>
        /// Computes wash-station points without moving. northWestPt is the unmodified centre, and
        /// transitionPt is the centre raised by the approach distance. sprayNotLoc is at the fill
        /// level and sprayLoc at half the fill level, both measured from the container bottom. With
        /// centre Z 100, height 30 and fill 10, those are Z 80 and Z 75. All outputs stay null when
        /// the station is unknown.
        /// </summary>
        bool GoToWashStationSprayNozzle (string name, out SixAxisPoint transitionPt, out SixAxisPoint northWestPt,
                                         out SixAxisPoint sprayNotLoc, out SixAxisPoint sprayLoc)
        {
            transitionPt = null;
            northWestPt = null;
            sprayNotLoc = null;
            sprayLoc = null;

            WashStation locationOfInterestRaw = _physicalProvider.WashStation(name)?.Station;
            if (locationOfInterestRaw == null)
            {
                return false;
            }

            northWestPt = new SixAxisPoint(locationOfInterestRaw.CenterAreaLocation);

            transitionPt = new SixAxisPoint(locationOfInterestRaw.CenterAreaLocation);
            transitionPt.XYZ.Z += (float) locationOfInterestRaw.SingleCellApproachDistance;

            sprayNotLoc = new SixAxisPoint(locationOfInterestRaw.CenterAreaLocation);
            sprayNotLoc.XYZ.Z -= (float) locationOfInterestRaw.ContainerHeight;
            sprayNotLoc.XYZ.Z += (float) locationOfInterestRaw.FillLevelHeight;

            sprayLoc = new SixAxisPoint(locationOfInterestRaw.CenterAreaLocation);
            sprayLoc.XYZ.Z -= (float) locationOfInterestRaw.ContainerHeight;
            // The cast binds before the division, so the fill height is converted to float and
            // then halved in floating point.
            sprayLoc.XYZ.Z += (float) locationOfInterestRaw.FillLevelHeight/2;     // Spray at the middle of the media level

            return true;
        }

        /// <summary>
        /// Computes a media-station approach point, which is the centre raised by the approach
        /// distance. It also computes an end point at the calibrated tip height above the container
        /// bottom. For example, centre Z 100, height 30 and tip height 2 give an end Z of 72. Both
        /// outputs stay null when the station is not found.
        /// </summary>
        bool GoToMediaStationSprayLocation (string name, out SixAxisPoint startLocation, out SixAxisPoint endLocation)
        {
            startLocation = null;
            endLocation = null;

            MediaStation locationOfInterestRaw = _physicalProvider.MediaStation(name)?.Station;
            if (locationOfInterestRaw == null)
            {
                return false;
            }

            startLocation = new SixAxisPoint(locationOfInterestRaw.CenterAreaLocation);
            startLocation.XYZ.Z += (float) locationOfInterestRaw.SingleCellApproachDistance;

            endLocation = new SixAxisPoint(locationOfInterestRaw.CenterAreaLocation);
            endLocation.XYZ.Z -= (float) locationOfInterestRaw.ContainerHeight;
            endLocation.XYZ.Z += (float) locationOfInterestRaw.SingleCellTipHeightFromBottom;

            return true;
        }

        void ChangeSpeed (SingleCellWayPoint wayPoint)
        {
            ChangeSpeed(wayPoint.ToolSpeed, wayPoint.MoveSpeed, wayPoint.MoveAcceleration);
        }

        /// <summary>
        /// Only the Move tool speed takes the waypoint's own linear speed and acceleration directly
        /// on the robot. Rotation speed and acceleration are reset to the default calibration.
        /// Every other tool speed ignores speed and acceleration and uses the provider's preset for
        /// that mode.
        /// </summary>
        void ChangeSpeed (SingleCellToolSpeed toolSpeed, double speed, double acceleration)
        {
            if (toolSpeed == SingleCellToolSpeed.Move)
            {
                Robot.Speed = speed;
                Robot.Acceleration = acceleration;
                Robot.RotationSpeed = ReadOnlyCalibration.Default.RotationSpeed;
                Robot.RotationAcceleration = ReadOnlyCalibration.Default.RotationAcceleration;
            }
            else
            {
                ChangeSpeed(toolSpeed);
            }
        }

        /// <summary>
        /// All preset speed changes go through the single-cell provider. The dispense sweeps read
        /// the current mode back from that provider to restore it.
        /// </summary>
        void ChangeSpeed (SingleCellToolSpeed toolSpeed)
        {
            _singleCellProvider.SetRobotSpeed(toolSpeed);
        }

        /// <summary>
        /// Checks that all three orientations are non-null, then that the second and third each
        /// nearly equal the first. It throws ArgumentNullException or ArgumentOutOfRangeException
        /// naming the first argument that fails. It returns nothing, so passing means only that no
        /// exception was thrown.
        /// </summary>
        void CheckTipangle (PointUVW wayPoint1, PointUVW wayPoint2, PointUVW wayPoint3)
        {
            if (wayPoint1 == null)
            {
                throw new ArgumentNullException(nameof(wayPoint1));
            }

            if (wayPoint2 == null)
            {
                throw new ArgumentNullException(nameof(wayPoint2));
            }

            if (wayPoint3 == null)
            {
                throw new ArgumentNullException(nameof(wayPoint3));
            }

            if (!wayPoint1.NearEqual(wayPoint2))
            {
                throw new ArgumentOutOfRangeException(nameof(wayPoint2), "Not equal");
            }

            if (!wayPoint1.NearEqual(wayPoint3))
            {
                throw new ArgumentOutOfRangeException(nameof(wayPoint3), "Not equal, can't check tipangle");
            }
        }

        /// <summary>
        /// Two-point form of the orientation check. It throws on a null argument or when the two
        /// orientations are not nearly equal.
        /// </summary>
        void CheckTipangle (PointUVW wayPoint1, PointUVW wayPoint3)
        {
            if (wayPoint1 == null)
            {
                throw new ArgumentNullException(nameof(wayPoint1));
            }

            if (wayPoint3 == null)
            {
                throw new ArgumentNullException(nameof(wayPoint3));
            }

            if (!wayPoint1.NearEqual(wayPoint3))
            {
                throw new ArgumentOutOfRangeException(nameof(wayPoint3), "Not equal");
            }
        }

        /// <summary>
        /// Matches by ordinal, case-sensitive string equality against this orchestration's
        /// PathName.
        /// </summary>
        bool OnSingleCellPath (SingleCellPath path)
        {
            return path.Name == PathName;
        }

        /// <summary>
        /// The action is compared first, so the path name is read only for waypoints whose action
        /// is MakeClogBurstPath.
        /// </summary>
        bool IsClogBurst (SingleCellWayPoint wayPoint)
        {
            return wayPoint.Action == SingleCellAction.MakeClogBurstPath && wayPoint.Path.Name == PathName;
        }
    }
}
