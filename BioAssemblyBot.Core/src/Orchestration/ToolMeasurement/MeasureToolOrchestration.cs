/*
 * Measures where the mounted tool's tip sits relative to the arm by centering the tip between the
 * two cameras of a tool sensor at calibrated sampling poses, then turning the resulting arm poses
 * into a tool offset. Execute runs the whole sequence: it darkens the enclosure, powers the
 * sensor, learns its background, finds a height where both cameras see the tip, and then calls
 * Measure. Measure hands off to a four-axis or six-axis routine or uses a single-pose formula.
 * Every sampling pose goes through MeasureSamplingPoint, which repeats CorrectTowardCenter up to
 * four times. Results are stored in Offset, SecondTipOffset and the position properties and are
 * defined on the robot as the measured tool number. Tool 0 is set again after each temporary tool
 * switch.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.ComputerVision;
using BioAssemblyBot.Core.Calibration.ToolSensor;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.Robots;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.ToolSensor;
using log4net;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Spatial.Euclidean;
using MathNet.Spatial.Units;

namespace BioAssemblyBot.Core.Orchestration.ToolMeasurement
{
  /// <summary>
  /// Determines the X and Y position offset from the tip with a given tool to a "sensitive spot" on the arm that lines up
  /// and where the camera is pointed.
  /// </summary>
  public sealed class MeasureToolOrchestration : PrintStateOrchestration, IToolOffsetProvider
  {
    readonly ILog _Log;
    readonly IPhysicalProvider _Provider;

    readonly IGpioManager _GpioManager;
    readonly IDualCameraToolSensor _ToolSensor;
    readonly bool _IsDualTip;
    /// <summary>
    /// When true, Execute ends by moving out along the vision detector's outside vector by
    /// DistanceAwayAtEnd and then calling MoveToSafety. When false, the arm stays above the first
    /// sampling pose.
    /// </summary>
    readonly bool _Retract;
    readonly TimeSpan _BackgroundTask;

    /// <summary>
    /// moveAwayFromToolSensor retracts the tool from the sensor at the end. What measure and
    /// useCache should change is not known: they are accepted and have no effect, and the
    /// dual-tip handling stays off.
    /// </summary>
    public MeasureToolOrchestration(IRobotProvider robot, IPhysicalProvider physicalProvider, IGpioManager io, IDualCameraToolSensor toolSensor,
      bool measure = true, bool moveAwayFromToolSensor = true, bool useCache = false)
      : base(robot, nameof(MeasureToolOrchestration))
    {
      _Log = LogManager.GetLogger(typeof(MeasureToolOrchestration));
      _Provider = physicalProvider;
      _GpioManager = io;
      _ToolSensor = toolSensor;
      _Retract = moveAwayFromToolSensor;
    }

    /// <summary>
    /// Returns the offset of the tool in its normal position when the light sensors 
    /// are not obstructed, and the X/Y are equally off axis of the camera.
    /// </summary>
    public CALBETOR.Core.Geometry.Point3d Offset { get; private set; }
    /// <summary>
    /// The second position offset of the Y-axis pulldown tip, if applicable.
    /// </summary>
    public Point3d SecondTipOffset { get; private set; }

    /// <summary>
    /// Absolute position of the tool-tip in World Coordinates
    /// </summary>
    public SixAxisPoint FirstPoseWorldPosition { get; private set; }

    /// <summary>
    /// A frame-0 arm pose. On the single-pose path Measure sets it at the first sampling point, and
    /// Execute overwrites it after returning to FirstPoseWorldPosition with tool 0 active.
    /// </summary>
    public SixAxisPoint WorldPosition { get; private set; }

    /// <summary>
    /// Absolute position of the tool-tip in World Coordinates oriented with camera.
    /// </summary>
    public SixAxisPoint WorldToolTipPosition { get; private set; }
    /// <summary>
    /// Absolute position of the tool-tip in 3D-Printer-World Coordinates.
    /// </summary>
    public SixAxisPoint StageLocalToolTipPosition { get; private set; }



    /// <summary>
    /// Runs the full measurement. Any exception sets Status to Faulted and is reported through
    /// FireOnExceptionThrown instead of being rethrown, so callers learn of a failure from Status
    /// or the event. Finished is set only when every step has completed.
    /// </summary>
    public override void Execute()
    {
      Status = OrchestratalStatus.Executing;

      SixAxisPoint firstPose, currentPose;
      // The print state on entry is kept so that the finally block can restore it after the
      // temporary switch to Calibration.
      var printState = Robot.PrintState;
      try
      {
        Robot.PrintState = PrintStates.Calibration;

        _Log.Info("Starting MeasureToolOrchestration.Execute()");
        Robot.StepDescription = "Starting MeasureToolOrchestration.Execute()";

        // Remembered so that the enclosure lights are switched back on at the end only if they
        // were on before, unless configuration forces them on.
        var lightsOn = _GpioManager.Lights;
        if (lightsOn)
        {
          _Log.Info($"Turning off lights");
        }
        // Switched off whether or not lightsOn was true, and before the sensor background is
        // learned below.
        _GpioManager.SetLights(GpioManager.MicrocontrollerDeviceName, false, _Provider);
        _Log.Info("Enclosure lights off");

        _ToolSensor.LightsPowerOn();
        _Log.Info("Tool sensor lights on");

        // Camera power-up runs alongside the approach move. The task is waited on before
        // LearnBackgroundAsync is called, so the camera is powered by the time learning starts.
        var ambientLearning = Task.Run(LearnAmbientBackgroundAsync);

        // Keeps only the sampling points recorded for the mounted tool type. If no tool is mounted
        // or no point matches, the First call below throws InvalidOperationException, which
        // reaches the outer catch and faults the run.
        var sampleSet = ReadOnlyCalibration.ToolSensor.SamplingPoints.Where(x => IsMatchingTool(x)).ToArray();
        firstPose = sampleSet.First(x => x.Orientation == ToolSensorOrientation.First).Pose;

        Robot.PrepareToMove();
        _Log.Info("Moving to tool sensor start position");

        // High speed and acceleration are used only for the approach. MeasureSamplingPoint and
        // CorrectTowardCenter lower them before any centering move.
        Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
        Robot.Speed = ReadOnlyCalibration.Default.HighSpeed;
        Robot.Acceleration = ReadOnlyCalibration.Default.HighAcceleration;
        Robot.RotationSpeed = ReadOnlyCalibration.Default.RotationSpeed;
        // The approach stops DistanceAboveToStart above the first sampling pose, and the
        // background is learned with the arm at this raised pose.
        if (!Robot.UnsafeGoInLocal(new Point3d(firstPose.XYZ.X, firstPose.XYZ.Y, firstPose.XYZ.Z + ReadOnlyCalibration.ToolSensor.DistanceAboveToStart), new Point3d(firstPose.UVW.U, firstPose.UVW.V, firstPose.UVW.W)))
        {
          throw new RobotException("Failed to reach first sample position");
        }
        Robot.WaitForStop();

        Robot.StepDescription = "Waiting for learning to finish";
        // An exception from the power-up task comes out of Wait wrapped in an AggregateException.
        // The outer catch joins the inner messages for the reported error.
        ambientLearning.Wait();

        Robot.StepDescription = "Waiting for light sensors background to learn...";

        _Log.Info("Learning iamge for light sensor background image...");
        var backgroundImageLearned = false;
        int currentAttempt = 1;
        int maxAttempts = 5;
        // Up to five attempts. A failure is logged and retried, and the loop leaves as soon as one
        // attempt succeeds.
        do
        {
          try
          {
            _ToolSensor.LearnBackgroundAsync().Wait();
            backgroundImageLearned = true;
          }
          catch (Exception exception)
          {
            _Log.Error($"Background learning attempt #{currentAttempt} of {maxAttempts} has failed. {exception.Message}", exception);
          }
          currentAttempt++;
        } while (!backgroundImageLearned && currentAttempt <= maxAttempts);
        if (!backgroundImageLearned)
        {
          var error = $"Failed to learn the ToolSensor background image after {currentAttempt} attempts.";
          _Log.Error(error);
          throw new Exception(error);
        }

        // A null current tool becomes an InvalidOperationException here. toolType is used only by
        // the ring-light check inside the retry loop.
        var toolType = (_Provider.Robot.CurrentTool() ?? throw new InvalidOperationException("Can't execute measurement with a null tool selected.")).ToolType;

        // With the arm still raised, the run aborts when the tip counts as visible on both the
        // plain read and the read with true. A visible plain read alone is tolerated.
        if (_ToolSensor.GetPositionAsync(false).Result.IsVisible)
        {
          if (_ToolSensor.GetPositionAsync(true).Result.IsVisible)
          {
            throw new Exception("Obscurred on second position :( ");
          }
        }
        currentPose = Robot.GetFullPositionAsSixAxisPoint(1);
        _Log.Info($"started second-calibration-sample-------visibile---> Arm X:{currentPose.XYZ.X} Y:{currentPose.XYZ.Y} Z:{currentPose.XYZ.Z} U:{currentPose.UVW.U} V:{currentPose.UVW.V} W:{currentPose.UVW.W}");

        // Move up to required offset directly over spot on camera
        _Log.Info("orienting for second try");
        Robot.StepDescription = "orienting for second try";
        // Up to five rounds. Each round lowers to the exact first sampling pose and ends when both
        // cameras see the tip. Otherwise the arm retries ShortToolOffset higher, and if both axes
        // show there, the short-tool case is recorded.
        var ended = false;
        var currentAttempt2 = 1;
        var secondEdgeCase = false;
        do
        {
          // move into position
          if (!Robot.UnsafeGoInLocal(new Point3d(firstPose.XYZ.X, firstPose.XYZ.Y, firstPose.XYZ.Z), new Point3d(firstPose.UVW.U, firstPose.UVW.V, firstPose.UVW.W)))
          {
            throw new RobotException("Failed to reach sample position for second try");
          }
          Robot.WaitForStop();

          currentPose = Robot.GetFullPositionAsSixAxisPoint(1);
          _Log.Info($"second-calibration-sample-------try---> Arm X:{currentPose.XYZ.X} Y:{currentPose.XYZ.Y} Z:{currentPose.XYZ.Z} U:{currentPose.UVW.U} V:{currentPose.UVW.V} W:{currentPose.UVW.W}");
          var checkFound = _ToolSensor.GetPositionAsync(false).Result;

          bool foundXAxis = checkFound.IsVisibleOnXAxis;
          bool foundYAxis = checkFound.IsVisibleOnYAxis;
          // The non-short-circuit & and | give the same results as && and || here, because both
          // operands are already computed bools.
          if (foundXAxis & foundYAxis)
          {
            ended = true;
          }
          else
          {
            currentPose = Robot.GetFullPositionAsSixAxisPoint(1);
            _Log.Info($"inner_loop_visibility_checks---> CurrentX={foundXAxis} CurrentY={foundYAxis}");

            // move into position
            if (!Robot.UnsafeGoInLocal(new Point3d(firstPose.XYZ.X, firstPose.XYZ.Y, firstPose.XYZ.Z + ReadOnlyCalibration.ToolSensor.ShortToolOffset), new Point3d(firstPose.UVW.U, firstPose.UVW.V, firstPose.UVW.W)))
            {
              throw new RobotException("Failed to reach sample position for second try");
            }
            Robot.WaitForStop();

            currentPose = Robot.GetFullPositionAsSixAxisPoint(1);
            _Log.Info($"short-move-over-setup-the-tool-camera-calibration---->{currentPose.XYZ.X}, {currentPose.XYZ.Y}, {currentPose.XYZ.Z}, {currentPose.UVW.U}, {currentPose.UVW.V}, {currentPose.UVW.W}");

            checkFound = _ToolSensor.GetPositionAsync(false).Result;

            // Both axes visible at the raised height ends the loop and sets secondEdgeCase. Later
            // sampling moves then add the same ShortToolOffset to Z.
            if (checkFound.IsVisibleOnXAxis && checkFound.IsVisibleOnYAxis)
            {
              _Log.Info("---double-center--- -->> Apparently the tool is SO short that HEIGHT, not ORIENTATION, is what's off!");
              ended = true;
              secondEdgeCase = true;

              // The abort applies only when _IsDualTip is set together with one of the four
              // ring-light tool types.
              if (_IsDualTip && (
                  toolType == ToolType.AmbientRingLight365 ||
                  toolType == ToolType.HeatingRingLight365 ||
                  toolType == ToolType.AmbientRingLight405 ||
                  toolType == ToolType.HeatingRingLight405))
              {
                throw new InvalidOperationException($"ToolSensor geometric recalculation occured for second position drop when printing with {toolType} was aborted, measured wrong edge force");
              }
            }
            else if (foundXAxis | foundYAxis)
            {
              _Log.Info($"part-of-second-try-{currentAttempt2}-- -->> X found {checkFound.IsVisibleOnXAxis}  Y found {checkFound.IsVisibleOnYAxis}");
              _Log.Info("Tool is positioned too far away to one size that only one axis is visible---profile start");
              _ToolSensor.FullResetToolSensor();
            }
            else
            {
              _Log.Info($"part-of-second-try-{currentAttempt2}-- -->> X found {checkFound.IsVisibleOnXAxis}  Y found {checkFound.IsVisibleOnYAxis}");
              _ToolSensor.ResetToolSensor(currentAttempt2);
            }
          }
          currentAttempt2++;
        }
        while (!ended && currentAttempt2 <= 5);

        // Five rounds without both cameras seeing the tip abort the run.
        if (!ended)
        {
          throw new Exception($"Second position not found... {currentAttempt2}");
        }

        // secondEdgeCase becomes skipTransformStart, so every sampling move inside Measure lands
        // ShortToolOffset higher, at the height where the tip was found.
        var skipTransformStart = secondEdgeCase;
        (var p1Offset, var p1FirstPose) = Measure(sampleSet, false, skipTransformStart, _IsDualTip);

        // Stored before the dual-tip block, because the second-tip branch of Measure and
        // AdjustToolOffsetForSecondPass compute the second tip from the first tip's world position
        // built from these two values.
        Offset = p1Offset;
        FirstPoseWorldPosition = p1FirstPose;

        SixAxisPoint p2FirstPose = null;
        // Dual tip (ambient-dual, vertically spaced float needles) measurement
        if (_Provider.Robot.CurrentTool(true).ToolType == ToolType.AmbientDualTip)
        {
          try
          {
            var p2SampleSet = ReadOnlyCalibration.AmbientDualTip.SecondTipSamplingPoints;
            var skipTransformSecond = secondEdgeCase;
            var p2Result = Measure(p2SampleSet, true, skipTransformSecond, false);

            SecondTipOffset = p2Result.Item1;
            p2FirstPose = p2Result.Item2;

            // set the X/Y on the second tip
            try
            {
              // Normal speeds apply for the move back to the pose where the second tip was
              // centered. The move's return value is not checked.
              Robot.Speed = ReadOnlyCalibration.Default.Speed;
              Robot.Acceleration = ReadOnlyCalibration.Default.Acceleration;
              Robot.RotationSpeed = ReadOnlyCalibration.Default.RotationSpeed;
              Robot.RotationAcceleration = ReadOnlyCalibration.Default.RotationAcceleration;
              Robot.UnsafeGoInLocal(p2FirstPose.XYZ, p2FirstPose.UVW.ToPoint3d(), 0);
              Robot.WaitForStop();

              // Must get the "tool" from the measured second tip offset rather than from the static tool definitions
              Robot.DefineTool(ReadOnlyCalibration.Default.MeasuredToolNumber, SecondTipOffset, ReadOnlyCalibration.AmbientDualTip.SecondTipToolOrientation);
              Robot.SetTool(ReadOnlyCalibration.Default.MeasuredToolNumber);
              Robot.GetFullPositionAsSixAxisPoint(0);
              Robot.GetFullPositionAsSixAxisPoint(1);

              // The first-pass offset is replaced by one measured again at the printing U
              // rotation. AdjustToolOffsetForSecondPass also ends with tool 0 set.
              SecondTipOffset = AdjustToolOffsetForSecondPass(skipTransformSecond, SecondTipOffset, ReadOnlyCalibration.AmbientDualTip.PrintingToolOrientation.U);
            }
            finally
            {
              // note: its our job to manage tool 0 as the world space, nobody else's
              Robot.SetTool(0);
            }


            _Log.Info($"Calibration successfully completed, the Second-tip pulldown tip ToolTip offset is: {SecondTipOffset}");
          }
          catch
          {
            // can't risk things continuing on with the first tip wrongly calibrated, its either
            //  ambient tool will need mounted again and procedure will have to be followed properly, or
            //  tool is physically damaged badly enough that the procedure likely will cause damage and must be fixed 1st!
            _Log.Error("Second position measurement failed, bubbling exception up to abort calibration");

            // end state
            Robot.PrepareToMove();

            Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
            Robot.Speed = ReadOnlyCalibration.Default.LowSpeed;
            Robot.Acceleration = ReadOnlyCalibration.Default.LowAcceleration;
            Robot.RotationSpeed = ReadOnlyCalibration.Default.RotationSpeed;
            if (!Robot.UnsafeGoInLocal(new Point3d(firstPose.XYZ.X, firstPose.XYZ.Y, firstPose.XYZ.Z + ReadOnlyCalibration.ToolSensor.DistanceAboveToStart), new Point3d(firstPose.UVW.U, firstPose.UVW.V, firstPose.UVW.W)))
            {
              throw new RobotException("Failed to reach first sample position");
            }

            // send it off
            throw;
          }
        }

        // Lights are restored when they were on at the start or when configuration forces them on.
        if (lightsOn || ReadOnlyCalibration.ToolSensor.ForceEnclosureLightsOnAfterMeasurement)
        {
          _Log.Info("Turning off enclosure lights after measurements");
          _GpioManager.SetLights(GpioManager.MicrocontrollerDeviceName, true, _Provider);
        }

        // make offset usable by the other orchestrations as we don't have access to their configured Tool definitions
        var defineToolSuccess = Robot.DefineTool(ReadOnlyCalibration.Default.MeasuredToolNumber, Offset, new PointUVW(ReadOnlyCalibration.Default.URotation, 0d, 0d));
        if (!defineToolSuccess)
        {
          throw new Exception("Failed to adjust the Tool to the new tip offset measurements!");
        }
        _Log.Info($"Calibration successfully completed, new tip offset of tool X:{Offset.X} Y:{Offset.Y} Z:{Offset.Z}");
        if (_Provider.Robot.CurrentTool(true).ToolType == ToolType.AmbientDualTip)
        {
          _Log.Info($"Second-tip pulldown tip ToolTip offset is: X:{SecondTipOffset.X} Y:{SecondTipOffset.Y} Z:{SecondTipOffset.Z}");
        }

        // reset to safe speeds for other orchestrations
        Robot.Speed = ReadOnlyCalibration.Default.Speed;
        Robot.Acceleration = ReadOnlyCalibration.Default.Acceleration;
        Robot.RotationSpeed = ReadOnlyCalibration.Default.RotationSpeed;

        // return to first position and get final tip location
        if (!Robot.UnsafeGoInLocal(FirstPoseWorldPosition.XYZ, new Point3d(FirstPoseWorldPosition.UVW.U, FirstPoseWorldPosition.UVW.V, FirstPoseWorldPosition.UVW.W), 0))
        {
          throw new RobotException("Failed to return to first calibration position");
        }

        try
        {
          // Read before the tool switch, so WorldPosition is the flange pose.
          // WorldToolTipPosition, read after SetTool in the same frame, is the tip pose.
          WorldPosition = Robot.GetFullPositionAsSixAxisPoint(0);

          // need to re-apply tip because we unset/reset the tool to 0 to conclude the process and "fix the world"
          Robot.SetTool(ReadOnlyCalibration.Default.MeasuredToolNumber);

          // pose in world of the tool-tip
          WorldToolTipPosition = Robot.GetFullPositionAsSixAxisPoint(0);

          // pose in 3D-Printer-World
          StageLocalToolTipPosition = Robot.GetFullPositionAsSixAxisPoint(1);

          _Log.Info($"World tip position: {WorldToolTipPosition}");

          _Log.Info($"WithinStage tip position: {StageLocalToolTipPosition}");
        }
        finally
        {
          // note: its our job to manage tool 0 as the world space, nobody else's
          Robot.SetTool(0);
        }

        // move a little bit away for tool swapping
        Robot.Speed = ReadOnlyCalibration.Default.HighSpeed;
        Robot.Acceleration = ReadOnlyCalibration.Default.HighAcceleration;
        Robot.RotationSpeed = ReadOnlyCalibration.Default.RotationSpeed;
        // The lift-off path depends on the machine series. An unlisted series throws
        // NotImplementedException, which faults the run even though the offsets are already stored
        // and defined.
        switch (_Provider.ModelSeries)
        {
          case ModelSeries.Series200:
            // lift to whichever is lower of the safety height and the start height above the sensor
            var currentPosition = Robot.GetFullPositionAsSixAxisPoint(1);
            // Worked example: a safety Z of 300 and a start height of 250 give a maxZ of 250. An
            // arm at Z 240 moves up to 250; an arm at 260 stays where it is.
            var maxZ = Math.Min(Robot.GetSafety().XYZ.Z, firstPose.XYZ.Z + ReadOnlyCalibration.ToolSensor.DistanceAboveToStart);
            // Only raises the arm. If it is already at or above maxZ, no move is made.
            if (currentPosition.XYZ.Z < maxZ)
              if (!Robot.UnsafeGoInLocal(new Point3d(firstPose.XYZ.X, firstPose.XYZ.Y, maxZ), new Point3d(firstPose.UVW.U, firstPose.UVW.V, firstPose.UVW.W)))
              {
                throw new RobotException("Failed to reach first sample position");
              }
            break;
          case ModelSeries.Series400:
          case ModelSeries.Series500:
            // a) move up by the start distance
            if (!Robot.LinearRelativeMoveInLocal(1, 0d, 0d, ReadOnlyCalibration.ToolSensor.DistanceAboveToStart, 0d, 0d, 0d, 0d, 0d, 0d))
            {
              throw new RobotException("Failed to reach first sample position");
            }
            // b) go to the start position above the first sampling point
            if (!Robot.UnsafeGoInLocal(new Point3d(firstPose.XYZ.X, firstPose.XYZ.Y, firstPose.XYZ.Z + ReadOnlyCalibration.ToolSensor.DistanceAboveToStart), new Point3d(firstPose.UVW.U, firstPose.UVW.V, firstPose.UVW.W)))
            {
              throw new RobotException("Failed to reach first sample position");
            }
            break;
          default:
            throw new NotImplementedException($"model series not implemented: {_Provider.ModelSeries}");
        }

        if (_Retract)
        {
          // The sign of the configured distance is dropped. For example, -20 becomes 20, and with
          // an outside vector of (0, 1, 0) the arm moves 20 along Y. A zero distance skips the
          // move.
          var distanceAwayAtEndIsPositive = Math.Abs(ReadOnlyCalibration.ToolSensor.DistanceAwayAtEnd);
          if (distanceAwayAtEndIsPositive > 0)
          {
            var awayAtEnd = _Provider.VisionTipDetector.DistanceOutsideVector * distanceAwayAtEndIsPositive;
            if (!Robot.LinearRelativeMoveInLocal(1, awayAtEnd.X, awayAtEnd.Y, awayAtEnd.Z, 0d, 0, 0, 0, 0, 0))
            {
              throw new RobotException("Failed to move away from the tool sensor");
            }
          }

          // A failed move to the MoveToSafety position is only logged as a warning and does not
          // fault the run.
          if (!Robot.MoveToSafety(shouldPowerDown: true))
          {
            _Log.Warn("Failed to move to safety position after tool measurement; manually inspect robot arm position!");
          }
        }

        _Log.Info("Finished MeasureToolOrchestration.Execute()");
        Robot.StepDescription = "Finished MeasureToolOrchestration.Execute()";
      }
      catch (Exception ex)
      {
        // Every failure above ends here. Status becomes Faulted, the error goes out through
        // FireOnExceptionThrown, and the early return skips setting Finished.
        Status = OrchestratalStatus.Faulted;
        _Log.Warn($"MeasureToolOrchestration failed: {ex}");
        // Failures from .Result or .Wait on the sensor tasks arrive as AggregateException, so
        // their inner messages are joined with "; " into one error text.
        if (ex is AggregateException aggregate)
        {
          FireOnExceptionThrown(new OrchestrationException(this, string.Join("; ", aggregate.InnerExceptions.Select(e => e.Message))));
        }
        else
        {
          FireOnExceptionThrown(new OrchestrationException(this, ex.Message));
        }
        return;
      }
      finally
      {
        // should be somewhat redundant, but make sure these are off because a script could alter state between orchestrations
        _ToolSensor.LightsPowerOff();
        _ToolSensor.CameraPowerOff();
        // The saved state is restored only when the robot is still in Calibration or Unknown. Any
        // other state set in the meantime is left in place.
        if (Robot.PrintState == PrintStates.Calibration || Robot.PrintState == PrintStates.Unknown)
        {
          Robot.PrintState = printState;
        }
      }

      Status = OrchestratalStatus.Finished;
    }

    /// <summary>
    /// Rotates the second tip to the printing orientation, measures it again and derives the second tip offset
    /// relative to the first tip's world position, then rotates back.
    /// </summary>
    /// <param name="skipTransformStart">Raise the measurement by the short tool offset</param>
    /// <param name="toolOffset">Second tip offset from the first measurement</param>
    /// <param name="printingRotation">Degrees of the U axis while printing with the second tip</param>
    /// <returns>The corrected second tip offset</returns>
    CALBETOR.Core.Geometry.Point3d AdjustToolOffsetForSecondPass(bool skipTransformStart, CALBETOR.Core.Geometry.Point3d toolOffset, double printingRotation)
    {
      // The measured tool is defined with the first-pass offset before the relative U rotation, so
      // the rotation is expressed for the tool point that toolOffset describes rather than for
      // tool 0.
      try
      {
        Robot.DefineTool(ReadOnlyCalibration.Default.MeasuredToolNumber, toolOffset, ReadOnlyCalibration.AmbientDualTip.SecondTipToolOrientation);
        Robot.SetTool(ReadOnlyCalibration.Default.MeasuredToolNumber);
        var currentPose = Robot.GetFullPositionAsSixAxisPoint(1);
        // Worked example: a printing rotation of 90 with the arm at U 30 gives a relative turn of
        // +60. The same 60 is undone with -rotation at the end.
        double rotation = printingRotation - currentPose.UVW.U;
        Robot.LinearRelativeMoveInLocal(1, 0d, 0d, 0d, rotation, 0d, 0d, 0d, 0d, 0d);
        Robot.WaitForStop();
        Robot.SetTool(0);

        // Centering starts from wherever the rotation left the tip. MeasureAtCurrentPose records
        // the current pose as the sampling point and does not move to a stored pose.
        MeasureAtCurrentPose(skipTransformStart);

        var measuredPose = Robot.GetFullPositionAsSixAxisPoint(0);
        // This is the same derivation as the second-tip branch of Measure. The world vector from
        // the centered flange to the first tip is expressed in the measured pose's orientation to
        // give the tool offset.
        var tipDelta = ToolTipOffsetCalculator.TipPositionWorld(FirstPoseWorldPosition, Offset) - measuredPose.XYZ;
        var adjustedOffset = ToolTipOffsetCalculator.InvertPoseTransform(measuredPose.UVW, tipDelta);

        // rotate back to where the second pass started
        Robot.SetTool(ReadOnlyCalibration.Default.MeasuredToolNumber);
        // The measured tool is active again so that the reverse turn matches the forward one. Tool
        // 0 is then set both here and in finally.
        Robot.LinearRelativeMoveInLocal(1, 0d, 0d, 0d, -rotation, 0d, 0d, 0d, 0d, 0d);
        Robot.SetTool(0);
        return adjustedOffset;
      }
      finally
      {
        // note: its our job to manage tool 0 as the world space, nobody else's
        Robot.SetTool(0);
      }
    }

    /// <summary>
    /// Measures the tool in the tool sensor at the current pose of the arm.
    /// </summary>
    void MeasureAtCurrentPose(bool skipTransformStart)
    {
      // AmbientDualTip maps to FirstSecondTip and every other tool to First. Both are orientations
      // whose Z target is the image center, so no reference measurement is needed and null is
      // passed.
      var toolType = _Provider.Robot.CurrentTool(true).ToolType;
      var orientation = toolType == ToolType.AmbientDualTip ? ToolSensorOrientation.FirstSecondTip : ToolSensorOrientation.First;
      var samplingPoint = new ToolSensorSamplingPoint()
      {
        Orientation = orientation,
        ToolType = toolType,
        Pose = Robot.GetFullPositionAsSixAxisPoint(0),
      };
      MeasureSamplingPoint(samplingPoint, skipTransformStart, null, false);
    }

    /// <summary>
    /// Measures the tool tip offset from the given sampling points and returns it together with
    /// the arm pose at the first sampling point.
    /// </summary>
    (CALBETOR.Core.Geometry.Point3d, SixAxisPoint) Measure(ToolSensorSamplingPoint[] sampleSet, bool isSecondTip, bool skipTransformStart, bool calculateSecondPointError)
    {
      // The first sampling point is centered with a move to its pose, and no reference is given
      // because the start orientations aim Z at the image center.
      var startOrientation = isSecondTip ? ToolSensorOrientation.FirstSecondTip : ToolSensorOrientation.First;
      MeasureSamplingPoint(sampleSet.First(x => x.Orientation == startOrientation), skipTransformStart, null, true);

      // The plain read is used when it is measurable. Otherwise the read with true must be
      // measurable, or the run aborts.
      var firstMeasurement = _ToolSensor.GetPositionAsync(false).Result;
      if (!firstMeasurement.IsMeasurable)
      {
        firstMeasurement = _ToolSensor.GetPositionAsync(true).Result;
        if (!firstMeasurement.IsMeasurable)
        {
          throw new Exception("Tool is not measurable at the first sampling point");
        }
      }

      var firstTipFirstPose = Robot.GetFullPositionAsSixAxisPoint(0);
      _Log.Info($"Meazuring at{firstTipFirstPose.XYZ.X},{firstTipFirstPose.XYZ.Y},{firstTipFirstPose.XYZ.Z}");

      // When calculateSecondPointError is set, the offset comes from several sampling points
      // chosen by arm type. Otherwise it comes from this single centered pose.
      if (calculateSecondPointError)
      {
        switch (_Provider.Robot.EnvironmentManipulationType)
        {
          case RobotEnvironmentManipulationType.SixAxisArm:
            return MeasureSixAxis(sampleSet, isSecondTip, skipTransformStart, firstMeasurement, firstTipFirstPose);
          case RobotEnvironmentManipulationType.FourAxisArm:
            return MeasureFourAxis(sampleSet, isSecondTip, skipTransformStart, firstMeasurement);
          default:
            throw new NotImplementedException($"Arm type is not implemented: {_Provider.Robot.EnvironmentManipulationType}");
        }
      }

      // Second tip: the offset is the vector from this centered flange pose to the first tip's
      // world position, rotated into the flange's orientation. It depends on Offset and
      // FirstPoseWorldPosition being set first.
      if (isSecondTip)
      {
        var firstTipWorld = ToolTipOffsetCalculator.TipPositionWorld(FirstPoseWorldPosition, Offset);
        _Log.Info($"First tip world position: {firstTipWorld}");
        _Log.Info($"Second tip measured pose: {firstTipFirstPose}");
        var tipDelta = firstTipWorld - firstTipFirstPose.XYZ;
        _Log.Info($"Tip delta: {tipDelta}");
        var secondTipOffset = ToolTipOffsetCalculator.InvertPoseTransform(firstTipFirstPose.UVW, tipDelta);
        _Log.Info($"Second tip offset: {secondTipOffset}");
        return (secondTipOffset, firstTipFirstPose);
      }

      WorldPosition = Robot.GetFullPositionAsSixAxisPoint(0);
      _Log.Info($"WorldPosition: {WorldPosition}");
      // The tip-to-stage calibration holds a reference arm pose and the tip offset that was valid
      // at that pose. The new offset is that tip offset corrected by how far the arm now sits from
      // the reference pose.
      var wpTipt = ReadOnlyCalibration.TipToStageOffset.WorldPosition;
      _Log.Info($"WorldPos: {wpTipt}");
      // the important part of the math:
      Point3d relativeMove = WorldPosition.XYZ - wpTipt.XYZ;
      _Log.Info($"relativeMove: {relativeMove.X}, {relativeMove.Y} , {relativeMove.Z}");
      Vector<double> relativeMoveMat = Vector<double>.Build.Dense(new double[] {
                relativeMove.X,
                relativeMove.Y,
                relativeMove.Z});

      // The XY difference is rotated by minus the arm's U angle into the tool's frame. Worked
      // example: with U at 90, relativeMove (1, 0, 2) becomes about (0, -1, 2).
      var rrr = Matrix3D.RotationAroundZAxis(-Angle.FromDegrees(WorldPosition.UVW.U)) * relativeMoveMat;
      _Log.Info($"r3r3: {rrr[0]}, {rrr[1]}, {rrr[2]}");
      var camX = ReadOnlyCalibration.TipToStageOffset.TipOffset;
      _Log.Info($"camX: {camX}");

      // The arm types differ only in the signs used for the rotated Y and for the Z difference.
      // The X correction is camX.X minus the rotated X for both. Continuing the example, a
      // six-axis arm gets Y camX.Y - 1 and Z camX.Z + 2.
      switch (_Provider.Robot.EnvironmentManipulationType)
      {
        case RobotEnvironmentManipulationType.SixAxisArm:
          return (new Point3d(
                   camX.X - rrr[0],
                   camX.Y + rrr[1],
                   (double)(camX.Z + relativeMove.Z)), firstTipFirstPose);
        case RobotEnvironmentManipulationType.FourAxisArm:
          return (new Point3d(
                   camX.X - rrr[0],
                   camX.Y - rrr[1],
                   (double)(camX.Z - relativeMove.Z)), firstTipFirstPose);
        default:
          throw new NotImplementedException($"Arm type is not implemented: {_Provider.Robot.EnvironmentManipulationType}");
      }
    }

    /// <summary>
    /// Four axis arms: measures the tool from two opposite orientations and takes half of the difference.
    /// </summary>
    (CALBETOR.Core.Geometry.Point3d, SixAxisPoint) MeasureFourAxis(ToolSensorSamplingPoint[] sampleSet, bool isSecondTip, bool skipTransformStart, DualCameraToolTipPosition firstMeasurement)
    {
      // The frame-0 pose at the already centered first point is returned as the pose part of the
      // result, whatever branch follows.
      var firstTipFirstPose = Robot.GetFullPositionAsSixAxisPoint(0);
      // The sampling set must contain a FirstSecondTip entry. Otherwise First throws
      // InvalidOperationException, even for a first tip.
      var trueFirstPosition = sampleSet.First(x => x.Orientation == ToolSensorOrientation.FirstSecondTip);
      var toolType = (_Provider.Robot.CurrentTool(true) ?? throw new InvalidOperationException("Can't execute measurement with a null tool selected.")).ToolType;

      // The large-capacity tool is measured on two needles at the First and Second orientations.
      // Its offset is half the difference of the two centered flange positions after undoing the U
      // rotation.
      if (toolType == ToolType.AmbientLargeCapacity)
      {
        if (!Robot.GoInLocal(new Point3d(trueFirstPosition.Pose.XYZ.X, trueFirstPosition.Pose.XYZ.Y, trueFirstPosition.Pose.XYZ.Z + ReadOnlyCalibration.ToolSensor.DistanceAboveToStart), new Point3d(trueFirstPosition.Pose.UVW.U, 0f, 0f)))
        {
          throw new RobotException("Failed to reach first sample position");
        }

        var firstEdgeSample = sampleSet.First(x => x.Orientation == ToolSensorOrientation.First);
        // The approximate tip offset is installed so that SetAbsoluteOrientation turns the tool
        // about the approximate tip rather than the flange. Tool 0 is set again right after in
        // finally.
        Robot.DefineTool(ReadOnlyCalibration.Default.MeasuredToolNumber,
          ReadOnlyCalibration.LargeCapacity.ApproximateTipOffset,
          new PointUVW(0f, 0f, 0f));
        try
        {
          Robot.SetTool(ReadOnlyCalibration.Default.MeasuredToolNumber);
          Robot.SetAbsoluteOrientation(firstEdgeSample.Pose.UVW.U, firstEdgeSample.Pose.UVW.V, firstEdgeSample.Pose.UVW.W);
          Robot.WaitForStop();
        }
        finally
        {
          Robot.SetTool(0);
        }

        var needleAMeasurement = new ToolSensorSamplingPoint()
        {
          ToolType = toolType,
          Orientation = ToolSensorOrientation.First,
          Offset = Point3d.Zero,
          Pose = firstEdgeSample.Pose,
        };
        // Needle A is centered with a move to its stored pose and no reference, since the First
        // orientation aims Z at the image center.
        MeasureSamplingPoint(needleAMeasurement, skipTransformStart, null, true);

        // This centered reading becomes the reference for needle B.
        var uAxisMeasurement = _ToolSensor.GetPositionAsync(false).Result;
        if (!uAxisMeasurement.IsMeasurable)
        {
          uAxisMeasurement = _ToolSensor.GetPositionAsync(true).Result;
          if (!uAxisMeasurement.IsMeasurable)
          {
            throw new Exception($"Could not detect the unviversal joint! [horizontal_not_right]");
          }
        }
        var firstEdgePose = Robot.GetFullPositionAsSixAxisPoint(0);
        _Log.Info("measured X is actually =>" + $"{firstEdgePose.XYZ.X}," + $"{firstEdgePose.XYZ.Y}," + $"{firstEdgePose.XYZ.Z}");

        var secondEdgeSample = sampleSet.First(x => x.Orientation == ToolSensorOrientation.Second);
        Robot.DefineTool(ReadOnlyCalibration.Default.MeasuredToolNumber,
          ReadOnlyCalibration.LargeCapacity.ApproximateTipOffset,
          new PointUVW(0f, 0f, 0f));
        try
        {
          Robot.SetTool(ReadOnlyCalibration.Default.MeasuredToolNumber);
          Robot.SetAbsoluteOrientation(secondEdgeSample.Pose.UVW.U, secondEdgeSample.Pose.UVW.V, secondEdgeSample.Pose.UVW.W);
          Robot.WaitForStop();
        }
        finally
        {
          // note: its our job to manage tool 0 as the world space, nobody else's
          Robot.SetTool(0);
        }

        var needleBMeasurement = new ToolSensorSamplingPoint()
        {
          ToolType = toolType,
          Orientation = ToolSensorOrientation.Second,
          Offset = Point3d.Zero,
          Pose = secondEdgeSample.Pose,
        };
        // Needle B is centered as the Second orientation with needle A's reading as reference. For
        // a four-axis arm, CorrectTowardCenter ignores the reference and aims at the image center.
        MeasureSamplingPoint(needleBMeasurement, skipTransformStart, uAxisMeasurement, true);

        var measuredAState = Robot.GetFullPositionAsSixAxisPoint(0);
        _Log.Info("and uay =>" + $"{measuredAState.XYZ.X}," + $"{measuredAState.XYZ.Y}," + $"{measuredAState.XYZ.Z}");

        if (!Robot.MoveInLocal(new Point3d(secondEdgeSample.Pose.XYZ.X, secondEdgeSample.Pose.XYZ.Y, secondEdgeSample.Pose.XYZ.Z + ReadOnlyCalibration.ToolSensor.DistanceAboveToStart), secondEdgeSample.Pose.UVW.ToPoint3d()))
        {
          throw new RobotException("Failed to move back above the tool sensor");
        }

        Robot.DefineTool(ReadOnlyCalibration.Default.MeasuredToolNumber,
          ReadOnlyCalibration.LargeCapacity.ApproximateTipOffset,
          new PointUVW(0f, 0f, 0f));
        try
        {
          Robot.SetTool(ReadOnlyCalibration.Default.MeasuredToolNumber);
          Robot.SetAbsoluteOrientation(trueFirstPosition.Pose.UVW.U, trueFirstPosition.Pose.UVW.V, trueFirstPosition.Pose.UVW.W);
          Robot.WaitForStop();
        }
        finally
        {
          Robot.SetTool(0);
        }

        // Both centered positions are rotated by minus needle B's U angle, and their halved
        // difference is the offset. Worked example: rotated XY of (10, 0) and (6, 0) give (2, 0,
        // 0). Z is always 0 on this path.
        var absoluteMove = -1f * measuredAState.UVW.U;
        var relativeA = new MathNet.Spatial.Euclidean.Point3D(
          (double)firstEdgePose.XYZ.X,
          (double)firstEdgePose.XYZ.Y,
          0).Rotate(
           MathNet.Spatial.Euclidean.UnitVector3D.ZAxis,
           MathNet.Spatial.Units.Angle.FromDegrees((double)absoluteMove));

        var relativeB = new MathNet.Spatial.Euclidean.Point3D(
          (double)measuredAState.XYZ.X,
          (double)measuredAState.XYZ.Y,
          0).Rotate(
          MathNet.Spatial.Euclidean.UnitVector3D.ZAxis,
          MathNet.Spatial.Units.Angle.FromDegrees((double)absoluteMove));

        var diff = (relativeA - relativeB) / 2.0; // (cancel out the move distance)

        var mbb = new CALBETOR.Core.Geometry.Point3d(
          diff.X,
          diff.Y,
          diff.Z);

        _Log.Info($"Downcasted difference calculated 1 to 1! =>{mbb}");

        return (mbb, firstTipFirstPose);
      }

      // Frame-1 pose at the centered first sampling point, which is half of the difference taken
      // at the end.
      var startPose = Robot.GetFullPositionAsSixAxisPoint(1);
      _Log.Info("and uay =>" + $"{startPose.XYZ.X}," + $"{startPose.XYZ.Y}," + $"{startPose.XYZ.Z}");
      if (!Robot.GoInLocal(new Point3d(trueFirstPosition.Pose.XYZ.X, trueFirstPosition.Pose.XYZ.Y, trueFirstPosition.Pose.XYZ.Z + ReadOnlyCalibration.ToolSensor.DistanceAboveToStart), new Point3d(trueFirstPosition.Pose.UVW.U, 0f, 0f)))
      {
        throw new RobotException("Failed to reach first sample position");
      }
      // The tool is turned half a revolution from the first pose's U, so the tip offset appears
      // mirrored between the two centered poses.
      Robot.SetAbsoluteOrientation(trueFirstPosition.Pose.UVW.U + -180f, 0, 0);

      // we put the 180 offset to give "air" to lightsensor in case of bent tip
      var refAxisOffset = Point3d.Zero;
      switch (toolType)
      {
        case ToolType.AmbientRingLight365:
        case ToolType.AmbientRingLight405:
        case ToolType.HeatingRingLight365:
        case ToolType.HeatingRingLight405:
          refAxisOffset = new Point3d(0f, 59f, 0f);
          break;
        default:
          refAxisOffset = new Point3d(0f, 15f, 0f);
          break;
      }
      var rotatedSample = new ToolSensorSamplingPoint()
      {
        Orientation = ToolSensorOrientation.Second,
        Pose = new SixAxisPoint(trueFirstPosition.Pose.XYZ, new PointUVW(trueFirstPosition.Pose.UVW.U + -180f, 0f, 0f)),
        Offset = refAxisOffset,
      };
      // The first centered reading is passed as the reference for the Second orientation.
      MeasureSamplingPoint(rotatedSample, skipTransformStart, firstMeasurement, true);

      var rotatedPose = Robot.GetFullPositionAsSixAxisPoint(1);
      _Log.Info("uay  u ->>>" + $"{rotatedPose.XYZ.X}," + $"{rotatedPose.XYZ.Y}," + $"{rotatedPose.XYZ.Z}");

      if (!Robot.MoveInLocal(new Point3d(trueFirstPosition.Pose.XYZ.X, trueFirstPosition.Pose.XYZ.Y, trueFirstPosition.Pose.XYZ.Z + ReadOnlyCalibration.ToolSensor.DistanceAboveToStart), new Point3d(trueFirstPosition.Pose.UVW.U + -180f, 0f, 0f)))
      {
        throw new RobotException("Failed to move back above the tool sensor");
      }
      // The arm is lifted back above the sensor and U is restored before returning, so the
      // caller's next move starts from the unrotated orientation.
      Robot.SetAbsoluteOrientation(trueFirstPosition.Pose.UVW.U, 0, 0);

      // Half the difference of the two stage poses gives the offset. Both poses are read from frame 1.
      var diffab = rotatedPose - startPose;
      _Log.Info($"Downcasted difference calculated 1 to 1! =>{diffab}");

      return (new Point3d(diffab.XYZ.X / 2d, diffab.XYZ.Y / 2d, diffab.XYZ.Z / 2d), firstTipFirstPose);
    }

    /// <summary>
    /// Six axis arms: measures the tool at the second and third sampling points and lets the
    /// <see cref="ToolTipOffsetCalculator"/> derive the offset from all three poses.
    /// </summary>
    (CALBETOR.Core.Geometry.Point3d, SixAxisPoint) MeasureSixAxis(ToolSensorSamplingPoint[] sampleSet, bool isSecondTip, bool skipTransformStart, DualCameraToolTipPosition firstMeasurement, SixAxisPoint firstTipFirstPose)
    {
      // The calculator receives three frame-0 flange poses, each centered on the same sensor spot,
      // in the order first, second, third.
      var calculator = new ToolTipOffsetCalculator();
      calculator.AddPose(firstTipFirstPose);

      var secondOrientation = isSecondTip ? ToolSensorOrientation.SecondSecondTip : ToolSensorOrientation.Second;
      // firstMeasurement is passed because CorrectTowardCenter throws for the Second orientations
      // without a reference. There it serves as the target for the Y camera's vertical pixel.
      MeasureSamplingPoint(sampleSet.First(x => x.Orientation == secondOrientation), skipTransformStart, firstMeasurement, true);
      _ = _ToolSensor.GetPositionAsync(false).Result;
      var secondPose = Robot.GetFullPositionAsSixAxisPoint(0);
      _Log.Info($"Second sampling position: {secondPose.XYZ.X},{secondPose.XYZ.Y},{secondPose.XYZ.Z}");
      calculator.AddPose(secondPose);

      var thirdOrientation = isSecondTip ? ToolSensorOrientation.ThirdSecondTip : ToolSensorOrientation.Third;
      MeasureSamplingPoint(sampleSet.First(x => x.Orientation == thirdOrientation), skipTransformStart, firstMeasurement, true);
      _ = _ToolSensor.GetPositionAsync(false).Result;
      var thirdPose = Robot.GetFullPositionAsSixAxisPoint(0);
      _Log.Info($"Third sampling position: {thirdPose.XYZ.X},{thirdPose.XYZ.Y},{thirdPose.XYZ.Z}");
      calculator.AddPose(thirdPose);

      // The fit error is only logged. A large error does not reject the offset.
      var offset = calculator.Offset(_Provider.Robot.EnvironmentManipulationType);
      var error = calculator.Error(_Provider.Robot.EnvironmentManipulationType);
      _Log.Info($"Calculated tool offset: {offset}; error: {error}");

      // The offset is returned as a point built from the calculator's first three components,
      // paired with the first centered pose.
      return (new CALBETOR.Core.Geometry.Point3d(offset[0], offset[1], offset[2]), firstTipFirstPose);
    }

    /// <summary>
    /// Moves to the sampling point (optionally) and centers the tool in the tool sensor in up to four correction steps.
    /// </summary>
    void MeasureSamplingPoint(ToolSensorSamplingPoint samplingPoint, bool skipTransformStart, DualCameraToolTipPosition? referenceMeasurement, bool moveToPose)
    {
      // A sampling point's Offset, when present, shifts the target position. For example,
      // MeasureFourAxis uses it to move the rotated pose sideways.
      var pose = samplingPoint.Pose;
      if (samplingPoint.Offset != null)
      {
        pose.XYZ += samplingPoint.Offset;
      }

      var sampleName = Enum.GetName(typeof(ToolSensorOrientation), samplingPoint.Orientation);
      _Log.Info($"Measuring at sampling point {sampleName}.");
      Robot.StepDescription = "Measuring tool position in the tool sensor...";

      // Normal speeds apply for the move to the pose. CorrectTowardCenter switches to low speed
      // for its own corrections.
      Robot.Speed = ReadOnlyCalibration.Default.Speed;
      Robot.Acceleration = ReadOnlyCalibration.Default.Acceleration;
      Robot.RotationAcceleration = ReadOnlyCalibration.Default.RotationAcceleration;
      Robot.RotationSpeed = ReadOnlyCalibration.Default.RotationSpeed;

      if (moveToPose)
      {
        // The short-tool case adds ShortToolOffset to Z, matching the height at which Execute
        // found the tip in both cameras.
        if (!Robot.UnsafeGoInLocal(
          new Point3d(
            (double)pose.XYZ.X,
            (double)pose.XYZ.Y,
            pose.XYZ.Z + (skipTransformStart ? ReadOnlyCalibration.ToolSensor.ShortToolOffset : 0d)),
          new Point3d(
            pose.UVW.U,
            pose.UVW.V,
            pose.UVW.W)))
        {
          throw new RobotException($"Failed to reach tool sensor position for sampling point {sampleName}.");
        }
      }

      // Every call starts from the default pixels-per-millimeter scale on both camera axes.
      // CorrectTowardCenter may refine it from observed movement.
      var pixelsPerMillimeter = new DualCameraPixelsPerMillimeter()
      {
        CameraX = new Point3d(ReadOnlyCalibration.ToolSensor.DefaultPixelsPerMillimeter, ReadOnlyCalibration.ToolSensor.DefaultPixelsPerMillimeter, ReadOnlyCalibration.ToolSensor.DefaultPixelsPerMillimeter),
        CameraY = new Point3d(ReadOnlyCalibration.ToolSensor.DefaultPixelsPerMillimeter, ReadOnlyCalibration.ToolSensor.DefaultPixelsPerMillimeter, ReadOnlyCalibration.ToolSensor.DefaultPixelsPerMillimeter),
      };

      // Up to four corrections. A round stops the sequence only by returning 0, which happens only
      // when every requested move was below MinimumCorrectiveDistance. Any positive pixel distance
      // left after a move runs another round.
      var remainingError = CorrectTowardCenter(samplingPoint, referenceMeasurement, pixelsPerMillimeter);
      _Log.Info($"{sampleName} remaining error after first correction: {remainingError}");
      if (remainingError > 0d)
      {
        remainingError = CorrectTowardCenter(samplingPoint, referenceMeasurement, pixelsPerMillimeter);
        _Log.Info($"{sampleName} remaining error after second correction: {remainingError}");
      }
      if (remainingError > 0d)
      {
        remainingError = CorrectTowardCenter(samplingPoint, referenceMeasurement, pixelsPerMillimeter);
        _Log.Info($"{sampleName} remaining error after third correction: {remainingError}");
      }
      if (remainingError > 0d)
      {
        remainingError = CorrectTowardCenter(samplingPoint, referenceMeasurement, pixelsPerMillimeter);
        _Log.Info($"{sampleName} remaining error after fourth correction: {remainingError}");
      }
    }

    /// <summary>
    /// Moves the tool towards the center of both cameras, refines the pixels per millimeter from the
    /// observed movement and returns the remaining distance from the target in pixels.
    /// </summary>
    double CorrectTowardCenter(ToolSensorSamplingPoint samplingPoint, DualCameraToolTipPosition? referenceMeasurement, DualCameraPixelsPerMillimeter pixelsPerMillimeter)
    {
      // Corrections run at low speed and acceleration, and these settings stay in effect after the
      // method returns.
      Robot.Speed = ReadOnlyCalibration.Default.LowSpeed;
      Robot.Acceleration = ReadOnlyCalibration.Default.LowAcceleration;
      Robot.RotationSpeed = ReadOnlyCalibration.Default.RotationSpeed;

      var sampleName = Enum.GetName(typeof(ToolSensorOrientation), samplingPoint.Orientation);

      // The plain read is used when measurable. Otherwise the read with true must be measurable,
      // or the run aborts.
      var before = _ToolSensor.GetPositionAsync(false).Result;
      if (!before.IsMeasurable)
      {
        before = _ToolSensor.GetPositionAsync(true).Result;
        if (!before.IsMeasurable)
        {
          throw new Exception($"Unexpected measurement absolutlu fail for ToolSensorOrientation.{sampleName} before correction");
        }
      }
      _Log.Info($"{sampleName}_suay_X__Pixy {before.XAxis}");
      _Log.Info($"{sampleName}_suay_Y__Pixy {before.YAxis}");

      // Worked example: a 640 by 480 region of interest puts the target at pixel (320, 240).
      var center = new MathNet.Spatial.Euclidean.Point2D(
        ReadOnlyCalibration.ToolSensor.ROIWidth / 2.0,
        ReadOnlyCalibration.ToolSensor.ROIHeight / 2.0);

      // Each camera's horizontal pixel error is converted to millimeters along one arm axis. The Y
      // camera is also compared with center.X. Worked example: a tip at x 300 with 20 pixels per
      // millimeter gives moveX = (320 - 300) / 20 = 1 mm.
      double moveX = (center.X - before.XAxis.X) / pixelsPerMillimeter.CameraX.X;
      double moveY = (center.X - before.YAxis.X) / pixelsPerMillimeter.CameraY.X;
      double moveZ;
      switch (Robot.Robot.EnvironmentManipulationType)
      {
        case RobotEnvironmentManipulationType.FourAxisArm:
          // Z follows the X camera's vertical pixel error, with the sign taken as the pixel minus
          // the center.
          moveZ = (before.XAxis.Y - center.Y) / pixelsPerMillimeter.CameraX.Y;
          break;
        case RobotEnvironmentManipulationType.SixAxisArm:
          switch (samplingPoint.Orientation)
          {
            case ToolSensorOrientation.First:
            case ToolSensorOrientation.FirstSecondTip:
            case ToolSensorOrientation.Third:
            case ToolSensorOrientation.ThirdSecondTip:
              moveZ = (before.XAxis.Y - center.Y) / pixelsPerMillimeter.CameraX.Y;
              break;
            case ToolSensorOrientation.Second:
            case ToolSensorOrientation.SecondSecondTip:
              if (!referenceMeasurement.HasValue)
              {
                throw new InvalidOperationException("A reference measurement is required for the second orientation.");
              }
              // For the Second orientations, the Z target is the reference measurement's vertical
              // pixel in the Y camera, not the image center.
              moveZ = (before.YAxis.Y - referenceMeasurement.Value.YAxis.Y) / pixelsPerMillimeter.CameraY.Y;
              break;
            default:
              throw new Exception($"Unsupported tool sensor orientation: {sampleName}");
          }
          break;
        default:
          throw new Exception($"Unsupported arm type: {Robot.Robot.EnvironmentManipulationType}");
      }

      // Any single correction beyond MaximumCorrectiveDistance aborts the measurement instead of
      // moving.
      if (Math.Abs(moveX) > ReadOnlyCalibration.ToolSensor.MaximumCorrectiveDistance)
      {
        throw new Exception($"X correction of {Math.Abs(moveX)}mm exceeds the maximum corrective distance");
      }
      if (Math.Abs(moveY) > ReadOnlyCalibration.ToolSensor.MaximumCorrectiveDistance)
      {
        throw new Exception($"Y correction of {Math.Abs(moveY)}mm exceeds the maximum corrective distance");
      }
      if (Math.Abs(moveZ) > ReadOnlyCalibration.ToolSensor.MaximumCorrectiveDistance)
      {
        throw new Exception($"Z correction of {Math.Abs(moveZ)}mm exceeds the maximum corrective distance");
      }

      // Corrections below MinimumCorrectiveDistance are dropped per axis, so the arm does not make
      // tiny moves.
      if (Math.Abs(moveX) < ReadOnlyCalibration.ToolSensor.MinimumCorrectiveDistance)
      {
        moveX = 0d;
      }
      if (Math.Abs(moveY) < ReadOnlyCalibration.ToolSensor.MinimumCorrectiveDistance)
      {
        moveY = 0d;
      }
      if (Math.Abs(moveZ) < ReadOnlyCalibration.ToolSensor.MinimumCorrectiveDistance)
      {
        moveZ = 0d;
      }

      // All three corrections dropped means the tip counts as centered. Returning 0 ends the
      // repeat in MeasureSamplingPoint.
      if (Math.Abs(moveX) <= 0d && Math.Abs(moveY) <= 0d && Math.Abs(moveZ) <= 0d)
      {
        return 0d;
      }

      // Position before the move, used below to turn the actual distance moved into a measured
      // scale.
      var positionBefore = Robot.Position;
      Robot.StepDescription = "Centering the tool in the tool sensor...";
      switch (Robot.Robot.EnvironmentManipulationType)
      {
        case RobotEnvironmentManipulationType.SixAxisArm:
          _Log.Info($"{sampleName}: correcting by X {moveX}, Y {moveY}, Z {moveZ}");
          if (!Robot.LinearRelativeMoveInLocal(1, moveX, moveY, moveZ, 0d, 0d, 0d, 0d, 0d, 0d))
          {
            throw new RobotException($"Failed to correct for sampling point {sampleName}.");
          }
          break;
        case RobotEnvironmentManipulationType.FourAxisArm:
          // The four-axis arm moves with Y negated relative to the six-axis arm. The log shows the
          // value actually sent.
          _Log.Info($"{sampleName}: correcting by X {moveX}, Y {-moveY}, Z {moveZ}");
          if (!Robot.LinearRelativeMoveInLocal(1, moveX, -moveY, moveZ, 0d, 0d, 0d, 0d, 0d, 0d))
          {
            throw new RobotException($"Failed to correct for sampling point {sampleName}.");
          }
          break;
        default:
          throw new Exception($"Unsupported arm type: {Robot.Robot.EnvironmentManipulationType}");
      }
      Robot.WaitForStop();

      var after = _ToolSensor.GetPositionAsync(false).Result;
      if (!after.IsMeasurable)
      {
        after = _ToolSensor.GetPositionAsync(true).Result;
        if (!after.IsMeasurable)
        {
          throw new Exception($"Unexpected measurement absolutlu fail for ToolSensorOrientation.{sampleName} after correction");
        }
      }
      _Log.Info($"{sampleName}_suay_X__Pixy after correction {after.XAxis}");
      _Log.Info($"{sampleName}_suay_Y__Pixy after correction {after.YAxis}");

      var positionAfter = Robot.Position;
      // The scale is refined only for axes that moved. Worked example: 20 pixels over 0.8 mm gives
      // 25 pixels per millimeter, which is kept only if it lies within the configured minimum and
      // maximum. A zero actual move yields infinity or NaN, which fails the range check and is
      // discarded.
      if (moveX != 0d)
      {
        float movedX = positionAfter.X - positionBefore.X;
        var measuredX = Math.Abs((after.XAxis.X - before.XAxis.X) / movedX);
        if (measuredX >= ReadOnlyCalibration.ToolSensor.MinimumPixelsPerMillimeter && measuredX <= ReadOnlyCalibration.ToolSensor.MaximumPixelsPerMillimeter)
        {
          pixelsPerMillimeter.CameraX.X = (float)measuredX;
        }
        _Log.Info($"Requested X correction {moveX}mm, moved {movedX}mm");
        _Log.Info($"Measured {measuredX} pixels per millimeter, using {pixelsPerMillimeter.CameraX.X}");
      }
      if (moveY != 0d)
      {
        float movedY = positionAfter.Y - positionBefore.Y;
        var measuredY = Math.Abs((after.YAxis.X - before.YAxis.X) / movedY);
        if (measuredY >= ReadOnlyCalibration.ToolSensor.MinimumPixelsPerMillimeter && measuredY <= ReadOnlyCalibration.ToolSensor.MaximumPixelsPerMillimeter)
        {
          pixelsPerMillimeter.CameraY.X = (float)measuredY;
        }
        switch (Robot.Robot.EnvironmentManipulationType)
        {
          case RobotEnvironmentManipulationType.SixAxisArm:
            _Log.Info($"Requested Y correction {moveY}mm, moved {movedY}mm");
            break;
          case RobotEnvironmentManipulationType.FourAxisArm:
            _Log.Info($"Requested Y correction {-moveY}mm, moved {movedY}mm");
            break;
          default:
            throw new Exception($"Unsupported arm type: {Robot.Robot.EnvironmentManipulationType}");
        }
        _Log.Info($"Measured {measuredY} pixels per millimeter, using {pixelsPerMillimeter.CameraY.X}");
      }
      if (moveZ != 0d)
      {
        // Z uses the same range-checked refinement. The pixel axis is the X camera's vertical
        // pixel, or the Y camera's vertical pixel for the Second orientations, matching how moveZ
        // was derived.
        float movedZ = positionAfter.Z - positionBefore.Z;
        _Log.Info($"Requested Z correction {moveZ}mm, moved {movedZ}mm");
        double measuredZ;
        switch (Robot.Robot.EnvironmentManipulationType)
        {
          case RobotEnvironmentManipulationType.FourAxisArm:
            measuredZ = Math.Abs((after.XAxis.Y - before.XAxis.Y) / movedZ);
            if (measuredZ >= ReadOnlyCalibration.ToolSensor.MinimumPixelsPerMillimeter && measuredZ <= ReadOnlyCalibration.ToolSensor.MaximumPixelsPerMillimeter)
            {
              pixelsPerMillimeter.CameraX.Y = (float)measuredZ;
            }
            _Log.Info($"Measured {measuredZ} pixels per millimeter, using {pixelsPerMillimeter.CameraX.Y}");
            break;
          case RobotEnvironmentManipulationType.SixAxisArm:
            if (samplingPoint.Orientation == ToolSensorOrientation.First ||
                samplingPoint.Orientation == ToolSensorOrientation.FirstSecondTip ||
                samplingPoint.Orientation == ToolSensorOrientation.Third ||
                samplingPoint.Orientation == ToolSensorOrientation.ThirdSecondTip)
            {
              measuredZ = Math.Abs((after.XAxis.Y - before.XAxis.Y) / movedZ);
              if (measuredZ >= ReadOnlyCalibration.ToolSensor.MinimumPixelsPerMillimeter && measuredZ <= ReadOnlyCalibration.ToolSensor.MaximumPixelsPerMillimeter)
              {
                pixelsPerMillimeter.CameraX.Y = (float)measuredZ;
              }
              _Log.Info($"Measured {measuredZ} pixels per millimeter, using {pixelsPerMillimeter.CameraX.Y}");
            }
            else if (samplingPoint.Orientation == ToolSensorOrientation.Second ||
                     samplingPoint.Orientation == ToolSensorOrientation.SecondSecondTip)
            {
              measuredZ = Math.Abs((after.YAxis.Y - before.YAxis.Y) / movedZ);
              if (measuredZ >= ReadOnlyCalibration.ToolSensor.MinimumPixelsPerMillimeter && measuredZ <= ReadOnlyCalibration.ToolSensor.MaximumPixelsPerMillimeter)
              {
                pixelsPerMillimeter.CameraY.Y = (float)measuredZ;
              }
              _Log.Info($"Measured {measuredZ} pixels per millimeter, using {pixelsPerMillimeter.CameraY.Y}");
            }
            else
            {
              throw new Exception($"Unsupported tool sensor orientation: {sampleName}");
            }
            break;
          default:
            throw new Exception($"Unsupported arm type: {Robot.Robot.EnvironmentManipulationType}");
        }
      }

      // The remaining error uses the same targets as the corrections. Full 2D distance is used
      // where a camera drives two axes, and horizontal distance only where it drives one.
      double remainingX, remainingY;
      switch (Robot.Robot.EnvironmentManipulationType)
      {
        case RobotEnvironmentManipulationType.FourAxisArm:
          remainingX = after.XAxis.DistanceTo(center);
          remainingY = after.YAxis.DistanceTo(center);
          break;
        case RobotEnvironmentManipulationType.SixAxisArm:
          switch (samplingPoint.Orientation)
          {
            case ToolSensorOrientation.First:
            case ToolSensorOrientation.FirstSecondTip:
            case ToolSensorOrientation.Third:
            case ToolSensorOrientation.ThirdSecondTip:
              remainingX = after.XAxis.DistanceTo(center);
              remainingY = Math.Abs(after.YAxis.X - center.X);
              break;
            case ToolSensorOrientation.Second:
            case ToolSensorOrientation.SecondSecondTip:
              if (!referenceMeasurement.HasValue)
              {
                throw new InvalidOperationException("A reference measurement is required for the second orientation.");
              }
              remainingX = Math.Abs(after.XAxis.X - center.X);
              remainingY = after.YAxis.DistanceTo(referenceMeasurement.Value.YAxis);
              break;
            default:
              throw new Exception($"Unsupported tool sensor orientation: {sampleName}");
          }
          break;
        default:
          throw new Exception($"Unsupported arm type: {Robot.Robot.EnvironmentManipulationType}");
      }

      // The larger of the two camera errors, in pixels, is returned. MeasureSamplingPoint treats
      // any positive value as a reason for another correction.
      return remainingX > remainingY ? remainingX : remainingY;
    }

    /// <summary>
    /// Only powers the sensor camera on. Execute waits for this task before LearnBackgroundAsync.
    /// </summary>
    async Task LearnAmbientBackgroundAsync()
    {
      await _ToolSensor.CameraPowerOnAsync();
    }

    /// <summary>
    /// Compares the sampling point's tool type with the mounted tool's. With no tool mounted the
    /// current value is null and no point matches.
    /// </summary>
    bool IsMatchingTool(ToolSensorSamplingPoint sampleSet)
    {
      var sampledTool = sampleSet.ToolType;
      var currentTool = _Provider.Robot.CurrentTool()?.ToolType;
      return sampledTool == currentTool;
    }
  }
}
