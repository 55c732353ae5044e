/*
 * Moves the robot by a relative XYZ vector while keeping the move inside calibrated restriction
 * boundaries. Execute first replaces NaN components with zero. It then asks
 * isRestrictedByRobotArmBoundary whether the start or end point lies outside the arm
 * speed-restriction box; if so, it lowers speed and acceleration and clips each component with
 * restrictCoordinatesByDirectedRestrictedDistance. The vector is clipped again against the BABCage
 * box before the move. The final position, storage-bay membership and tool state are then
 * published through properties. The vector property is overwritten along the way, so after Execute
 * it holds the vector actually sent to the robot.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Extensions;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using log4net;
using System;
using System.Linq;
using BioAssemblyBot.Core.Provider;

namespace BioAssemblyBot.Core.Orchestration.Movement
{
    /// <summary>
    /// Move the Robot by a relative vector.
    /// </summary>
    public sealed class RelativeMoveOrchestration : PrintStateOrchestration
    {
        readonly ILog logger;
        readonly IEventSender eventSender;

        readonly IPhysicalProvider physicalProvider;

        /// <summary>
        /// Vector to move by from the current position
        /// </summary>
        public Point3d RelativeMovementVector { get; private set; }

        /// <summary>
        /// Holds the arm boundary's restricted distance when the requested end point lies outside a
        /// defined arm speed-restriction box, and null otherwise.
        /// </summary>
        public double? SpeedLimit { get; private set; }

        /// <summary>
        /// The position At the end of the movement
        /// </summary>
        public SixAxisPoint RobotPosition { get; private set; }

        /// <summary>
        /// Set after the move from RobotPosition, so RobotPosition must be assigned first; it is
        /// true only when storage bays exist and the final position is inside a defined left or
        /// right bay box.
        /// </summary>
        public bool IsWithinStorageBay { get; private set; }


        public bool HasTool { get; private set; }

        public RelativeMoveOrchestration(IRobotProvider robot, IEventSender eventSender, IPhysicalProvider physicalProvider, Point3d relativeMovementVector)
            : base(robot, nameof(RelativeMoveOrchestration))
        {
            logger = LogManager.GetLogger(typeof(RelativeMoveOrchestration));
            this.eventSender = eventSender;
            this.physicalProvider = physicalProvider;
            RelativeMovementVector = relativeMovementVector;
        }

        public override void Execute()
        {


            Status = OrchestratalStatus.Executing;
            try
            {
                Robot.PrepareToMove();

                //Check if the Move Vector has NaN value. If so, set it to zero.
                if (float.IsNaN(RelativeMovementVector.X)) RelativeMovementVector.X = 0.0f;
                if (float.IsNaN(RelativeMovementVector.Y)) RelativeMovementVector.Y = 0.0f;
                if (float.IsNaN(RelativeMovementVector.Z)) RelativeMovementVector.Z = 0.0f;
                //Move Robot if it is in a good state (No errors or warnings)
                if (Robot != null && Robot.StatusOk)
                {
                    // get speeds for default
                    Robot.Speed = ReadOnlyCalibration.Default.Speed;
                    // The stored values are the calibration defaults just assigned, so the later
                    // restore returns the robot to the defaults rather than to the settings it had
                    // before Execute.
                    Robot.Acceleration = ReadOnlyCalibration.Default.Acceleration;
                    Point3d[] closestPoints;
                    var storedSpeed = Robot.Speed;
                    var storedAcceleration = Robot.Acceleration;

                    bool outRobotArmSpeedRestrictionBoundary;
                    double? distance;
                    double? acceleration;
                    double? speed;

                    // Fills all outputs from the arm speed-restriction box; distance, speed and
                    // acceleration are either all set or all null.
                    isRestrictedByRobotArmBoundary(out outRobotArmSpeedRestrictionBoundary,
                        out distance, out acceleration, out speed, out closestPoints);

                    SpeedLimit = outRobotArmSpeedRestrictionBoundary ? distance : null;

                    // Entered only when the start or end point is outside a defined arm box, which
                    // also guarantees that distance has a value for the clipping below.
                    if (speed.HasValue && acceleration.HasValue)
                    {
                        //Override Speed and Acceleration to Restricted values
                        Robot.Speed = speed.Value;
                        Robot.Acceleration = acceleration.Value;

                        // Each axis is clipped independently, using the first and second points
                        // from DistanceToBoundary as that axis's start and end values.
                        RelativeMovementVector.X = restrictCoordinatesByDirectedRestrictedDistance(RelativeMovementVector.X, distance.Value, closestPoints[0].X, closestPoints[1].X);
                        RelativeMovementVector.Y = restrictCoordinatesByDirectedRestrictedDistance(RelativeMovementVector.Y, distance.Value, closestPoints[0].Y, closestPoints[1].Y);
                        RelativeMovementVector.Z = restrictCoordinatesByDirectedRestrictedDistance(RelativeMovementVector.Z, distance.Value, closestPoints[0].Z, closestPoints[1].Z);

                        //Prepare to move
                        Robot.PrepareToMove();
                    }
        
                    //Restrict the relative movement to the edge of the BABCage
                    RelativeMovementVector = restrictLinearMovementRelativeToBABCage(RelativeMovementVector);
                   
                    //Do relative move
                    bool isWithinWorkingBounds = Robot.LinearRelativeMoveInLocal(1, RelativeMovementVector.X, RelativeMovementVector.Y, RelativeMovementVector.Z, 0, 0, 0, 0, 0, 0);
                    // restore speed
                    if (speed.HasValue)
                    {
                        // Only overridden values are restored; when no restriction applied, the
                        // robot keeps the defaults set above.
                        Robot.Speed = storedSpeed;
                    }
                    if (acceleration.HasValue)
                    {
                        Robot.Acceleration = storedAcceleration;
                    }
                    //Get Robot's current position to pass up the chain
                    RobotPosition = new SixAxisPoint(Robot.GetFullPosition(1));

                    IsWithinStorageBay = isRestrictedByStorageBay();

                    HasTool = physicalProvider.Robot.HasTool(true);

                    // Tests the final clipped vector, so a request clipped to zero by either
                    // boundary also reports no move; the out-of-bounds event depends only on the
                    // boolean returned by LinearRelativeMoveInLocal.
                    if (RelativeMovementVector.X == 0 && RelativeMovementVector.Y == 0 && RelativeMovementVector.Z == 0)
                        eventSender.SendEvent(StringTableBAB.RelativeMoveNoMoveValue);
                    else if (!isWithinWorkingBounds)
                        eventSender.SendEvent(StringTableBAB.RelativeMoveOutOfBounds);
                }
                // Also reached when Robot is null or StatusOk is false; in that case the move is
                // skipped and no event is sent.
                Status = OrchestratalStatus.Finished;
            }
            catch (Exception e)
            {
                // Any exception from preparation, clipping, the move or the position reads ends
                // here, with status Faulted, a log entry, an anomaly event and a raised
                // OrchestrationException.
                Status = OrchestratalStatus.Faulted;
                logger.Error(StringTableBAB.RelativeMove, e);
                eventSender.SendEvent(StringTableBAB.RelativeMoveFail, BabEvent.SeverityLevel.Anomaly);
                FireOnExceptionThrown(new OrchestrationException(this,StringTableBAB.RelativeMove + e.Message));
            }
        }

        /// <summary>
        /// Clips one component to a restricted distance past the boundary gap. Components with
        /// magnitude at or below restrictedDistance pass unchanged. Example: original 10, distance
        /// 2, endValue 3 gives change 3, and 10 &gt; 5 yields 5. Original -10, startValue 3 gives
        /// change -3, and -10 &lt; -5 yields -5.
        /// </summary>
        float restrictCoordinatesByDirectedRestrictedDistance(float originalCoordinate, double restrictedDistance, float startValue, float endValue)
        {
            const float threshold = 0.0f;
            //Restrict close to zero, since zero is an allowed value, the robot will go
            //to the maximum safe distance, and stop.  We still want to get closer.
            var change = 0.0;
            if (Math.Abs(originalCoordinate) > restrictedDistance)
            {
                var direction = originalCoordinate > threshold ? 1 : -1;
                // The offset comes from endValue for positive moves and from the negated
                // startValue for negative ones, and only when that boundary value is positive.
                // Otherwise change stays 0 and the clip is plain ±restrictedDistance: original 10,
                // distance 2 and endValue 0 give 2.
                if (originalCoordinate > threshold && endValue > threshold)
                {
                    change = endValue;
                }
                else if (originalCoordinate < threshold && startValue > threshold)
                {
                    change = startValue * -1;
                }
                //Restrict positive direction
                if (direction == 1)
                {
                    // Values between restrictedDistance and change plus restrictedDistance are
                    // kept: with original 4, distance 2 and endValue 3, 4 is not above 5, so 4 is
                    // returned.
                    if (originalCoordinate > change + restrictedDistance)
                        originalCoordinate = (float)(change + (restrictedDistance * direction));
                    else if (!(originalCoordinate < change + restrictedDistance))
                        originalCoordinate = (float)(restrictedDistance * direction);
                }
                //Restrict negative direction
                else if (direction == -1)
                {
                    // Mirrors the positive branch: with original -4, distance 2 and startValue 3,
                    // -4 is not below -5, so -4 is returned.
                    if (originalCoordinate < change - restrictedDistance)
                        originalCoordinate = (float)(change + (restrictedDistance * direction));
                    else if (!(originalCoordinate > change - restrictedDistance))
                        originalCoordinate = (float)restrictedDistance * direction;
                }
            }
            return originalCoordinate;
        }



        /// <summary>
        /// Returns false when no storage bays are configured, whatever the position; an undefined
        /// bay box never counts as containing the point.
        /// </summary>
        bool isRestrictedByStorageBay()
        {
            // assess only if there are stages are defined
            return ReadOnlyCalibration.StorageBays.Bays.IsNotEmpty() && (
              ReadOnlyCalibration.RestrictionBoundaries.StorageBayRestrictionBoundary.LeftBayBoundingBox.IsDefined &&
            ReadOnlyCalibration.RestrictionBoundaries.StorageBayRestrictionBoundary.LeftBayBoundingBox.Contains(RobotPosition.XYZ) ||
            ReadOnlyCalibration.RestrictionBoundaries.StorageBayRestrictionBoundary.RightBayBoundingBox.IsDefined &&
            ReadOnlyCalibration.RestrictionBoundaries.StorageBayRestrictionBoundary.RightBayBoundingBox.Contains(RobotPosition.XYZ));
        }

        /// <summary>
        /// Reads Robot.Position once and tests both it and the requested end point against the arm
        /// box; when the box is undefined, every output except closestPoints is false or null.
        /// </summary>
        void isRestrictedByRobotArmBoundary(out bool outRobotArmSpeedRestrictionBoundary,
            out double? distance, out double? acceleration, out double? speed, out Point3d[] closestPoints)
        {


            bool isIn = false;
            bool isOut = false;
            var startPoint = Robot.Position;

            ISpeedRestriction restrictedBoundaries = ReadOnlyCalibration.RestrictionBoundaries.RobotArmSpeedRestrictionBoundary;
            // isIn is true when the start point lies outside the box, so restricted values apply
            // whether the move starts or ends outside it; only the end point decides
            // outRobotArmSpeedRestrictionBoundary.
            isIn = restrictedBoundaries.CalibrationBoundingBox.IsDefined && !restrictedBoundaries.CalibrationBoundingBox.Contains(startPoint);
            var endPoint = startPoint + RelativeMovementVector;
            isOut = restrictedBoundaries.CalibrationBoundingBox.IsDefined && !restrictedBoundaries.CalibrationBoundingBox.Contains(endPoint);

            outRobotArmSpeedRestrictionBoundary = isOut;

            distance = (isIn || isOut) ? restrictedBoundaries.RestrictedDistance : (double?)null;
            acceleration = (isIn || isOut) ? restrictedBoundaries.RestrictedAcceleration : (double?)null;
            speed = (isIn || isOut) ? restrictedBoundaries.RestrictedSpeed : (double?)null;
            // Computed from the start point even when no restriction applies; Execute reads only
            // indices 0 and 1.
            closestPoints = restrictedBoundaries.CalibrationBoundingBox.DistanceToBoundary(startPoint).ToArray();

        }

        /// <summary>
        /// Leaves the vector unchanged when the robot currently sits outside the BABCage box. If
        /// the path from the current position leaves the cage, the value the Contains overload
        /// reports through edgeR is returned in place of the vector.
        /// </summary>
        Point3d restrictLinearMovementRelativeToBABCage(Point3d relativeMovementVector)
        {
            var current = Robot.Position;
            var bab = ReadOnlyCalibration.RestrictionBoundaries.BABCageRestrictionBoundary;
            if (!bab.CalibrationBoundingBox.Contains(current))
            {
                return relativeMovementVector;
            }

            if (!bab.CalibrationBoundingBox.Contains(current, current + relativeMovementVector, out Point3d edgeR))
            {
                return edgeR;
            }
            return relativeMovementVector;
        }

    }
}
