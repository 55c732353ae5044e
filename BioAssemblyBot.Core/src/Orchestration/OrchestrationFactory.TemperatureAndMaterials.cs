/*
 * Builds chains of robot steps for showing a scan area, calibrating the displacement sensor, the
 * tool sensor and stage height, switching temperature controllers, and changing project material
 * properties, and returns each chain in an OrchestratalToken. Steps are linked with Then, which
 * puts one step after another, or attached with Add to a step that comes earlier in the chain. The
 * token wraps the first step of each chain, so that step decides where a run begins. Most
 * temperature, material and snapshot methods build one step, or two in the pressure case.
 * Calibration chains move home, measure the tool, then act.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.ComputerVision;
using BioAssemblyBot.Core.BioStorageBotController;
using BioAssemblyBot.Core.Calibration.ToolSensor;
using BioAssemblyBot.Core.GantryController;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.ImagerController;
using BioAssemblyBot.Core.IncubatorController;
using BioAssemblyBot.Core.Microcontroller;
using BioAssemblyBot.Core.MicroscopeController;
using BioAssemblyBot.Core.Orchestration.Calibration;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.Interfaces;
using BioAssemblyBot.Core.Orchestration.Materials;
using BioAssemblyBot.Core.Orchestration.Movement;
using BioAssemblyBot.Core.Orchestration.Movement.Speed;
using BioAssemblyBot.Core.Orchestration.Scanning;
using BioAssemblyBot.Core.Orchestration.Stage;
using BioAssemblyBot.Core.Orchestration.StorageBays;
using BioAssemblyBot.Core.Orchestration.Temperature;
using BioAssemblyBot.Core.Orchestration.ToolMeasurement;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Pipette;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.Temperature;
using BioAssemblyBot.Core.ToolSensor;
using System;
using System.Linq;

namespace BioAssemblyBot.Core.Orchestration
{
    public sealed partial class OrchestrationFactory
    {
        /// <summary>
        /// Builds the chain: leave any non-primary stage, fetch a displacement sensor only when no
        /// tool is held, move to the stage if a move is needed, then run the scan. Returns null
        /// when the robot holds no tool and no storage bay is found for a displacement sensor, so
        /// callers must handle a null token.
        /// </summary>
        public static OrchestratalToken CreateShowScanAreaOrchestration(IEventSender eventSender, IRobotProvider robot, IDisplacementProvider sensor, IMicrocontroller microcontroller, IPhysicalProvider physicalProvider, IBioStorageBotController bioStorageBotController, IGantryController gantryController, IImagerController imagerController, IIncubatorController incubatorController, IMicroscopeController microscopeController, IPipetteController pipette8ChannelController, IStage stage, double x, double y, double width, double depth, double height, double resolution, bool useCustomToolOrientation, double toolU, double toolV, double toolW)
        {
            ReturnFromNonPrimaryStagePointListBaseOrchestration returnFromNonPrimaryStagePointListOrchestrarion = new ReturnFromNonPrimaryStagePointListBaseOrchestration(robot, eventSender, physicalProvider) { Name = BioAssemblyBotResources.ScanArea_TaskName };

            // Looks up the bay to fetch a displacement sensor from, in case the robot is not
            // holding a tool.
            StorageBay storageBay = physicalProvider.GetFirstStorageBay(ToolType.DisplacementSensor, true);

            Tool currentTool = physicalProvider.Robot.CurrentTool();

            // Null is returned only when both are missing; if either one is present, the build
            // goes on.
            if (currentTool == null && storageBay == null)
                return null;

            IOrchestration orchestrationRetreiveTool = null;

            string wrongToolToUseMessage;

            // Reaching here with no current tool means storageBay is not null, because of the
            // early return above, so the bay check cannot dereference null. If a tool is already
            // held, no fetch step is added, whatever that tool is.
            if ((currentTool == null) && (storageBay.IsAppropriateToolType(ToolType.DisplacementSensor, out wrongToolToUseMessage)))
            {
                orchestrationRetreiveTool = CreateRetrieveToolOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, incubatorController, microscopeController, pipette8ChannelController, storageBay, true).Orchestration;
            }

           // A null token means no move-to-stage step was built, and the scan then follows the
           // fetch step directly or runs as the first step.
           OrchestratalToken moveOrchestrationToken = CreateMoveToStageOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, stage);

            ShowScanAreaOrchestration scanOrchestration = new ShowScanAreaOrchestration(robot, sensor, physicalProvider, microcontroller, stage, x, y, width, depth, height, resolution, useCustomToolOrientation, toolU, toolV, toolW);

            IOrchestration resultOrchestration = null;

            if (moveOrchestrationToken != null)
            {
                // Picks the first step after the return step: the tool fetch if one was built,
                // otherwise the move. For example, with a tool already held and a move token
                // present, resultOrchestration is the move step and the scan is attached to it
                // below.
                resultOrchestration = orchestrationRetreiveTool ?? moveOrchestrationToken.Orchestration;
                orchestrationRetreiveTool?.Then(moveOrchestrationToken.Orchestration);
                // The scan is attached to the move step with Add, not Then, whether or not a fetch
                // step comes before the move.
                moveOrchestrationToken.Orchestration.Add(scanOrchestration);

            }
            else
            {
                resultOrchestration = orchestrationRetreiveTool ?? scanOrchestration;
                orchestrationRetreiveTool?.Then(scanOrchestration);
            }

            // The return-from-non-primary-stage step always runs first, before any fetch, move or
            // scan step.
            returnFromNonPrimaryStagePointListOrchestrarion.Then(resultOrchestration);

            // Wraps the chain in a Components.Orchestration named with the scan-area task name,
            // with the return step at its head.
            return new OrchestratalToken(new Components.Orchestration(BioAssemblyBotResources.ScanArea_TaskName, returnFromNonPrimaryStagePointListOrchestrarion));
        }

        /// <summary>
        /// Builds the displacement-sensor target calibration: precondition check, high storage-bay
        /// speed, move home with a tool measurement attached, set the target from the recorded
        /// start pose, set speed again, then move home a second time.
        /// </summary>
        public static OrchestratalToken CreateSetDisplacementSensorTargetOrchestration(IEventSender eventSender, IRobotProvider robot, IPhysicalProvider physicalProvider, IBioStorageBotController bioStorageBotController, IGantryController gantryController, IImagerController imagerController, IIncubatorController incubatorController, IMicroscopeController microscopeController, IPipetteController pipette8ChannelController, IGpioManager io, IDualCameraToolSensor toolSensor)
        {
            // Selects the default tool before reading the pose, so the pose below is in that
            // tool's frame.
            robot.SetTool((int)ToolTypes.Default);

            // The start position is read now, while the chain is being built, not when it runs;
            // the target step later uses this pose as it stood at build time.
            SixAxisPoint startPosition = robot.GetFullPositionAsSixAxisPoint((int)ToolTypes.Default);

            SetDisplacementSensorTargetPreconditionCheckOrchestration setDisplacementSensorTargetPreconditionCheckOrchestration
                = new SetDisplacementSensorTargetPreconditionCheckOrchestration(physicalProvider, robot);

            SpeedOrchestration setSpeedHighOrchestration
                = new SpeedOrchestration(robot, eventSender, SpeedType.StorageBay, SpeedSetting.High);

            IOrchestration orchestrationMoveHome =
                CreateMoveHomeOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, incubatorController, microscopeController, pipette8ChannelController).Orchestration;

            MeasureToolOrchestration measureToolOrchestration
                = new MeasureToolOrchestration(robot, physicalProvider, io, toolSensor, true, true);

            // If the tool measurement is rolled back, this step moves the robot away from the tool
            // sensor.
            measureToolOrchestration.WhenRolledBack(new MoveAwayFromToolSensorOrchestration(robot, physicalProvider));

            SetDisplacementSensorTargetOrchestration setDisplacementSensorTargetOrchestration
                = new SetDisplacementSensorTargetOrchestration(robot, physicalProvider, eventSender, startPosition);

            SpeedOrchestration setSpeedDefaultOrchestration
                = new SpeedOrchestration(robot, eventSender, SpeedType.StorageBay, SpeedSetting.High);

            IOrchestration orchestrationMoveHomeAfterTargetScan =
                CreateMoveHomeOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, incubatorController, microscopeController, pipette8ChannelController, true, true).Orchestration;

            // The precondition check is the head of the chain, so a failed check comes before any
            // speed change or motion.
            setDisplacementSensorTargetPreconditionCheckOrchestration
                .Then(setSpeedHighOrchestration)
                .Then(orchestrationMoveHome);

            // The tool measurement is attached to the first move-home step with Add; the rest of
            // the chain continues from the measurement step.
            orchestrationMoveHome.Add(measureToolOrchestration);

            measureToolOrchestration
                .Then(setDisplacementSensorTargetOrchestration)
                .Then(setSpeedDefaultOrchestration)
            .Then(orchestrationMoveHomeAfterTargetScan);

            // Unlike the scan-area and measure-tool chains, the token wraps the precondition step
            // directly, with no named Components.Orchestration around it.
            return new OrchestratalToken(setDisplacementSensorTargetPreconditionCheckOrchestration);
        }

        /// <summary>
        /// Wraps a single offset-setting step; no move home or tool measurement comes before it
        /// here.
        /// </summary>
        public static OrchestratalToken CreateSetDisplacementSensorOffsetOrchestration(IEventSender eventSender, IRobotProvider robot, IPhysicalProvider physicalProvider)
        {
            SetDisplacementSensorOffsetOrchestration setDisplacementSensorOffsetOrchestration
                = new SetDisplacementSensorOffsetOrchestration(robot, physicalProvider, eventSender);

            return new OrchestratalToken(setDisplacementSensorOffsetOrchestration);
        }

        /// <summary>
        /// Wraps a single tool-sensor pose step for the given orientation, with no move home before
        /// it.
        /// </summary>
        public static OrchestratalToken CreateSetToolSensorPoseOrchestration(IEventSender eventSender, IRobotProvider robot, IPhysicalProvider physicalProvider, IGpioManager io, IDualCameraToolSensor toolSensor, ToolSensorOrientation orientation)
        {
            SetToolSensorPoseOrchestration setToolSensorPoseOrchestration
                = new SetToolSensorPoseOrchestration(robot, physicalProvider, io, eventSender, toolSensor, orientation);

            return new OrchestratalToken(setToolSensorPoseOrchestration);
        }

        /// <summary>
        /// Passes the mode and target temperature straight to the stage temperature step; no range
        /// check is made here.
        /// </summary>
        public static OrchestratalToken CreateStartStageTemperatureControlOrchestration(IPhysicalProvider physical, TemperatureOperationMode mode, float temperature)
        {
            var orchestration = new StartStageTemperatureControlOrchestration(
                physicalProvider: physical,
                mode: mode,
                temperature: temperature
            );

            return new OrchestratalToken(orchestration);
        }

        /// <summary>
        /// Wraps a single step that stops stage temperature control.
        /// </summary>
        public static OrchestratalToken CreateStopStageTemperatureControlOrchestration(IPhysicalProvider physical)
        {
            var orchestration = new StopStageTemperatureControlOrchestration(
                physicalProvider: physical
            );

            return new OrchestratalToken(orchestration);
        }

        /// <summary>
        /// Passes the mode and temperature straight to the media-container temperature step, like
        /// the stage variant.
        /// </summary>
        public static OrchestratalToken CreateStartMediaContainerTemperatureControlOrchestration(IPhysicalProvider physical, TemperatureOperationMode mode, float temperature)
        {
            var orchestration = new StartMediaContainerTemperatureControlOrchestration(
                physicalProvider: physical,
                mode: mode,
                temperature: temperature
            );

            return new OrchestratalToken(orchestration);
        }

        /// <summary>
        /// Wraps a single step that stops media-container temperature control.
        /// </summary>
        public static OrchestratalToken CreateStopMediaContainerTemperatureControlOrchestration(IPhysicalProvider physical)
        {
            var orchestration = new StopMediaContainerTemperatureControlOrchestration(
                physicalProvider: physical
            );

            return new OrchestratalToken(orchestration);
        }

        /// <summary>
        /// Here the operation mode is nullable and is passed on as given, null included; the bay
        /// number is not checked here.
        /// </summary>
        public static OrchestratalToken CreateStartStorageBayTemperatureControlOrchestration(IPhysicalProvider physical, int bayNumber, float temperature, TemperatureOperationMode? temperatureOperationMode)
        {
            var orchestration = new StartStorageBayTemperatureControlOrchestration(
                physicalProvider: physical,
                bayNumber: bayNumber,
                temperature: temperature,
                temperatureOperationMode: temperatureOperationMode
            );

            return new OrchestratalToken(orchestration);
        }

        /// <summary>
        /// Stops temperature control for the given bay number only.
        /// </summary>
        public static OrchestratalToken CreateStopStorageBayTemperatureControlOrchestration(IPhysicalProvider physical, int bayNumber)
        {
            var orchestration = new StopStorageBayTemperatureControlOrchestration(
                physicalProvider: physical,
                bayNumber: bayNumber
            );

            return new OrchestratalToken(orchestration);
        }

        /// <summary>
        /// The shutoff time is nullable and is passed on unchanged, null included.
        /// </summary>
        public static OrchestratalToken CreateSetTemperatureControlShutoffTimeOrchestration(IPhysicalProvider physical, DateTime? shutoffTime)
        {
            var orchestration = new SetTemperatureControlShutoffTimeOrchestration(
                physicalProvider: physical,
                shutoffTime: shutoffTime
            );

            return new OrchestratalToken(orchestration);
        }

        /// <summary>
        /// Wraps one step that stops all temperature controllers.
        /// </summary>
        public static OrchestratalToken CreateStopAllTemperatureControllersOrchestration(IPhysicalProvider physical)
        {
            var orchestration = new StopAllTemperatureControllersOrchestration(
                physicalProvider: physical
            );

            return new OrchestratalToken(orchestration);
        }

        /// <summary>
        /// Describes the edit as a ProjectMaterialPropertyChange that names the project, the
        /// material, the property and the new value. The speed, acceleration and start-delay
        /// methods use the same pattern with a different property.
        /// </summary>
        public static OrchestratalToken CreateSetProjectMaterialTemperatureOrchestration(IPhysicalProvider physical, IPrintProvider printer, IProjectProvider projects, Guid projectId, Guid materialId, double temperature)
        {
            var change = new ProjectMaterialPropertyChange(
                projectId: projectId,
                materialId: materialId,
                property: ProjectMaterialProperty.Temperature,
                newValue: temperature
            );

            var orchestration = new SetProjectMaterialPropertyOrchestration(
                physical: physical,
                projects: projects,
                printer: printer,
                change: change
            );

            return new OrchestratalToken(orchestration);
        }

        /// <summary>
        /// Sets both pressures for one material as two separate property changes on the same
        /// project and material.
        /// </summary>
        public static OrchestratalToken CreateSetProjectMaterialPressureOrchestration(IPhysicalProvider physical, IPrintProvider printer, IProjectProvider projects, Guid projectId, Guid materialId, double pressure, double secondaryPressure)
        {
            var change = new ProjectMaterialPropertyChange(
                projectId: projectId,
                materialId: materialId,
                property: ProjectMaterialProperty.Pressure,
                newValue: pressure
            );

            var secondarychange = new ProjectMaterialPropertyChange(
                projectId: projectId,
                materialId: materialId,
                property: ProjectMaterialProperty.SecondaryPressure,
                newValue: secondaryPressure
                );

            var orchestration = new SetProjectMaterialPropertyOrchestration(
                physical: physical,
                projects: projects,
                printer: printer,
                change: change
            );

            var secondaryorchestration = new SetProjectMaterialPropertyOrchestration(
                physical: physical,
                projects: projects,
                printer: printer,
                change: secondarychange
            );

            // The primary pressure step runs first and the secondary pressure step follows it; the
            // token wraps the primary step, so the run starts there.
            orchestration.Then(secondaryorchestration);

            return new OrchestratalToken(orchestration);
        }

        /// <summary>
        /// Same one-change pattern with the Speed property.
        /// </summary>
        public static OrchestratalToken CreateSetProjectMaterialSpeedOrchestration(IPhysicalProvider physical, IPrintProvider printer, IProjectProvider projects, Guid projectId, Guid materialId, double speed)
        {
            var change = new ProjectMaterialPropertyChange(
                projectId: projectId,
                materialId: materialId,
                property: ProjectMaterialProperty.Speed,
                newValue: speed
            );

            var orchestration = new SetProjectMaterialPropertyOrchestration(
                physical: physical,
                projects: projects,
                printer: printer,
                change: change
            );

            return new OrchestratalToken(orchestration);
        }

        /// <summary>
        /// Same one-change pattern with the Acceleration property.
        /// </summary>
        public static OrchestratalToken CreateSetProjectMaterialAccelerationOrchestration(IPhysicalProvider physical, IPrintProvider printer, IProjectProvider projects, Guid projectId, Guid materialId, double acceleration)
        {
            var change = new ProjectMaterialPropertyChange(
                projectId: projectId,
                materialId: materialId,
                property: ProjectMaterialProperty.Acceleration,
                newValue: acceleration
            );

            var orchestration = new SetProjectMaterialPropertyOrchestration(
                physical: physical,
                projects: projects,
                printer: printer,
                change: change
            );

            return new OrchestratalToken(orchestration);
        }

        /// <summary>
        /// Same one-change pattern with the StartDelay property.
        /// </summary>
        public static OrchestratalToken CreateSetProjectMaterialStartDelayOrchestration(IPhysicalProvider physical, IPrintProvider printer, IProjectProvider projects, Guid projectId, Guid materialId, double startDelay)
        {
            var change = new ProjectMaterialPropertyChange(
                projectId: projectId,
                materialId: materialId,
                property: ProjectMaterialProperty.StartDelay,
                newValue: startDelay
            );

            var orchestration = new SetProjectMaterialPropertyOrchestration(
                physical: physical,
                projects: projects,
                printer: printer,
                change: change
            );

            return new OrchestratalToken(orchestration);
        }

        /// <summary>
        /// Wraps one step that captures snapshots from the dual-camera tool sensor, with no robot
        /// motion.
        /// </summary>
        public static OrchestratalToken CreateCaptureSnapshotsOrchestration(IDualCameraToolSensor toolSensor)
        {
            var orchestration = new CaptureSnapshotsOrchestration(
                toolSensor: toolSensor
            );

            return new OrchestratalToken(orchestration);
        }

/// <summary>
/// Moves home and measures the current tool with useCache false. The all-poses variant below
/// differs only in passing useCache true.
/// </summary>
public static OrchestratalToken CreateMeasureToolOrchestration(IEventSender eventSender,
  IRobotProvider robot, IPhysicalProvider physicalProvider, IBioStorageBotController bioStorageBotController,
  IGantryController gantryController, IImagerController imagerController, IIncubatorController incubatorController,
  IMicroscopeController microscopeController, IPipetteController pipette8ChannelController, IGpioManager io,
  IDualCameraToolSensor toolSensor)
{
  var moveHome = CreateMoveHomeOrchestration(robot, eventSender, physicalProvider, bioStorageBotController,
    gantryController, imagerController, incubatorController, microscopeController, pipette8ChannelController).Orchestration;

  var measureTool = new MeasureToolOrchestration(
    robot: robot,
    physicalProvider: physicalProvider,
    io: io,
    toolSensor: toolSensor,
    useCache: false
  );

  // If the measurement is rolled back, the robot moves away from the tool sensor.
  measureTool.WhenRolledBack(new MoveAwayFromToolSensorOrchestration(robot, physicalProvider));


  moveHome.Add(measureTool);

  // Both measure-tool methods give the wrapper the same MeasureTool name.
  return new OrchestratalToken(new Components.Orchestration(moveHome) { Name = BioAssemblyBotResources.MeasureTool });
}
/// <summary>
/// Same chain as the method above, but with useCache set to true for the measurement step.
/// </summary>
public static OrchestratalToken CreateMeasureToolAllPosesOrchestration(IEventSender eventSender,
  IRobotProvider robot, IPhysicalProvider physicalProvider, IBioStorageBotController bioStorageBotController,
  IGantryController gantryController, IImagerController imagerController, IIncubatorController incubatorController,
  IMicroscopeController microscopeController, IPipetteController pipette8ChannelController, IGpioManager io,
  IDualCameraToolSensor toolSensor)
{
  var moveHome = CreateMoveHomeOrchestration(robot, eventSender, physicalProvider, bioStorageBotController,
    gantryController, imagerController, incubatorController, microscopeController, pipette8ChannelController).Orchestration;

  var measureTool = new MeasureToolOrchestration(
    robot: robot,
    physicalProvider: physicalProvider,
    io: io,
    toolSensor: toolSensor,
    useCache: true
  );

  measureTool.WhenRolledBack(new MoveAwayFromToolSensorOrchestration(robot, physicalProvider));


  moveHome.Add(measureTool);

  return new OrchestratalToken(new Components.Orchestration(moveHome) { Name = BioAssemblyBotResources.MeasureTool });
}
/// <summary>
/// Calibrates stage height: high speed, move home with a cached tool measurement, speed again, move
/// home, default speed, an optional move to the stage, the raised pose, the recorded pose, then the
/// height step.
/// </summary>
public static OrchestratalToken CreateSetStageHeightOrchestration(IEventSender eventSender,
  IRobotProvider robot, IPhysicalProvider physicalProvider,
  IBioStorageBotController bioStorageBotController, IGantryController gantryController,
  IImagerController imagerController, IIncubatorController incubatorController,
  IMicroscopeController microscopeController, IPipetteController pipette8ChannelController,
  IGpioManager io, IDualCameraToolSensor toolSensor)
{
  // The position is read while the chain is being built, so the stage is chosen from where the
  // robot stands when this method is called.
  var currentPosition = robot.Position;

  // moveToStage Orchestration uses machine position to determine the current stage the machine is over; a limitation
  // when more stages are commissioned than the bot can support. For this reason we'll get here via StageCrud which
  // uses currentPosition to determine the current stage
  var stages = physicalProvider.Stages
    .Where(x => x.Contains2D(currentPosition))
    .ToList();

  // Exactly one stage must contain the current XY position. Zero matches, or overlapping stages
  // that give two or more, throw with the X and Y in the message.
  if (stages == null || stages.Count != 1)
    throw new Exception(string.Format(BioAssemblyBotResources.InvalidZeroStageErrorMessage,
      currentPosition.X, currentPosition.Y));

  var stage = stages.First();

  robot.SetTool((int)ToolTypes.Default);

  // This pose, lifted in Z by the fudge factor, is the first point visited over the stage. For
  // example, a Z of 50 with a factor of 20 gives a target Z of 70.
  var stage_gantry_pos = robot.GetFullPositionAsSixAxisPoint((int)ToolTypes.Default);
  stage_gantry_pos.XYZ.Z += physicalProvider.CalibrationValues.Default.ZAvoidOtherObjectsFudgeFactor;

  // Read again so the measurement pose keeps the robot's Z as it was when the chain was built, not
  // the raised Z.
  var stage_pos = robot.GetFullPositionAsSixAxisPoint((int)ToolTypes.Default);

  var setSpeedHigh = new SpeedOrchestration(robot, eventSender, SpeedType.Default, SpeedSetting.High);

  var moveHome = CreateMoveHomeOrchestration(robot, eventSender, physicalProvider, bioStorageBotController,
    gantryController, imagerController, incubatorController, microscopeController,
    pipette8ChannelController).Orchestration;

  // useCache is true here, like the all-poses measurement.
  var measureTool = new MeasureToolOrchestration(robot, physicalProvider, io,
    toolSensor, useCache: true);
  measureTool.WhenRolledBack(new MoveAwayFromToolSensorOrchestration(robot, physicalProvider));
  var setSpeedDefault = new SpeedOrchestration(robot, eventSender, SpeedType.Default, SpeedSetting.High);
  var moveHomeAfterStageScan = CreateMoveHomeOrchestration(robot, eventSender, physicalProvider, bioStorageBotController,
    gantryController, imagerController, incubatorController, microscopeController,
    pipette8ChannelController, true, true).Orchestration;

  var toolMetrologyDefaultSpeed = new SpeedOrchestration(robot, eventSender, SpeedType.Default, SpeedSetting.Default);
  // The ?. gives null when no move-to-stage token is built, and the branch below then skips that
  // step.
  var moveToStagePosition = CreateMoveToStageOrchestration(robot, eventSender, physicalProvider, bioStorageBotController,
    gantryController, imagerController, stage)?.Orchestration;

  var lidStageGantryPosition = new MoveOrchestration(robot, eventSender, destination: stage_gantry_pos,
    local: (int)ToolTypes.Default, arm: RobotPartArm.All);

  var moveForStageHeightCalibration = new MoveOrchestration(robot, eventSender, destination: stage_pos,
    local: (int)ToolTypes.Default, arm: RobotPartArm.All);

  var setStageHeight = new SetStageHeightOrchestration(robot, physicalProvider, eventSender,
    measurementPosition: stage_pos);

  // The high-speed step is the head of the chain, and the measurement is attached to the first
  // move-home step with Add.
  setSpeedHigh.Then(moveHome);
  moveHome.Add(measureTool);
  measureTool.Then(setSpeedDefault).Then(moveHomeAfterStageScan)
    .Then(toolMetrologyDefaultSpeed);

  // When a move to the stage exists, the raised-pose move is attached to it with Add; otherwise it
  // follows the default-speed step directly.
  if (moveToStagePosition != null)
  {
    toolMetrologyDefaultSpeed.Then(moveToStagePosition);
    moveToStagePosition.Add(lidStageGantryPosition);
  }
  else
    toolMetrologyDefaultSpeed.Then(lidStageGantryPosition);

  // The robot reaches the raised pose, moves to the recorded pose, then sets the stage height
  // using that same recorded pose as the measurement position.
  lidStageGantryPosition.Then(moveForStageHeightCalibration).Then(setStageHeight);
  // The named wrapper starts at the high-speed step, so the whole chain runs from there.
  return new OrchestratalToken(new Components.Orchestration(setSpeedHigh)
  {
    Name = BioAssemblyBotResources.CalibrationSetStageHeight
  });
}
  }
}
