/*
 * Runs one stage-leveling measurement with the displacement sensor at the Center, Left or Right
 * sampling position named by LevelingPosition. Execute picks that position from the calibration
 * and takes its target height from the preceding sibling orchestration. It moves the robot above
 * the point at StartingHeight and then descends linearly to that height. It then reads a distance,
 * stores it in Result and SamplingPoint, and raises a StageLevelingEventArgs update. Any failure
 * marks the run Faulted, sends a failure event and reports an OrchestrationException instead of
 * throwing.
 */
using System;

using System.Collections.Generic;

using System.Linq;


using CALBETOR.Core.Geometry;

using BioAssemblyBot.Core.Orchestration.Components;

using BioAssemblyBot.Core.Physical;

using BioAssemblyBot.Core.Provider;

using log4net;

using Microsoft.Extensions.Options;



namespace BioAssemblyBot.Core.Orchestration.Calibration;



public sealed class StageLevelingOrchestration : PrintStateOrchestration

{

    private readonly ILog _log = LogManager.GetLogger(typeof(StageLevelingOrchestration));



    private readonly IEventSender _events;

    private readonly IPhysicalProvider _physicalProvider;

    private readonly IDisplacementProvider _displacementProvider;

    /// <summary>
    /// Chosen in Execute; for a LevelingPosition other than Center, Left or Right, the earlier
    /// value is kept, which is null on a first run.
    /// </summary>
    private StageSamplingPosition _stagePosition;



    public readonly SamplingPositionLocation LevelingPosition;



    /// <summary>
    /// Target height copied from the preceding orchestration; a following
    /// StageLevelingOrchestration sibling reads it back through GetStageFindingResult.
    /// </summary>
    public float Height;



    /// <summary>
    /// Distance read at the sampling position, or a simulated value when the robot is in
    /// simulation.
    /// </summary>
    public double Result;



    public Point3d SamplingPoint;



    public StageLevelingOrchestration(

        IRobotProvider robot,

        IEventSender eventSender,

        IPhysicalProvider physicalProvider,

        IDisplacementProvider displacementProvider,

        SamplingPositionLocation levelingPosition) : base(robot, "Bay:StageLeveling")

    {

        _events = eventSender;

        _physicalProvider = physicalProvider;

        _displacementProvider = displacementProvider;

        LevelingPosition = levelingPosition;



        // Each check is a lambda, so it is evaluated when the requirements are checked, not during
        // construction. The last check requires exactly three sampling positions, matching the
        // three locations Execute looks up with Single.
        var validations = new List<OrchestrationValidation>

        {

            new(() => _physicalProvider is not null, "Physical provider is null!"),

            new(() => _displacementProvider is not null, "Displacement provider is null!"),

            new(() => ReadOnlyCalibration.StorageBays.Bays.Any(b => b.Type == StorageBayType.DelrinHolder),

                "No DelrinHolder bay in the calibration"),

            new(

                () => _physicalProvider.Robot.CurrentTool(true).ToolType == ToolType.DisplacementSensor,

                "Wrong tool is installed, please install Displacement Sensor"),

            new(

                () => ReadOnlyCalibration.MeasureStageLevel.SamplingPositions.Length == 3,

                "Expected Three SamplingPositions in calibration for StageLeveling"),

        };



        Requirements = validations.AsReadOnly();

    }



    public override void Execute()

    {

        Status = OrchestratalStatus.Executing;



        try

        {

            StageLevelingEventArgs args;

            // Single throws if no position, or more than one, has the requested location; the
            // catch below turns that into a Faulted run.
            _stagePosition = LevelingPosition switch

            {

                SamplingPositionLocation.Center => ReadOnlyCalibration.MeasureStageLevel.SamplingPositions.Single(x => x.Location == SamplingPositionLocation.Center),

                SamplingPositionLocation.Left => ReadOnlyCalibration.MeasureStageLevel.SamplingPositions.Single(x => x.Location == SamplingPositionLocation.Left),

                SamplingPositionLocation.Right => ReadOnlyCalibration.MeasureStageLevel.SamplingPositions.Single(x => x.Location == SamplingPositionLocation.Right),

                _ => _stagePosition

            };



            if (_stagePosition is null)

            {

                throw new InvalidOperationException($"StageLeveling measure position not found for {LevelingPosition}, it's likely not defined in the Standard Process Calibration");

            }



            // Without a usable height from the preceding orchestration, the run faults before any
            // robot motion.
            if (GetStageFindingResult() is { } distance)

            {

                Height = distance;

            }

            else

            {

                throw new InvalidOperationException("Failed to retrieve Height");

            }



            // Overwriting Z makes the found height the end point of the slow linear descent in
            // MoveRobotAndRetrieveDistanceFor, which moves to this same XYZ.
            _stagePosition.Position.XYZ.Z = Height;



            Result = MoveRobotAndRetrieveDistanceFor(_stagePosition);



            // The sampling point keeps the position's X and Y but uses the measured distance as Z.
            // Only the Center, Left or Right field that matches LevelingPosition is filled; the
            // other two stay null.
            args = new(Height)

            {

                SamplingPoint = new((double)_stagePosition.Position.XYZ.X, (double)_stagePosition.Position.XYZ.Y, Result)

            };

            SamplingPoint = args.SamplingPoint;

            switch (LevelingPosition)

            {

                case SamplingPositionLocation.Center:

                    args.Center = Result;

                    break;

                case SamplingPositionLocation.Left:

                    args.Left = Result;

                    break;

                case SamplingPositionLocation.Right:

                    args.Right = Result;

                    break;

            }



            FireOnUpdate(args);



            _log.Info($"{LevelingPosition} {nameof(Result)}: {Result}");

        }

        catch (Exception e)

        {

            // The run ends here without reaching Finished; the exception is reported through
            // FireOnExceptionThrown rather than rethrown to the caller.
            Status = OrchestratalStatus.Faulted;



            _log.Error("Calibrate failed", e);



            _events.SendEvent("Bay:StageLevelFailure", BabEvent.SeverityLevel.Anomaly);



            FireOnExceptionThrown(new OrchestrationException(this, $"Calibrate Stage failed to leveling: {e.Message}"));



            return;

        }



        Status = OrchestratalStatus.Finished;

    }



    /// <summary>
    /// Returns null when there is no previous sibling. If that sibling is
    /// FindStageAtCenterOrchestration, its Height is used. Otherwise the Height of a previous
    /// StageLevelingOrchestration is used when one is found. For example, in a chain of find-stage,
    /// Center and Left, Center takes the find-stage height and Left reuses Center's height.
    /// </summary>
    private float? GetStageFindingResult()

    {

        if (PreviousSibling is null)

        {

            return null;

        }



        if (PreviousSibling is FindStageAtCenterOrchestration findStage)

        {

            return findStage.Height;

        }



        var previousStageLevelingResult = GetPreviousOrchestration<StageLevelingOrchestration>();



        return previousStageLevelingResult?.Height;

    }



    /// <summary>

    ///     Method to get distance sensor reading measured on the deck

    /// </summary>

    private double MoveRobotAndRetrieveDistanceFor(StageSamplingPosition position)

    {

        _log.Info($"Sampling position for {position.Location} found, start measuring stage");



        try

        {

            _log.Info($"Move to {position.Location} position ...");



            Robot.StepDescription = $"Move to {position.Location} position ...";



            // XYZ is used as-is as the final target, so its Z is the height that Execute assigned.
            var samplingPoint = position.Position.XYZ;

            var samplingRotation = new Point3d(position.Position.UVW.U, position.Position.UVW.V, position.Position.UVW.W);

            // The approach point has the same X and Y but sits at the calibration StartingHeight,
            // so the fast move ends above the sample point.
            var moveUpPosition = new Point3d((double)samplingPoint.X, (double)samplingPoint.Y, ReadOnlyCalibration.MeasureStageLevel.StartingHeight);



            Robot.PrepareToMove();



            Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();



            Robot.Speed = ReadOnlyCalibration.Default.HighSpeed;

            Robot.Acceleration = ReadOnlyCalibration.Default.HighAcceleration;



            // The first move uses the high speed and acceleration; both are lowered before the
            // descent so the sensor approaches the stage slowly.
            if (!Robot.GoInLocal(moveUpPosition, samplingRotation, 1))

            {

                throw new RobotException("Failed to move Y-Axis to measure position");

            }



            Robot.Speed = ReadOnlyCalibration.Default.LowSpeed;

            Robot.Acceleration = ReadOnlyCalibration.Default.LowAcceleration;



            if (!Robot.LinearMoveInLocal(samplingPoint))

            {

                throw new RobotException("Failed to move Z-Axis to measure position");

            }

        }

        catch (Exception e)

        {

            // Any move failure, including the RobotExceptions thrown above, is logged and rethrown
            // as one RobotException carrying the inner message.
            _log.WarnFormat("LinearMove to {0} position failed: {1}", Enum.GetName(typeof(SamplingPositionLocation), position.Location), e);

            throw new RobotException($"Failed to move down, move up and travel to next position: {e.Message}");

        }



        // In simulation the robot moves still run first; the reading is one of five fixed values
        // picked at random.
        if (Robot.IsSimulation)

        {

            var simulateHeights = new[] { 87.4284, 87.49065, 87.328861, 87.109219, 87.501 };

            var ran = new Random();

            return simulateHeights[ran.Next(5)];

        }

        // The real reading comes from the displacement provider once the robot is at the sampling
        // point.
        return _displacementProvider.NextDistanceAfter(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2));

    }

}



/// <summary>
/// Data for one StageLeveling update. Execute fills Height, SamplingPoint and exactly one of
/// Center, Left or Right, so receivers can tell which location was measured from which value is not
/// null.
/// </summary>
[Serializable, System.Runtime.Serialization.DataContract]

public sealed class StageLevelingEventArgs : EventArgs

{

    public StageLevelingEventArgs(float height, double? center = null, double? left = null, double? right = null, Point3d samplingPoint = null)

    {

        Height = height;

        Center = center;

        Left = left;

        Right = right;

        SamplingPoint = samplingPoint;

    }



    [System.Runtime.Serialization.DataMember]

    public float Height { get; internal set; }



    [System.Runtime.Serialization.DataMember]

    public double? Center { get; internal set; }



    [System.Runtime.Serialization.DataMember]

    public double? Left { get; internal set; }



    [System.Runtime.Serialization.DataMember]

    public double? Right { get; internal set; }

    [System.Runtime.Serialization.DataMember]

    public Point3d SamplingPoint { get; set; }

}
