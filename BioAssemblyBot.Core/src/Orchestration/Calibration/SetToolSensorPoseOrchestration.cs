/*
 * Runs one step of aligning the tool to the sensor. It moves the current tool tip into view of a
 * two-camera tool sensor in one of six orientations, nudges the tip toward the centre of the
 * sensor's region of interest, and stores the resulting robot pose as a sampling point in the
 * writable calibration values. The constructor builds the requirement list that gates a run.
 * Execute then runs, in this order: the approach, background learning, the orientation move,
 * correction, saving, and a final return or pre-rotation move. CorrectPointIfItsWaytoofar turns
 * pixel offsets into millimetre moves. RobotCanReachWithToolBasedOnCalibrationVariables decides
 * both whether non-First orientations are allowed and whether the pre-rotation after a First run
 * is skipped.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.ToolSensor;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.Robots;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.ToolSensor;
using log4net;
using MathNet.Spatial.Euclidean;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.Orchestration.Calibration
{
    /// <summary>
    /// Each instance is bound to one orientation at construction and saves at most one sampling
    /// point per Execute call, keyed by the current tool type and that orientation.
    /// </summary>
    public sealed class SetToolSensorPoseOrchestration : PrintStateOrchestration
    {
        private readonly IPhysicalProvider physicalProvider;
        private readonly IGpioManager gpioManager;
        private readonly IEventSender eventSender;
        private readonly IDualCameraToolSensor toolSensor;
        /// <summary>
        /// Fixed for the instance. It selects the descent orientation, the array the point is saved
        /// into (the three second-tip orientations use the dual-tip array) and the move made after
        /// saving.
        /// </summary>
        private readonly ToolSensorOrientation orientation;
        private readonly ILog log = LogManager.GetLogger(typeof(SetDisplacementSensorTargetOrchestration));

        /// <summary>
        /// Only stores the dependencies and builds Requirements; nothing here moves the robot or
        /// touches the sensor. Null arguments are accepted at this point and reported through the
        /// requirement messages instead.
        /// </summary>
        public SetToolSensorPoseOrchestration(IRobotProvider robot, IPhysicalProvider physical, IGpioManager io, IEventSender eventSender, IDualCameraToolSensor toolSensor, ToolSensorOrientation orientation) :
             base(robot, "Adjust Tool Alignment Position")
        {
            physicalProvider = physical;
            gpioManager = io;
            this.eventSender = eventSender;
            this.toolSensor = toolSensor;
            this.orientation = orientation;
            // The current tool's type must appear in this array for the tool-type requirement
            // below to pass, so a tool type outside it blocks the run even when everything else is
            // ready.
            ToolType[] supportedToolTypes = new ToolType[]
                {
                    ToolType.Ambient,
                    ToolType.AmbientLargeCapacity,
                    ToolType.AmbientDualDispense,
                    ToolType.AmbientDualTip,
                    ToolType.AmbientPipette,
                    ToolType.AmbientPipette8Channel,
                    ToolType.AmbientSingleCell,
                    ToolType.Cooling,
                    ToolType.CoolingV2,
                    ToolType.Heating,
                    ToolType.HeatingV2,
                    ToolType.HeatingRingLight365,
                    ToolType.HeatingRingLight405,
                    ToolType.AmbientLightHead278,
                    ToolType.AmbientLightHead365,
                    ToolType.AmbientLightHead385,
                    ToolType.AmbientLightHead400,
                    ToolType.AmbientRingLight365,
                    ToolType.AmbientRingLight405,
                    ToolType.AmbientMechanicalDispense,
                    ToolType.AmbientMechanicalDispenseCustom,
                    ToolType.AmbientViproHead500,
                    ToolType.Probe,
                    ToolType.HeatingCooling,
                    ToolType.Voltron,
                    ToolType.AmbientPuredyneKitB
                };

            // Each check is a lambda, so fields and calibration values are read when the
            // requirement is evaluated, not while this list is built. The null checks appear ahead
            // of checks that dereference the same objects. The frame must be at least 640 by 480
            // pixels, and the ROI must be positive and fit inside the frame. The bays message, by
            // contrast, is composed here once, with null-conditional access so a missing
            // calibration does not throw during construction.
            List<OrchestrationValidation> validations = new List<OrchestrationValidation>()
            {
                // --- this orchestration ---
                new OrchestrationValidation(() => physicalProvider != null, Log_PhysicalCantBeNull),
                new OrchestrationValidation(() => gpioManager != null, Log_IoManagerCantBeNull),
                new OrchestrationValidation(() => this.eventSender != null, Log_EventSenderCantBeNull),
                new OrchestrationValidation(() => this.toolSensor != null, Log_ToolSensorCantBeNull),
                new OrchestrationValidation(() => ReadOnlyCalibration != null, Log_SETTINGS_CANT_BE_NULL),
                new OrchestrationValidation(() => ReadOnlyCalibration.ToolSensor.Enabled, Log_TOOL_SENSOR_DISABLED),
                new OrchestrationValidation(() => ReadOnlyCalibration.ToolSensor.FrameWidth >= 640, Log_NON_MATCHING_FRAME_WIDTH),
                new OrchestrationValidation(() => ReadOnlyCalibration.ToolSensor.FrameHeight >= 480, Log_NON_MATCHING_FRAME_HEIGHT),
                new OrchestrationValidation(() => ReadOnlyCalibration.ToolSensor.ROIWidth > 0, Log_ROI_WIDTH_LESS_OR_EQUAL_0),
                new OrchestrationValidation(() => ReadOnlyCalibration.ToolSensor.ROIHeight > 0, Log_ROI_HEIGHT_LESS_OR_EQUAL_0),
                new OrchestrationValidation(() => ReadOnlyCalibration.ToolSensor.ROIWidth <= ReadOnlyCalibration.ToolSensor.FrameWidth, Log_ROI_WIDTH_TOO_BIG),
                new OrchestrationValidation(() => ReadOnlyCalibration.ToolSensor.ROIHeight <= ReadOnlyCalibration.ToolSensor.FrameHeight, Log_ROI_HEIGHT_TOO_BIG),

                // --- robot tool & status ---
                new OrchestrationValidation(() => physicalProvider.Robot.HasTool(true), Log_NO_TOOL_APPLIED),
                new OrchestrationValidation(() => supportedToolTypes.Any(t => t == physicalProvider.Robot.CurrentTool(true)?.ToolType), "The current tool is not supported by the tool sensor."),
                new OrchestrationValidation(() => !Robot.IsEmergencyStopped, Log_EMERGENCY_STOP_ON),
                new OrchestrationValidation(() => !Robot.IsSafetyOn, Log_SAFETY_PROTECTION_ON),

                // --- calibration values ---
                new OrchestrationValidation(() => ReadOnlyCalibration.ToolSensor.DistanceAboveToStart > 0, $"{Log_TOOLSENSOR_DISTANCE_ABOVE_1} {Log_TOOLSENSOR_DISTANCE_ABOVE_2}"),
                new OrchestrationValidation(() => ReadOnlyCalibration.AmbientDualTip.OffsetRotatingToSecondTip != null, $"{Log_OffsetNull}"),
                new OrchestrationValidation(() => ReadOnlyCalibration.AmbientDualTip.OffsetRotatingToSecondTipSecondPose != null, $"{Log_SecondPoseNull}"),
                new OrchestrationValidation(() => ReadOnlyCalibration.AmbientDualTip.OffsetRotatingToSecondTipThirdPose != null, $"{Log_ThirdPoseNull}"),
                new OrchestrationValidation(() => ReadOnlyCalibration.AmbientDualTip.RequiredEmptyBayIndices != null, $"{Log_RequiredEmptyBayNull}"),
                new OrchestrationValidation(BaysAreClearForDualTip, $"{Log_BaysAreNotClearForDualTip}" + $"{string.Join(", ", ReadOnlyCalibration?.AmbientDualTip.RequiredEmptyBayIndices?.Select(i => $"{i}") ?? Enumerable.Empty<string>())}{Log_BaysAreClearForDualTip2}"),

                //---- robot reachability ----
                new OrchestrationValidation(() =>
                {
                    // A First measurement adds no rotation that needs extra reach, so this check
                    // always passes for it.
                    if (this.orientation == ToolSensorOrientation.First)
                        return true;
                    // For every other orientation the requirement holds only when the helper
                    // returns false. A tool the helper returns true for (mechanical dispense,
                    // ViproHead500, PuredyneKitB, or large capacity on a six-axis arm) can
                    // therefore only be measured in First. A null tool type makes the helper
                    // return false, so the tool checks above decide that case.
                    return !RobotCanReachWithToolBasedOnCalibrationVariables(this.physicalProvider.Robot.CurrentTool(true)?.ToolType, Robot.Robot.EnvironmentManipulationType);
                }, "The robot cannot reach the tip sensor")
            };
            // Exposed read-only, so the list built here cannot be changed after construction.
            Requirements = validations.AsReadOnly();
        }

        /// <summary>
        /// Runs the whole measurement synchronously, blocking on each sensor task with Wait or
        /// Result. Any exception inside the inner try marks the orchestration Faulted, raises it
        /// through FireOnExceptionThrown and returns without rethrowing. Finished is set only when
        /// every step, including the final move, completes.
        /// </summary>
        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            // The outer finally powers the sensor lights and then the camera off, on the success
            // path and after the early return from the fault handler alike.
            try
            {
                try
                {
                    // Power, speed, acceleration and rotation speed are set once from the default
                    // calibration, before the first move, and stay in effect for every later move
                    // in this method.
                    Robot.PrepareToMove();

                    Robot.PowerHigh = Robot.Robot.GetAllowedPowerLowSetting();
                    Robot.Speed = ReadOnlyCalibration.Default.Speed;
                    Robot.Acceleration = ReadOnlyCalibration.Default.Acceleration;
                    Robot.RotationSpeed = ReadOnlyCalibration.Default.RotationSpeed;
                    // currentPose is the start pose, captured before any move. Its XYZ is where
                    // the tip descends for measuring, and its XYZ and UVW drive the non-dual-tip
                    // return move, so it must be read before the approach.
                    var currentPose = Robot.GetFullPositionAsSixAxisPoint();
                    // A missing tool, or a tool whose ToolType is null, ends the run here with an
                    // InvalidOperationException, which the outer handler turns into a fault.
                    var currentToolType = physicalProvider.Robot.CurrentTool(true)?.ToolType ?? throw new InvalidOperationException($"{Log_FIND_CURRENT_TOOL}");
                    bool isDualTip = currentToolType == ToolType.AmbientDualTip;
                    // Despite its name, this flag is true for all three second-tip orientations.
                    // It selects the offset approach, the dual-tip sampling array and the
                    // second-tip return move.
                    bool isFirstMeasureSecondTip = orientation == ToolSensorOrientation.FirstSecondTip || orientation == ToolSensorOrientation.SecondSecondTip || orientation == ToolSensorOrientation.ThirdSecondTip;

                    if (isFirstMeasureSecondTip)
                    {
                        // Rotate to second tip at supplied position, with an offset Z to avoid collision.
                        var position = currentPose.XYZ - ReadOnlyCalibration.AmbientDualTip.OffsetRotatingToSecondTip;
                        // The approach point is the start pose minus the second-tip offset, lifted
                        // by DistanceAboveToStart. Example: start Z 100, offset Z 5 and
                        // DistanceAboveToStart 20 give an approach Z of 100 - 5 + 20 = 115; X and
                        // Y are shifted by the negated offset the same way.
                        position.Z += ReadOnlyCalibration.ToolSensor.DistanceAboveToStart;
                        // The approach ends in the default U, V, W orientation; a false return
                        // from GoInLocal ends the run with a RobotException, as it does for every
                        // GoInLocal call in this method.
                        if (!Robot.GoInLocal(position, new Point3d(ReadOnlyCalibration.Default.URotation,
                                                                   ReadOnlyCalibration.Default.VRotation,
                                                                   ReadOnlyCalibration.Default.WRotation), 1))
                        {
                            throw new RobotException("Rotated to second tip, but cannot find tool sensor.");
                        }
                    }
                    else
                    {
                        // The approach for the other orientations goes straight up from the start
                        // pose by DistanceAboveToStart, keeping X and Y.
                        Point3d safePosition = new Point3d(currentPose.XYZ.X, currentPose.XYZ.Y, currentPose.XYZ.Z + ReadOnlyCalibration.ToolSensor.DistanceAboveToStart);

                        Point3d target;
                        if (
                            (Robot.Robot.EnvironmentManipulationType == RobotEnvironmentManipulationType.FourAxisArm)
                            && currentToolType == ToolType.AmbientLargeCapacity)
                            // If the 4-axis robot is moving with the Double Capacity Pipette tool...
                            // We have to move the tool align with the current angle. This prevents the robot
                            // from deciding to move so the wrist angle is more extended, which would cause
                            // it to collide with the limits of the Double Capacity Pipette tool.
                            target = new Point3d(currentPose.UVW.U, currentPose.UVW.V, currentPose.UVW.W);
                        else
                            target = new Point3d(ReadOnlyCalibration.Default.URotation,
                                                 ReadOnlyCalibration.Default.VRotation,
                                                 ReadOnlyCalibration.Default.WRotation);
                        if (!Robot.GoInLocal(safePosition, target, 1))
                        {
                            throw new RobotException("Moved to a location above the backlight.");
                        }
                    }

                    //Disable LCD backlight
                    bool firstLights = gpioManager.Lights;
                    // The previous backlight state is kept in firstLights, and the microcontroller
                    // backlight is switched off before the sensor lights are powered on. It is
                    // switched back on only after the point has been saved, and only if it was on
                    // before.
                    gpioManager.SetLights(GpioManager.MicrocontrollerDeviceName, false, physicalProvider);
                    toolSensor.LightsPowerOn();

                    log.Info($"Waiting for tool sensor to report ready.");
                    // Status is read once rather than polled; any value other than Ready faults
                    // the run before the camera is powered.
                    if (toolSensor.Status != DualCameraToolSensorStatus.Ready)
                        throw new Exception("Unable to aquire measurement, no measurement is possible. Sensor ready status: " + toolSensor.Status);

                    toolSensor.CameraPowerOn();

                    // The background is learned while the tip is still lifted by
                    // DistanceAboveToStart. The reading right after must report the tip as not
                    // visible; if it is already visible, the run stops before any descent.
                    toolSensor.LearnBackgroundAsync().Wait();

                    DualCameraToolTipPosition sensorResult = toolSensor.GetPositionAsync().Result;
                    if (sensorResult.IsVisible)
                    {
                        throw new Exception("The tool tip is already clearly visible.");
                    }

                    // Deciding a rotation as function of which measurement will take place.
                    if (orientation == ToolSensorOrientation.First)
                    {
                        // First descends back to the start XYZ. The four-axis arm with the
                        // large-capacity tool keeps its start U, V, W; every other combination
                        // uses the default orientation from calibration.
                        Point3d first = currentPose.XYZ;
                        bool isFourAxisDoubleCapacityPipette = Robot.Robot.EnvironmentManipulationType == RobotEnvironmentManipulationType.FourAxisArm && currentToolType == ToolType.AmbientLargeCapacity;
                        Point3d end = isFourAxisDoubleCapacityPipette ? currentPose.UVW.ToPoint3d() : new Point3d(ReadOnlyCalibration.Default.URotation, ReadOnlyCalibration.Default.VRotation, ReadOnlyCalibration.Default.WRotation);
                        if (!Robot.GoInLocal(first, end, 1))
                        {
                            throw new RobotException("Cannot find tool sensor.");
                        }
                    }
                    else if (orientation == ToolSensorOrientation.FirstSecondTip)
                    {
                        // FirstSecondTip descends to the start XYZ in the second-tip measuring
                        // orientation stored in the dual-tip calibration, with no extra rotation.
                        Point3d first = currentPose.XYZ;
                        Point3d end = ReadOnlyCalibration.AmbientDualTip.SecondTipMeasureToolOrientation.ToPoint3d();
                        if (!Robot.GoInLocal(first, end, 1))
                        {
                            throw new RobotException("Cannot reach second tip of dual tip tool.");
                        }
                    }
                    else if (orientation == ToolSensorOrientation.Second)
                    {
                        // Second uses the same position and base orientation as First, plus a
                        // rotation from the tool sensor calibration: XRotation as rx on a six-axis
                        // arm, or SecondPoseZRotation as rz on a four-axis arm. The four-axis arm
                        // with the large-capacity tool only keeps its start orientation, with
                        // nothing added.
                        Point3d first = currentPose.XYZ;
                        Point3d end;
                        bool isFourAxisDoubleCapacityPipette = Robot.Robot.EnvironmentManipulationType == RobotEnvironmentManipulationType.FourAxisArm && currentToolType == ToolType.AmbientLargeCapacity;
                        if (isFourAxisDoubleCapacityPipette)
                        {
                            end = currentPose.UVW.ToPoint3d();
                        }
                        else
                        {
                            end = new Point3d(ReadOnlyCalibration.Default.URotation, ReadOnlyCalibration.Default.VRotation, ReadOnlyCalibration.Default.WRotation);
                        }

                        // Any environment type other than a six-axis or four-axis arm faults the
                        // run here, after the approach move has already been made.
                        switch (Robot.Robot.EnvironmentManipulationType)
                        {
                            case RobotEnvironmentManipulationType.SixAxisArm:
                                if (!Robot.GoInLocal(first, end, 1, rx: ReadOnlyCalibration.ToolSensor.XRotation))
                                {
                                    throw new RobotException("Rotated to measure second point, but cannot find tool sensor.");
                                }
                                break;
                            case RobotEnvironmentManipulationType.FourAxisArm:
                                if (isFourAxisDoubleCapacityPipette)
                                {
                                    if (!Robot.GoInLocal(first, end, 1))
                                    {
                                        throw new RobotException("Rotated to measure second point, but cannot find tool sensor.");
                                    }
                                }
                                else
                                {
                                    if (!Robot.GoInLocal(first, end, 1, rz: ReadOnlyCalibration.ToolSensor.SecondPoseZRotation))
                                    {
                                        throw new RobotException("Rotated to measure second point, but cannot find tool sensor.");
                                    }
                                }
                                break;
                            default:
                                throw new NotSupportedException($"Environment type not supported: {Robot.Robot.EnvironmentManipulationType}");
                        }
                    }
                    else if (orientation == ToolSensorOrientation.SecondSecondTip)
                    {
                        // SecondSecondTip descends in the second-tip orientation with
                        // SecondTipXRotation added as rx.
                        Point3d first = currentPose.XYZ;
                        Point3d end = ReadOnlyCalibration.AmbientDualTip.SecondTipMeasureToolOrientation.ToPoint3d();
                        if (!Robot.GoInLocal(first, end, 1, rx: ReadOnlyCalibration.AmbientDualTip.SecondTipXRotation))
                        {
                            throw new RobotException("Rotated back to measure second tip.");
                        }
                    }
                    else if (orientation == ToolSensorOrientation.Third)
                    {
                        // Third mirrors Second on the other axis: YRotation as ry on a six-axis
                        // arm, ThirdPoseZRotation as rz on a four-axis arm, and no added rotation
                        // for the large-capacity tool on a four-axis arm.
                        Point3d first = currentPose.XYZ;
                        Point3d end;
                        bool isFourAxisDoubleCapacityPipette = Robot.Robot.EnvironmentManipulationType == RobotEnvironmentManipulationType.FourAxisArm && currentToolType == ToolType.AmbientLargeCapacity;
                        if (isFourAxisDoubleCapacityPipette)
                        {
                            end = currentPose.UVW.ToPoint3d();
                        }
                        else
                        {
                            end = new Point3d(ReadOnlyCalibration.Default.URotation, ReadOnlyCalibration.Default.VRotation, ReadOnlyCalibration.Default.WRotation);
                        }

                        switch (Robot.Robot.EnvironmentManipulationType)
                        {
                            case RobotEnvironmentManipulationType.SixAxisArm:
                                if (!Robot.GoInLocal(first, end, 1, ry: ReadOnlyCalibration.ToolSensor.YRotation))
                                {
                                    throw new RobotException("Rotated to measure third point, but cannot find tool sensor.");
                                }
                                break;
                            case RobotEnvironmentManipulationType.FourAxisArm:
                                if (isFourAxisDoubleCapacityPipette)
                                {
                                    if (!Robot.GoInLocal(first, end, 1))
                                    {
                                        throw new RobotException("Rotated to measure third point, but cannot find tool sensor.");
                                    }
                                }
                                else
                                {
                                    if (!Robot.GoInLocal(first, end, 1, rz: ReadOnlyCalibration.ToolSensor.ThirdPoseZRotation))
                                    {
                                        throw new RobotException("Rotated to measure third point, but cannot find tool sensor.");
                                    }
                                }
                                break;
                            default:
                                throw new NotSupportedException($"Environment type not supported: {Robot.Robot.EnvironmentManipulationType}");
                        }

                    }
                    else if (orientation == ToolSensorOrientation.ThirdSecondTip)
                    {
                        // ThirdSecondTip descends in the second-tip orientation with
                        // SecondTipYRotation added as ry.
                        Point3d first = currentPose.XYZ;
                        Point3d end = ReadOnlyCalibration.AmbientDualTip.SecondTipMeasureToolOrientation.ToPoint3d();
                        if (!Robot.GoInLocal(first, end, 1, ry: ReadOnlyCalibration.AmbientDualTip.SecondTipYRotation))
                        {
                            throw new RobotException("Rotated back to first tip.");
                        }

                    }
                    else
                    {
                        // Reached only by an orientation value outside the six handled above; it
                        // faults the run before any measuring descent.
                        throw new Exception($"Tool orientation not supported: {orientation}");
                    }

                    // The tip must be at rest before the sensor is read, so a failed stop faults
                    // the run.
                    if (!Robot.WaitForStop())
                        throw new RobotException($"Cannot stop the robot.");

                    // Check if the sensor sees the tool tip.
                    sensorResult = toolSensor.GetPositionAsync().Result;
                    // This reading is taken at the measuring pose. From here on, sensorResult is
                    // the reading reported in the correction-failure message below.
                    if (!sensorResult.IsVisible)
                    {
                        throw new Exception("The tool is not visible by the tool sensor in this orientation.");
                    }

                    // before is the pose prior to correction; both failure paths below try to move
                    // back to it before throwing.
                    SixAxisPoint before = Robot.GetFullPositionAsSixAxisPoint();

                    // The reference point is the ROI centre, e.g. (200, 150) for a 400 by 300 ROI;
                    // the correction helper computes the same point with double division.
                    Point2D CenterPointOfReference = new Point2D((ReadOnlyCalibration.ToolSensor.ROIWidth / 2), (ReadOnlyCalibration.ToolSensor.ROIHeight / 2));

                    // The helper returns the remaining pixel distance of the X-camera tip from the
                    // centre after one corrective move. Any distance above zero triggers exactly
                    // one more correction, whose result is not checked here; the 150-pixel test
                    // further down decides instead.
                    try
                    {

                        // Try to correct in case if it's way off. 
                        if (CorrectPointIfItsWaytoofar(ReadOnlyCalibration.ToolSensor.DefaultPixelsPerMillimeter).Result > 0)
                        {
                            CorrectPointIfItsWaytoofar(ReadOnlyCalibration.ToolSensor.DefaultPixelsPerMillimeter).Wait(); // If somehow it's still off, take another attempt.
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed correction first tries to return to before. Failing to get
                        // there, whether by a false return or an exception, is only logged, and
                        // the correction error is still thrown afterwards.
                        try
                        {
                            log.Info("Going to home position.");
                            if (!Robot.MoveToPoint(before, 1))
                            {
                                log.Error($"{Log_INVALID_POSITION} {$"{before.XYZ.X}, {before.XYZ.Y}, {before.XYZ.Z}"} \n {$"{before.UVW.U}, {before.UVW.V}, {before.UVW.W}"}");
                            }

                        }
                        catch (Exception ex)
                        {

                            log.Error($"{Log_INVALID_POSITION} {$"{before.XYZ.X}, {before.XYZ.Y}, {before.XYZ.Z}"} \n {$"{before.UVW.U}, {before.UVW.V}, {before.UVW.W}, {ex}"}");

                        }

                        // The message lists the centre and both pre-correction tip positions, with
                        // Y shown as ROIHeight minus Y. For example, with ROIHeight 300 a pixel Y
                        // of 100 is reported as 200.
                        throw new Exception($"{Log_VALUES_OUT_OF_ROI} {Environment.NewLine}" + $"{e.Message} {Environment.NewLine} {$"{CenterPointOfReference.X}, {CenterPointOfReference.Y}"} {Environment.NewLine} {$"{sensorResult.XAxis.X}, {ReadOnlyCalibration.ToolSensor.ROIHeight - sensorResult.XAxis.Y}"} {Environment.NewLine} {$"{sensorResult.YAxis.X}, {ReadOnlyCalibration.ToolSensor.ROIHeight - sensorResult.YAxis.Y}"} ");

                    }

                    // A fresh reading after correction. Here both cameras' tip points are measured
                    // against the centre, whereas the helper's result covered only the X camera.
                    sensorResult = toolSensor.GetPositionAsync().Result;

                    double distanceX = sensorResult.XAxis.DistanceTo(CenterPointOfReference);
                    double distanceY = sensorResult.YAxis.DistanceTo(CenterPointOfReference);

                    // The limit is 150 pixels per camera. Example: a Y-camera point at (400, 150)
                    // with the centre at (200, 150) is 200 pixels away, so the robot tries to
                    // return to before and the run faults.
                    if (distanceX > 150 || distanceY > 150)
                    {
                        try
                        {
                            log.Info("Going to home position.");
                            if (!Robot.MoveToPoint(before, 1))
                            {
                                log.Error($"{Log_INVALID_POSITION} {$"{before.XYZ.X}, {before.XYZ.Y}, {before.XYZ.Z}"} \n {$"{before.UVW.U}, {before.UVW.V}, {before.UVW.W}"}");
                            }

                        }
                        catch (Exception ex)
                        {

                            log.Error($"{Log_INVALID_POSITION} {$"{before.XYZ.X}, {before.XYZ.Y}, {before.XYZ.Z}"} \n {$"{before.UVW.U}, {before.UVW.V}, {before.UVW.W}, {ex}"}");

                        }



                        string warningMessage = Log_TOOLTIP_OUTSIDE_SENSOR_POSITION;

                        // Both distances over 150 give the corner message, X alone gives the
                        // X-axis message, and Y alone keeps the general outside-position message.
                        if (distanceX > 150 && distanceY > 150)
                        {
                            warningMessage = Log_TOOLTIP_IN_EXTREME_CORNER;
                        }
                        else if (distanceX > 150)
                        {
                            warningMessage = Log_TOOLTIP_OUT_OF_BOUNDS_BETWEEN_0_AND_100_ON_X_AXIS;
                        }

                        throw new Exception($"{warningMessage} {Environment.NewLine}" + $"The distance should not be more than: {150} {Environment.NewLine} {$"The distance of X Axis is: {distanceX }"} " + $"{Environment.NewLine} {$"The distance of Y Axis is: {distanceY }"} " + $"{Environment.NewLine} {Environment.NewLine} {$".CenterPointOfReference is: {CenterPointOfReference.X}, {CenterPointOfReference.Y}"} {Environment.NewLine} {$". X Axis outside the CenterPointOfReference with values of: {sensorResult.XAxis.X}, {ReadOnlyCalibration.ToolSensor.ROIHeight - sensorResult.XAxis.Y}"} " + $"{Environment.NewLine} {$".Y Axis outside the CenterPointOfReference with values of: {sensorResult.YAxis.X}, {ReadOnlyCalibration.ToolSensor.ROIHeight - sensorResult.YAxis.Y}"} ");

                    }

                    // The pose saved is read after correction, so it includes the corrective
                    // moves.
                    SixAxisPoint currentAbsolutePoint = Robot.GetFullPositionAsSixAxisPoint();

                    // Save point
                    try
                    {
                        // The writable lock is released in the finally whether or not the commit
                        // succeeded. A failure while saving raises an Anomaly event, is logged and
                        // is rethrown into the fault handler.
                        var lck = CalibrationValues.GetWritableLock();
                        ToolSensorSamplingPoint[] samplingPoints;
                        // Second-tip orientations store into the dual-tip array; all others store
                        // into the tool sensor array.
                        if (isFirstMeasureSecondTip)
                            samplingPoints = lck.AmbientDualTip.SecondTipSamplingPoints;
                        else
                            samplingPoints = lck.ToolSensor.SamplingPoints;
                        // The first point matching both tool type and orientation is reused, so
                        // repeating a measurement overwrites its pose instead of adding another
                        // entry.
                        var point = samplingPoints.FirstOrDefault(sp => sp.ToolType == currentToolType && sp.Orientation == orientation);
                        if (point == null)
                        {
                            // With no match, a new point is appended. The array is rebuilt through
                            // a list because arrays cannot grow, and the new array is assigned
                            // back to the locked values; the pose is then set on the same point
                            // object.
                            point = new ToolSensorSamplingPoint();
                            point.ToolType = currentToolType;
                            point.Orientation = orientation;
                            if (isFirstMeasureSecondTip)
                            {
                                var samplingPointsList = lck.AmbientDualTip.SecondTipSamplingPoints.ToList();
                                samplingPointsList.Add(point);
                                lck.AmbientDualTip.SecondTipSamplingPoints = samplingPointsList.ToArray();
                            }
                            else
                            {
                                var samplingPointsList = lck.ToolSensor.SamplingPoints.ToList();
                                samplingPointsList.Add(point);
                                lck.ToolSensor.SamplingPoints = samplingPointsList.ToArray();
                            }
                        }
                        // A new SixAxisPoint is built from the measured pose rather than storing
                        // currentAbsolutePoint itself.
                        point.Pose = new SixAxisPoint(currentAbsolutePoint);
                        CalibrationValues.CommitWritableLock(lck);
                    }
                    catch (Exception e)
                    {
                        eventSender.SendEvent(Log_FAILED_TO_SAVE_CALIBRATION_FILE, BabEvent.SeverityLevel.Anomaly);
                        log.Error($"{e.Message}. {e.Data.ToString()}");
                        throw;
                    }
                    finally
                    {
                        CalibrationValues.ReleaseWritableLock();
                    }

                    // Return to the same backlight state we had before beginning.
                    if (firstLights)
                        gpioManager.SetLights(GpioManager.MicrocontrollerDeviceName, true, physicalProvider);

                    // Now go back to backlight position.
                    if (isDualTip)
                    {
                        // Dual-tip return after a second-tip measurement: the robot goes to the
                        // measured pose minus the same second-tip offset the approach subtracted,
                        // lifted by DistanceAboveToStart, in the default orientation.
                        if (isFirstMeasureSecondTip)
                        {
                            var position = currentAbsolutePoint.XYZ - ReadOnlyCalibration.AmbientDualTip.OffsetRotatingToSecondTip;
                            position.Z += ReadOnlyCalibration.ToolSensor.DistanceAboveToStart;
                            if (!Robot.GoInLocal(position, new Point3d(ReadOnlyCalibration.Default.URotation,
                                                           ReadOnlyCalibration.Default.VRotation,
                                                           ReadOnlyCalibration.Default.WRotation), 1))
                            {
                                throw new RobotException("Rotated back from second tip.");
                            }
                        }
                        else
                        {
                            // The First sampling point of the current tool type is read from the saved
                            // file, so a First measurement finds the point it has just stored.
                            var tsr = CalibrationValues.GetReadOnly().ToolSensor.SamplingPoints.FirstOrDefault(r => r.ToolType == currentToolType && r.Orientation == ToolSensorOrientation.First)
                                ?? throw new InvalidOperationException("No first sampling point is stored for the current tool.");
                            // Rotate to second tip at supplied position, with an offset Z to avoid collision.
                            var position = new Point3d(tsr.Pose.XYZ.X, tsr.Pose.XYZ.Y, tsr.Pose.XYZ.Z);
                            // For a first-tip orientation with the dual-tip tool, the robot first
                            // goes above this tool's stored First point in the default
                            // orientation. The lookup reads the committed values, so if no First
                            // point exists for the tool, the run faults there even though the new
                            // point was already saved.
                            position.Z += ReadOnlyCalibration.ToolSensor.DistanceAboveToStart;
                            if (!Robot.GoInLocal(position, new Point3d(ReadOnlyCalibration.Default.URotation,
                                                           ReadOnlyCalibration.Default.VRotation,
                                                           ReadOnlyCalibration.Default.WRotation), 1))
                            {
                                throw new RobotException("Moved to a location above the backlight.");
                            }

                            // Then the robot goes to the First point plus the second-tip offset,
                            // in the second-tip measuring orientation. Example: a First pose at
                            // (300, 50, 100) and an offset of (10, -4, 0) give (310, 46, 100).
                            position = tsr.Pose.XYZ + ReadOnlyCalibration.AmbientDualTip.OffsetRotatingToSecondTip;
                            if (!Robot.GoInLocal(position, ReadOnlyCalibration.AmbientDualTip.SecondTipMeasureToolOrientation.ToPoint3d(), 1))
                            {
                                throw new RobotException("Moved back to the previous location.");
                            }
                        }
                    }
                    else
                    {
                        //Return to an offset location above the measured point.
                        Point3d abovePosition = new Point3d(currentPose.XYZ.X, currentPose.XYZ.Y, currentPose.XYZ.Z + ReadOnlyCalibration.ToolSensor.DistanceAboveToStart);
                        // The non-dual-tip return goes to the start pose lifted by
                        // DistanceAboveToStart, not to the corrected pose. The four-axis
                        // large-capacity case keeps its start orientation for this move.
                        if (
                            (Robot.Robot.EnvironmentManipulationType == RobotEnvironmentManipulationType.FourAxisArm)
                            && currentToolType == ToolType.AmbientLargeCapacity)
                        {
                            // If the 4-axis robot is moving with the Double Capacity Pipette tool...
                            // We have to move the tool align with the current angle. This prevents the robot
                            // from deciding to move so the wrist angle is more extended, which would cause
                            // it to collide with the limits of the Double Capacity Pipette tool.
                            var target = new Point3d(currentPose.UVW.U, currentPose.UVW.V, currentPose.UVW.W);
                            if (!Robot.GoInLocal(abovePosition, target, 1))
                            {
                                throw new RobotException("Moved to a location above the backlight.");
                            }

                            // target.X holds the start U. A difference of more than 0.0001 from
                            // the default U means the tool is still away from the default
                            // orientation and is turned there next.
                            if (
                                  // If the 4-axis robot is moving with the Double Capacity Pipette tool...
                                  (Math.Abs(ReadOnlyCalibration.Default.URotation - target.X) > 0.0001)
                                  // ...and the current angle of the tool is NOT the safe angle specified in ReadOnlyCalibration.Default...
                                  )
                            {
                                // The robot is stopped first. MeasuredToolNumber is then defined
                                // with the approximate large-capacity tip offset and zero
                                // rotation, so the absolute orientation change that follows is
                                // made in that tool frame.
                                Robot.WaitForStop();
                                // Then set the tool zeroed from tip so we can rotate it back without colliding
                                Robot.DefineTool(
                                    ReadOnlyCalibration.Default.MeasuredToolNumber,
                                    ReadOnlyCalibration.LargeCapacity.ApproximateTipOffset,
                                    new PointUVW(0, 0, 0)/* v, w */);

                                try
                                {
                                    // Set the tool to the measured tool
                                    Robot.SetTool(ReadOnlyCalibration.Default.MeasuredToolNumber);
                                    // Set the absolute orientation of the measured tool to be the safe angle specified in I4ProcessDefinition.settings
                                    Robot.SetAbsoluteOrientation(
                                        ReadOnlyCalibration.Default.URotation,
                                        ReadOnlyCalibration.Default.VRotation,
                                        ReadOnlyCalibration.Default.WRotation);
                                    Robot.WaitForStop();
                                }
                                finally
                                {
                                    // Tool 0 is restored in the finally, even if setting the
                                    // orientation or waiting throws.
                                    Robot.SetTool(0);
                                }
                            }
                        }
                        else
                        {
                            if (!Robot.GoInLocal(abovePosition, new Point3d(ReadOnlyCalibration.Default.URotation,
                                                                ReadOnlyCalibration.Default.VRotation,
                                                                ReadOnlyCalibration.Default.WRotation), 1))
                            {
                                throw new RobotException("Moved to a location above the backlight.");
                            }
                        }
                    }


                    // After saving, the robot is pre-positioned for a later orientation. After
                    // First and Second it applies the rotation the following orientation's descent
                    // uses, and after dual-tip Second and Third it moves back by the stored
                    // offsets. ThirdSecondTip, and Third with any tool other than the dual tip,
                    // end with no further move.
                    if (orientation == ToolSensorOrientation.First)
                    {
                        // The pre-rotation is skipped for the dual-tip tool and for every tool the
                        // reach helper returns true for; those tools are the ones the constructor
                        // bars from the non-First orientations.
                        if (isDualTip || RobotCanReachWithToolBasedOnCalibrationVariables(
                            currentToolType, Robot.Robot.EnvironmentManipulationType))
                        {
                            // For dual tip, it needs to rotate around - it is not possible now.
                            // Skip the last rotation.
                        }
                        else
                        {
                            switch (Robot.Robot.EnvironmentManipulationType)
                            {
                                case RobotEnvironmentManipulationType.SixAxisArm:
                                    // A relative move with zero translation that passes XRotation
                                    // as its last argument, the same value the Second descent adds
                                    // as rx on a six-axis arm.
                                    if (!Robot.LinearRelativeMoveInLocal(1, 0, 0, 0, 0, 0, 0, ReadOnlyCalibration.ToolSensor.XRotation))
                                    {
                                        throw new RobotException("Rotated to measure second point, but cannot find tool sensor.");
                                    }
                                    break;
                                case RobotEnvironmentManipulationType.FourAxisArm:
                                    var isFourAxisDoubleCapacityPipette = currentToolType == ToolType.AmbientLargeCapacity;
                                    if (isFourAxisDoubleCapacityPipette)
                                    {
                                        Robot.DefineTool(
                                            ReadOnlyCalibration.Default.MeasuredToolNumber,
                                            ReadOnlyCalibration.LargeCapacity.ApproximateTipOffset,
                                        new PointUVW(0, 0, 0) /* v, w */);

                                        try
                                        {
                                            Robot.SetTool(ReadOnlyCalibration.Default.MeasuredToolNumber);
                                            SixAxisPoint abovePoint = Robot.GetFullPositionAsSixAxisPoint();
                                            // On a four-axis arm, the large-capacity tool is
                                            // turned by setting U to its current value plus 90 in
                                            // the measured tool frame. Example: U 30 becomes 120.
                                            Robot.SetAbsoluteOrientation(abovePoint.UVW.U + 90, abovePoint.UVW.V, abovePoint.UVW.W);
                                            Robot.WaitForStop();
                                        }
                                        finally
                                        {
                                            Robot.SetTool(0);
                                        }
                                    }
                                    else
                                    {
                                        // Other four-axis tools get SecondPoseZRotation as rz, the
                                        // same rotation the Second descent applies.
                                        if (!Robot.LinearRelativeMoveInLocal(1, 0, 0, 0, 0, 0, 0, 0, rz: ReadOnlyCalibration.ToolSensor.SecondPoseZRotation))
                                        {
                                            throw new RobotException("Rotated to measure second point, but cannot find tool sensor.");
                                        }
                                    }
                                    break;
                                default:
                                    throw new NotSupportedException($"Environment type not supported: {Robot.Robot.EnvironmentManipulationType}");
                            }


                        }
                    }
                    else if (orientation == ToolSensorOrientation.FirstSecondTip)
                    {
                        // Rotate to regular first tip production position.
                        if (!Robot.LinearRelativeMoveInLocal(1, 0, 0, 0, 0, 0, 0, ReadOnlyCalibration.ToolSensor.XRotation))
                        {
                            // After FirstSecondTip, the relative move passes XRotation from the
                            // tool sensor settings as its last argument, as after a six-axis First
                            // run.
                            throw new RobotException("Rotated to measure second point, but cannot find tool sensor.");
                        }
                    }
                    else if (orientation == ToolSensorOrientation.Second)
                    {
                        if (isDualTip)
                        {
                            // Rotate back
                            Point3d back = ReadOnlyCalibration.AmbientDualTip.OffsetRotatingToSecondTipSecondPose;
                            // After Second with the dual-tip tool, the relative move combines the
                            // second-pose offset as translation with SecondTipXRotation as its
                            // last argument.
                            if (!Robot.LinearRelativeMoveInLocal(1, back.X, back.Y, back.Z, 0, 0, 0, ReadOnlyCalibration.AmbientDualTip.SecondTipXRotation))
                            {
                                throw new RobotException("Rotated back to measure second tip.");
                            }
                        }
                        else
                        {
                            // After Second with other tools: YRotation on a six-axis arm, U minus
                            // 90 for the four-axis large-capacity tool, or ThirdPoseZRotation as
                            // rz on other four-axis tools.
                            switch (Robot.Robot.EnvironmentManipulationType)
                            {
                                case RobotEnvironmentManipulationType.SixAxisArm:
                                    if (!Robot.LinearRelativeMoveInLocal(1, 0, 0, 0, 0, 0, 0, 0, ReadOnlyCalibration.ToolSensor.YRotation))
                                    {
                                        throw new RobotException("Rotated to measure third point, but cannot find tool sensor.");
                                    }
                                    break;
                                case RobotEnvironmentManipulationType.FourAxisArm:
                                    var isFourAxisDoubleCapacityPipette = currentToolType == ToolType.AmbientLargeCapacity;
                                    if (isFourAxisDoubleCapacityPipette)
                                    {
                                        Robot.DefineTool(
                                            ReadOnlyCalibration.Default.MeasuredToolNumber,
                                            ReadOnlyCalibration.LargeCapacity.ApproximateTipOffset,
                                            new PointUVW(0, 0, 0)/* v, w */);

                                        try
                                        {
                                            Robot.SetTool(ReadOnlyCalibration.Default.MeasuredToolNumber);
                                            SixAxisPoint abovePoint = Robot.GetFullPositionAsSixAxisPoint();
                                            // Example: U 120 becomes 30, reversing the plus 90
                                            // applied after First.
                                            Robot.SetAbsoluteOrientation(abovePoint.UVW.U - 90, abovePoint.UVW.V, abovePoint.UVW.W);
                                            Robot.WaitForStop();
                                        }
                                        finally
                                        {
                                            Robot.SetTool(0);
                                        }
                                    }
                                    else
                                    {
                                        if (!Robot.LinearRelativeMoveInLocal(1, 0, 0, 0, 0, 0, 0, 0, rz: ReadOnlyCalibration.ToolSensor.ThirdPoseZRotation))
                                        {
                                            throw new RobotException("Rotated to measure third point, but cannot find tool sensor.");
                                        }
                                    }
                                    break;
                                default:
                                    throw new NotSupportedException($"Environment type not supported: {Robot.Robot.EnvironmentManipulationType}");
                            }
                        }
                    }
                    else if (orientation == ToolSensorOrientation.SecondSecondTip)
                    {
                        // After SecondSecondTip, the YRotation from the tool sensor settings is
                        // passed as ry.
                        if (!Robot.LinearRelativeMoveInLocal(1, 0, 0, 0, ry: ReadOnlyCalibration.ToolSensor.YRotation))
                        {
                            throw new RobotException("Rotated to measure third point, but cannot find tool sensor.");
                        }

                    }
                    else if (orientation == ToolSensorOrientation.Third)
                    {
                        if (isDualTip)
                        {// We rotate the tool back to tip
                            // After Third, the dual-tip tool moves back by the third-pose offset,
                            // with SecondTipYRotation as its last argument.
                            Point3d back = ReadOnlyCalibration.AmbientDualTip.OffsetRotatingToSecondTipThirdPose;
                            if (!Robot.LinearRelativeMoveInLocal(1, back.X, back.Y, back.Z, 0, 0, 0, 0, ReadOnlyCalibration.AmbientDualTip.SecondTipYRotation))
                            {
                                throw new RobotException("Rotated back to first tip.");
                            }
                        }
                    }
                    else if (orientation == ToolSensorOrientation.ThirdSecondTip)
                    {
                    }
                    else
                    {
                        throw new Exception($"Tool orientation not supported: {orientation}");
                    }
                }
                catch (Exception e)
                {
                    // Every failure in the inner try lands here. Status becomes Faulted, the full
                    // exception is logged as a warning, and only the message text reaches the
                    // listeners.
                    Status = OrchestratalStatus.Faulted;
                    log.Warn(Log_Exception_Orchestratal_State + $"{e}");
                    // Task Result and Wait wrap failures in AggregateException, so its inner
                    // messages are joined one per line instead of reporting the generic outer
                    // message.
                    if (e is AggregateException ae)
                    {
                        FireOnExceptionThrown(new OrchestrationException(this, $"{string.Join($"{Environment.NewLine}", ae.InnerExceptions.Select(inner => inner.Message))}"));
                    }
                    else
                    {
                        FireOnExceptionThrown(new OrchestrationException(this, $"{e.Message}"));
                    }
                    // Returning here still runs the outer finally but skips setting Finished.
                    return;
                }
            }
            finally
            {
                toolSensor.LightsPowerOff();
                toolSensor.CameraPowerOff();
            }

            Status = OrchestratalStatus.Finished;
        }

        /// <summary>
        /// Returns false for a null type, for the single-cell tool, for the large-capacity tool on
        /// a four-axis arm, and for every type not listed. It returns true for
        /// AmbientMechanicalDispense, AmbientViproHead500, AmbientPuredyneKitB, and the
        /// large-capacity tool on any arm that is not four-axis.
        /// </summary>
        private static bool RobotCanReachWithToolBasedOnCalibrationVariables(ToolType? type, RobotEnvironmentManipulationType environmentType)
        {
            if (type.HasValue)
            {
                switch (type.Value)
                {
                    case ToolType.AmbientSingleCell:
                        return false;
                    case ToolType.AmbientLargeCapacity:
                        // If the robot is a 4-axis robot, it has already
                        // been determined that we can reach the Large
                        // Capacity tool. 
                        if (environmentType == RobotEnvironmentManipulationType.FourAxisArm)
                            return false;
                        return true;
                    case ToolType.AmbientMechanicalDispense:
                    case ToolType.AmbientViproHead500:
                    case ToolType.AmbientPuredyneKitB:
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Corrects the tool offset by moving it.
        /// 
        /// </summary>
        /// <param name="PixelsPerMillimeter"> In case we are taking a real measurement,
        /// the PixelsPerMillimeter must be supplied. In this case, we can't use settings,
        /// since the camera will be set up to measure the length in mm instead. </param>
        /// <returns>If succeeds, returns the distance from a determined point in ROI that should be the center of the physical optic in pixels.</returns>
        private async Task<double> CorrectPointIfItsWaytoofar(double PixelsPerMillimeter)
        {
            // Note: toolSensor.PositionAsync() returns the tip's center position.
            DualCameraToolTipPosition position1 = await toolSensor.GetPositionAsync();
            // A reading that is not measurable is retried once with GetPositionAsync(true); if
            // that is also not measurable, an exception stops the correction before any move.
            if (!position1.IsMeasurable)
            {
                position1 = await toolSensor.GetPositionAsync(true);
                if (!position1.IsMeasurable)
                    throw new Exception($"{Log_CANT_FIND_TIP_ON_PICTURE}");
            }


            log.Info($"Position of X: {position1.XAxis}");
            log.Info($"Position of Y: {position1.YAxis}");


            // The centre uses double division here, e.g. an ROI width of 401 gives an X of 200.5.
            Point2D CenterPointOfReference = new Point2D(ReadOnlyCalibration.ToolSensor.ROIWidth / 2d, ReadOnlyCalibration.ToolSensor.ROIHeight / 2d);

            // Note: Using pixels, we can calculate how far is hte center of the tool offset from the center of the referece point.
            double dx = (CenterPointOfReference.X - position1.XAxis.X) / PixelsPerMillimeter;
            // dx comes from the X camera's horizontal pixel, dy from the Y camera's horizontal
            // pixel and dz from the X camera's vertical pixel, each divided by pixels per
            // millimetre. Example: centre (200, 150), X-camera tip at (230, 170), Y-camera tip at
            // x 180 and 10 px/mm give dx = -3, dy = 2 and dz = 2.
            double dy = (CenterPointOfReference.X - position1.YAxis.X) / PixelsPerMillimeter;
            double dz = (position1.XAxis.Y - CenterPointOfReference.Y) / PixelsPerMillimeter;
            // Such calculations will be bst visualized by looking into documenctation file 'Tool Alignment with Tool Sensor', in 'Supporting concepts'.
            // ADVICE: Better do not remove the condition below. It may be unnecessary, but it could endup in a very harmful accident.
            // safeguard condition
            if (Math.Abs(dx) > ReadOnlyCalibration.ToolSensor.MaximumCorrectiveDistance)
                throw new Exception($"{Log_OUTSIDE_THE_TOOLSENSOR_RANGE_EXCEPTION_1} {$"{Math.Abs(dx)}"} {Log_OUTSIDE_THE_TOOLSENSOR_RANGE_EXCEPTION_2}");


            if (Math.Abs(dy) > ReadOnlyCalibration.ToolSensor.MaximumCorrectiveDistance)
                throw new Exception($"{Log_OUTSIDE_THE_TOOLSENSOR_RANGE_EXCEPTION_1} {$"{Math.Abs(dy)}"} {Log_OUTSIDE_THE_TOOLSENSOR_RANGE_EXCEPTION_2}");


            if (Math.Abs(dz) > ReadOnlyCalibration.ToolSensor.MaximumCorrectiveDistance)
                throw new Exception($"{Log_OUTSIDE_THE_TOOLSENSOR_RANGE_EXCEPTION_1} {$"{Math.Abs(dz)}"} {Log_OUTSIDE_THE_TOOLSENSOR_RANGE_EXCEPTION_2}");


            // Every component is checked against MaximumCorrectiveDistance before any motion, so
            // one large component aborts the whole correction. Components below
            // MinimumCorrectiveDistance are then zeroed; e.g. with a minimum of 0.05, a dx of 0.03
            // becomes 0.
            if (Math.Abs(dx) < ReadOnlyCalibration.ToolSensor.MinimumCorrectiveDistance) dx = 0;
            if (Math.Abs(dy) < ReadOnlyCalibration.ToolSensor.MinimumCorrectiveDistance) dy = 0;
            if (Math.Abs(dz) < ReadOnlyCalibration.ToolSensor.MinimumCorrectiveDistance) dz = 0;




            log.Info($"{Log_EXECUTING_CORRECTIVE_DISTANCE_1}: { dx} ,Y : {dy}, Z : {dz}");

            // Moves the distance calculated



            if (dx != 0 || dy != 0 || dz != 0)
            {
                // With all three components zeroed, the robot does not move and the second reading
                // is taken at the same pose.
                Robot.StepDescription = $"{Log_MOVING_TAKING_MEASURE}";

                switch (Robot.Robot.EnvironmentManipulationType)
                {
                    case RobotEnvironmentManipulationType.SixAxisArm:

                        if (!Robot.LinearRelativeMoveInLocal(coordinateSpace: 1, x: dx, y: dy, z: dz))
                        {
                            throw new RobotException($"{Log_CANT_CONECT_WITH_TOOLSENSOR}");
                        }

                        break;
                    case RobotEnvironmentManipulationType.FourAxisArm:

                        // On a four-axis arm the Y correction is applied with the opposite sign; X
                        // and Z are passed the same way as on a six-axis arm.
                        if (!Robot.LinearRelativeMoveInLocal(coordinateSpace: 1, x: dx, y: -dy, z: dz))
                        {
                            throw new RobotException($"{Log_CANT_CONECT_WITH_TOOLSENSOR}");
                        }

                        break;
                    default:
                        throw new Exception($"{Log_ENVIROMENT_TYPE_NOT_SUPPORTED}: {Robot.Robot.EnvironmentManipulationType}");
                }

                // The stop result is not checked here; the next reading is taken after this call
                // returns.
                Robot.WaitForStop();
            }

            // The second reading follows the same measurable-or-retry rule as the first.
            DualCameraToolTipPosition position2 = await toolSensor.GetPositionAsync();
            if (!position2.IsMeasurable)
            {
                position2 = await toolSensor.GetPositionAsync(true);
                if (!position2.IsMeasurable)
                    throw new Exception($"{Log_CANT_FIND_TIP_ON_PICTURE}");
            }




            // Distance of the center of tooloffset from the center of the optic in pixels
            double pixels = position2.XAxis.DistanceTo(CenterPointOfReference);
            // Only the X-camera point is measured against the centre, in pixels. Execute treats
            // any value above zero as a reason to correct once more.
            return pixels;
        }
    

        // Texts of the log lines, requirement messages and errors above.
        private const string Log_BaysAreClearForDualTip2 = "";
        private const string Log_BaysAreNotClearForDualTip = "These bays must be empty for the dual tip: ";
        private const string Log_CANT_CONECT_WITH_TOOLSENSOR = "Cannot connect with the tool sensor.";
        private const string Log_CANT_FIND_TIP_ON_PICTURE = "The tool tip cannot be found in the picture.";
        private const string Log_EMERGENCY_STOP_ON = "The emergency stop is on.";
        private const string Log_ENVIROMENT_TYPE_NOT_SUPPORTED = "The environment manipulation type is not supported";
        private const string Log_EXECUTING_CORRECTIVE_DISTANCE_1 = "Executing corrective distance X";
        private const string Log_EventSenderCantBeNull = "The event sender must be set.";
        private const string Log_Exception_Orchestratal_State = "Exception in the orchestration state: ";
        private const string Log_FAILED_TO_SAVE_CALIBRATION_FILE = "Failed to save the calibration file.";
        private const string Log_FIND_CURRENT_TOOL = "The current tool could not be found.";
        private const string Log_INVALID_POSITION = "Invalid position:";
        private const string Log_IoManagerCantBeNull = "The IO manager must be set.";
        private const string Log_MOVING_TAKING_MEASURE = "Moving and taking a measurement";
        /// <summary>
        /// The frame limits in these two texts match the 480 and 640 pixel bounds the constructor
        /// checks.
        /// </summary>
        private const string Log_NON_MATCHING_FRAME_HEIGHT = "The tool sensor frame height must be at least 480 pixels.";
        private const string Log_NON_MATCHING_FRAME_WIDTH = "The tool sensor frame width must be at least 640 pixels.";
        private const string Log_NO_TOOL_APPLIED = "No tool is on the robot.";
        private const string Log_OUTSIDE_THE_TOOLSENSOR_RANGE_EXCEPTION_1 = "The correction of";
        private const string Log_OUTSIDE_THE_TOOLSENSOR_RANGE_EXCEPTION_2 = "is outside the tool sensor range.";
        private const string Log_OffsetNull = "The dual-tip offset to the second tip is not set.";
        private const string Log_PhysicalCantBeNull = "The physical provider must be set.";
        private const string Log_ROI_HEIGHT_LESS_OR_EQUAL_0 = "The tool sensor region of interest height must be greater than 0.";
        private const string Log_ROI_HEIGHT_TOO_BIG = "The tool sensor region of interest is taller than the frame.";
        private const string Log_ROI_WIDTH_LESS_OR_EQUAL_0 = "The tool sensor region of interest width must be greater than 0.";
        private const string Log_ROI_WIDTH_TOO_BIG = "The tool sensor region of interest is wider than the frame.";
        private const string Log_RequiredEmptyBayNull = "The bays that must be empty for the dual tip are not set.";
        private const string Log_SAFETY_PROTECTION_ON = "The safety protection is on.";
        private const string Log_SETTINGS_CANT_BE_NULL = "The calibration settings must be loaded.";
        private const string Log_SecondPoseNull = "The dual-tip offset for the second pose is not set.";
        private const string Log_TOOLSENSOR_DISTANCE_ABOVE_1 = "The tool sensor distance above to start";
        private const string Log_TOOLSENSOR_DISTANCE_ABOVE_2 = "must be greater than 0.";
        private const string Log_TOOLTIP_IN_EXTREME_CORNER = "The tool tip is in an extreme corner of the sensor.";
        private const string Log_TOOLTIP_OUTSIDE_SENSOR_POSITION = "The tool tip is outside the sensor position.";
        private const string Log_TOOLTIP_OUT_OF_BOUNDS_BETWEEN_0_AND_100_ON_X_AXIS = "The tool tip is out of bounds (between 0 and 100) on the X axis.";
        private const string Log_TOOL_SENSOR_DISABLED = "The tool sensor is disabled in the calibration.";
        private const string Log_ThirdPoseNull = "The dual-tip offset for the third pose is not set.";
        private const string Log_ToolSensorCantBeNull = "The tool sensor must be set.";
        private const string Log_VALUES_OUT_OF_ROI = "The values are outside the region of interest.";
    }
}
