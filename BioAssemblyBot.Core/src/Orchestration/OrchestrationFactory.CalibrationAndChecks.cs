/*
 * Builds composite orchestrations for calibration and checks: measuring the ring light beam
 * profile, calibrating temperature bias bay by bay, preparing temperatures, running the servo
 * self-test, checking tool types, sending a tool-change event and acquiring a height map. Steps
 * are chained with Then, given rollback steps with WhenRolledBack, and the head step is wrapped in
 * an Orchestration and an OrchestratalToken. Calibration work runs between a tool retrieve and a
 * tool return built by the factory's retrieve and return methods. Light and tool state is read
 * when the orchestration is built, not when it runs. Methods return null when there is nothing to
 * do, and throw for unsupported robot types or series.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BAB_Service_Lib.Print;
using BioAssemblyBot.Core.BioStorageBotController;
using BioAssemblyBot.Core.GantryController;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.IncubatorController;
using BioAssemblyBot.Core.Microcontroller;
using BioAssemblyBot.Core.MicroscopeController;
using BioAssemblyBot.Core.Orchestration.Calibration.RingLight;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.Demo._200;
using BioAssemblyBot.Core.Orchestration.Demo._400;
using BioAssemblyBot.Core.Orchestration.General;
using BioAssemblyBot.Core.Orchestration.Interfaces;
using BioAssemblyBot.Core.Orchestration.Lights;
using BioAssemblyBot.Core.Orchestration.Movement;
using BioAssemblyBot.Core.Orchestration.Movement.ImpactDetection;
using BioAssemblyBot.Core.Orchestration.Movement.Speed;
using BioAssemblyBot.Core.Orchestration.ModularStage;
using BioAssemblyBot.Core.Orchestration.Scanning;
using BioAssemblyBot.Core.Orchestration.Temperature;
using BioAssemblyBot.Core.Orchestration.ToolDetectTests;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.ModularStage.Insert;
using BioAssemblyBot.Core.Physical.ModularStage;
using BioAssemblyBot.Core.Pipette;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.ImagerController;
using BioAssemblyBot.Core.Scanning;
using BioAssemblyBot.Core.Temperature;
using log4net;

namespace BioAssemblyBot.Core.Orchestration
{
    public sealed partial class OrchestrationFactory
    {
        /// <summary>
        /// Creates an orchestration capable of measuring the beam profile of the ring light.
        /// </summary>
        public static OrchestratalToken CreateRingLightBeamProfileDeterminationOrchestration(IRobotProvider robot, IMicrocontroller microcontroller, IEventSender eventSender, IPhysicalProvider physicalProvider, IBioStorageBotController bioStorageBotController, IGantryController gantryController, IImagerController imagerController, IIncubatorController incubatorController, IMicroscopeController microscopeController, IPipetteController pipette8ChannelController, StorageBay storageBay, IGpioManager io, EventHandler<EventArgs> outputHandler)
        {
            // The finished run is: retrieve the bay's tool, lights off, optional stage power-on,
            // home and prepare, measure, optional stage power-off, move out of the sensor, clean
            // up, restore lights, then return the tool.
            log.Debug("Create a ring light beam profile determination orchestration.");

            // The light state is read now, at build time. The last cleanup step sets the lights
            // back to this captured value, so later changes before the run are not taken into
            // account.
            var originalLightsState = io.Lights;
            var currentTool = storageBay.ToolHolder.CurrentTool();
            // With no tool in the bay there is nothing to measure with, so the caller gets null
            // and must handle it.
            if (currentTool == null)
            {
                log.Debug($"Ring light beam profile determination orchestration was requested for bay {storageBay.Number} but the bay does not have a tool.");
                return null;
            }

            // The tool's type and identifier are fixed here. Every step built below works with
            // this tool, even if the bay's contents change before the run.
            var toolType = currentTool.ToolType;
            var toolGuid = currentTool.Identifier;

            // This step is the head of the measurement chain. NextSibling later links the tool
            // retrieve to it.
            var setLightsOffOrchestration = new SetLightsOrchestration(io, physicalProvider, false);

            // Create stage power on orchestration
            var modularStage = physicalProvider.ModularStages.FirstOrDefault();
            // The sensor insert is null when there is no stage or the first stage has no
            // LightSensorModularStageInsert. It is passed to the power steps as it stands.
            var lightSensor = modularStage?.Inserts.FirstOrDefault(x => x is LightSensorModularStageInsert) as LightSensorModularStageInsert;
            IOrchestration powerOnOrchestration;
            // With a stage, the chain is lights off, stage power on, then high speed. Without one,
            // the power step is skipped and high speed follows lights off directly.
            if (modularStage != null)
            {
                var stagePowerOnOrchestration = new SetModularStagePowerOrchestration(modularStage, lightSensor, true, io, robot);

                powerOnOrchestration = setLightsOffOrchestration
                    .Then(stagePowerOnOrchestration)
                    .Then(new SpeedOrchestration(robot, eventSender, SpeedType.HotUvLightMeasurement, SpeedSetting.High));
            }
            else
            {
                powerOnOrchestration = setLightsOffOrchestration
                    .Then(new SpeedOrchestration(robot, eventSender, SpeedType.HotUvLightMeasurement, SpeedSetting.High));
            }

            // Homes the tool to the sensor, and a full move home is the rollback if that fails. It
            // then turns impact detection on and drops to low speed for the approach and
            // measurement moves.
            var moveAndPrepOrchestration = powerOnOrchestration
                .Then(new HomeToSensorSafetyOrchestration(robot, eventSender, toolType, 
                    $"Waiting for {toolType.ToDescription()} to reach Home to allow updating the Ring Light Beam Profile."))
                .WhenRolledBack(CreateMoveHomeOrchestration(
                        robot, eventSender, physicalProvider, bioStorageBotController, 
                        gantryController, imagerController, incubatorController, 
                        microscopeController, pipette8ChannelController, 
                        true, true, null, true, true).Orchestration)
                .Then(new ImpactDetectionOrchestration(robot, eventSender, true, true))
                .Then(new SpeedOrchestration(robot, eventSender, SpeedType.HotUvLightMeasurement, SpeedSetting.Low));

            // Create movement safety orchestrations
            var toolSensorSafetyOrchestration = new MoveIntoSensorOrchestration(robot, eventSender, toolType,
                $"Waiting for {toolType.ToDescription()} to reach Sensor to allow updating the Ring Light Beam Profile.");
            // This one instance is the shared rollback for all three measurement steps below. If
            // any of them fails, the tool moves into the sensor, moves back out, speeds up and
            // runs the home-to-sensor safety rollback.
            toolSensorSafetyOrchestration.Add(new MoveOutOfSensorOrchestration(robot, eventSender, toolType, 
                $"Waiting for movement out of Sensor following update of the Ring Light Beam Profile..."));
            toolSensorSafetyOrchestration.Add(new SpeedOrchestration(robot, eventSender, SpeedType.HotUvLightMeasurement, SpeedSetting.High));
            // The home-to-sensor safety rollback is the last step of the shared rollback, so a
            // failed measurement ends with the tool homed.
            toolSensorSafetyOrchestration.Add(new HomeToSensorSafetyRollback(robot, eventSender, toolType));

            // Create main measurement orchestration
            var measurementOrchestration = moveAndPrepOrchestration
                .Then(new MoveIntoSensorOrchestration(robot, eventSender, toolType,
                    $"Waiting for {toolType.ToDescription()} to reach Sensor to allow updating the Ring Light Beam Profile."))
                .WhenRolledBack(toolSensorSafetyOrchestration)
                .Then(new DetermineRingLightBeamProfileOrchestration(robot, io, physicalProvider, toolType, toolGuid, 
                    $"Waiting for {toolType.ToDescription()} to be in position to measure the Ring Light Beam Profile..."))
                .WhenRolledBack(toolSensorSafetyOrchestration)
                .HandlesUpdateMessagesWith(outputHandler)
                .Then(new MoveIntoSensorOrchestration(robot, eventSender, toolType,
                        $"Waiting for {toolType.ToDescription()} to reach Sensor to allow updating the Ring Light Beam Profile."))
                .WhenRolledBack(toolSensorSafetyOrchestration);

            // Add stage power off orchestration
            IOrchestration powerOffOrchestration;
            // The measurement chain above moves into the sensor, determines the profile (reporting
            // progress to outputHandler), and moves into the sensor again. The stage is then
            // powered off with the same stage and insert that were powered on, before the tool
            // moves out.
            if (modularStage != null)
            {
                var stagePowerOffOrchestration = new SetModularStagePowerOrchestration(modularStage, lightSensor, false, io, robot);
                powerOffOrchestration = measurementOrchestration
                    .Then(stagePowerOffOrchestration)
                    .Then(new MoveOutOfSensorOrchestration(robot, eventSender, toolType, 
                        $"Waiting for movement out of Sensor following update of the Ring Light Beam Profile..."));
            }
            else
            {
                // Without a stage, the move out of the sensor follows the measurement directly.
                powerOffOrchestration = measurementOrchestration
                    .Then(new MoveOutOfSensorOrchestration(robot, eventSender, toolType, 
                        $"Waiting for movement out of Sensor following update of the Ring Light Beam Profile..."));
            }

            // Cleanup restores high speed and turns impact detection off. It runs the
            // home-to-sensor rollback as a forward step, with a full move home if that fails.
            // Finally it puts the lights back to the state captured at build time.
            var cleanupOrchestration = powerOffOrchestration
                .Then(new SpeedOrchestration(robot, eventSender, SpeedType.HotUvLightMeasurement, SpeedSetting.High))
                .Then(new ImpactDetectionOrchestration(robot, eventSender, false, false))
                .Then(new HomeToSensorSafetyRollback(robot, eventSender, toolType))
                .WhenRolledBack(CreateMoveHomeOrchestration(
                        robot, eventSender, physicalProvider, bioStorageBotController, 
                        gantryController, imagerController, incubatorController, 
                        microscopeController, pipette8ChannelController, 
                        true, true, null, true, true).Orchestration)
                .Then(new SetLightsOrchestration(io, physicalProvider, originalLightsState));

            // Orchestrate tool retrieval and return
            var retrieveTool = CreateRetrieveToolOrchestration(robot, eventSender, physicalProvider, bioStorageBotController,
                gantryController, imagerController, incubatorController, microscopeController, pipette8ChannelController, storageBay, isAllowingDormancyUpdates: true);

            // The retrieve and the return both use the same bay and allow dormancy updates. They
            // are built after the chain and only joined to it by the two NextSibling links.
            var returnTool = CreateReturnToolOrchestration(robot, eventSender, physicalProvider, bioStorageBotController,
                gantryController, imagerController, incubatorController, microscopeController, pipette8ChannelController, storageBay, isAllowingDormancyUpdates: true);

            // These links insert the whole measurement chain between retrieve and return: retrieve
            // continues with the lights-off head, and the cleanup result continues with the tool
            // return.
            retrieveTool.Orchestration.NextSibling = setLightsOffOrchestration;
            cleanupOrchestration.NextSibling = returnTool.Orchestration;

            // The root is the retrieve step, so the run starts by fetching the tool.
            return new OrchestratalToken(new Orchestration.Components.Orchestration(retrieveTool.Orchestration)
            {
                Name = "Update ring light beam profile"
            });
        }

        /// <summary>
        /// Creates an orchestration capable of creating a point list that can be used to for Temperature bias calibration.
        /// </summary>
        public static OrchestratalToken CreateCalibrateTemperatureBiasOrchestration(IRobotProvider robot, IEventSender eventSender,
            IPhysicalProvider physicalProvider, IBioStorageBotController bioStorageBotController, IGantryController gantryController, IImagerController imagerController, IIncubatorController incubatorController, IMicroscopeController microscopeController, IPipetteController pipette8ChannelController, IMicrocontroller microcontroller, IGpioManager io, EventHandler<EventArgs> outputHandler)
        {
            // Only bays that are movable, calibrated (the retrieve refuses a bay that is not), and
            // neither impounded nor observation bays are calibrated. If no bay is left, the method
            // returns null.
            var temperatureBays = physicalProvider.TemperatureStorageBays.ToList().Where(o => !o.IsFixed && o.IsCalibrated && !o.IsImpoundedBay && !o.IsObservationBay).ToList();

            // One sub-orchestration is built per eligible bay, in the order the bays come from the
            // provider.
            var orchestrations = new List<OrchestratalToken>();

            foreach (var temperatureStorageBay in temperatureBays)
            {
                var subOrchestration = CreateCalibrateTemperatureBiasSubOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, incubatorController, microscopeController, pipette8ChannelController, temperatureStorageBay, outputHandler);

                orchestrations.Add(subOrchestration);
            }

            // Every eligible bay yields a token, so the list is empty only when the filter left no
            // bay.
            if (!orchestrations.Any())
            {
                log.Info("There are no unfixed, uncalibrated temperature bays.");
                return null;
            }

            // When the lights are on at build time, a toggle step runs before the first bay and
            // another after the last, so two toggles leave the lights as they were. When they are
            // off, no toggle is added.
            var setLightsOn = io.Lights;

            IOrchestration setLightsOffOrchestration = null;
            if (setLightsOn)
            {
                setLightsOffOrchestration = new ToggleLightOrchestration(microcontroller, io, physicalProvider);
            }

            if (setLightsOffOrchestration != null && orchestrations.Any())
            {
                // Link the sequence
                var firstOrchestration = setLightsOffOrchestration;
                // Example with three bays: toggle, bay 1, bay 2, bay 3, toggle. Each Then
                // continues from the previous result, and the root is the first toggle.
                var currentOrchestration = firstOrchestration.Then(orchestrations[0].Orchestration);

                for (int i = 1; i < orchestrations.Count; i++)
                {
                    currentOrchestration = currentOrchestration.Then(orchestrations[i].Orchestration);
                }

                currentOrchestration = currentOrchestration?.Then(new ToggleLightOrchestration(microcontroller, io, physicalProvider));

                return new OrchestratalToken(new Orchestration.Components.Orchestration(firstOrchestration)
                {
                    Name = "Calibrate Temperature Bias"
                });
            }
            else
            {
                // Link the sequence
                if (orchestrations.Any())
                {
                    // Without lights, the first bay's orchestration is the root. Each further bay
                    // is appended in turn, and a single bay runs on its own.
                    var firstOrchestration = orchestrations[0].Orchestration;
                    if (orchestrations.Count > 1)
                    {
                        var currentOrchestration = firstOrchestration;
                        for (int i = 1; i < orchestrations.Count; i++)
                        {
                            currentOrchestration = currentOrchestration.Then(orchestrations[i].Orchestration);
                        }
                    }

                    return new OrchestratalToken(new Orchestration.Components.Orchestration(firstOrchestration)
                    {
                        Name = "Calibrate Temperature Bias"
                    });
                }
                else
                {
                    log.Info("There are no unfixed, uncalibrated temperature bays.");
                    return null;
                }
            }
        }

        /// <summary>
        /// Chain for one bay: wait 20 s, average the bay holder's temperature, retrieve the tool,
        /// wait 20 s, average the robot holder's temperature, return the tool, then set the bias
        /// for the bay's holder. That is 40 s of fixed delay per bay, so three bays add 120 s plus
        /// movement.
        /// </summary>
        static OrchestratalToken CreateCalibrateTemperatureBiasSubOrchestration(IRobotProvider robot, IEventSender eventSender,
            IPhysicalProvider physicalProvider, IBioStorageBotController bioStorageBotController, IGantryController gantryController, IImagerController imagerController, IIncubatorController incubatorController, IMicroscopeController microscopeController, IPipetteController pipette8ChannelController, TemperatureStorageBay temperatureStorageBay, EventHandler<EventArgs> outputHandler)
        {
            //Retrieve the correct tool.
            var retrieveTool = CreateRetrieveToolOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, incubatorController, microscopeController, pipette8ChannelController, temperatureStorageBay, isAllowingDormancyUpdates: true);

            //Return the tool.
            var returnTool = CreateReturnToolOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, incubatorController, microscopeController, pipette8ChannelController, temperatureStorageBay, isAllowingDormancyUpdates: true);
            // Inception checks are turned off on the return. The same return instance is used as a
            // forward step and as the rollback for two steps.
            returnTool.Orchestration.InceptionChecksEnabled = false;

            // orch is the head of the chain and is what gets wrapped below. The results of the
            // Then calls are not kept.
            var orch = new TimeDelayOrchestration(new TimeSpan(0, 0, 20), eventSender).HandlesUpdateMessagesWith(outputHandler);
            // If the retrieve fails, a full move home is the rollback. Once the tool is held, a
            // failed delay or reading returns the tool instead.
            orch.Then(new GetTemperatureToolHolderAverageOrchestration(temperatureStorageBay.TemperatureToolHolder, false))
                .HandlesUpdateMessagesWith(outputHandler)
                .Then(retrieveTool.Orchestration)
                .WhenRolledBack(CreateMoveHomeOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, incubatorController, microscopeController, pipette8ChannelController, true, true, null, true, true).Orchestration)
                .Then(new TimeDelayOrchestration(new TimeSpan(0, 0, 20), eventSender))
                .WhenRolledBack(returnTool.Orchestration)
                .Then(new GetTemperatureToolHolderAverageOrchestration(physicalProvider.Robot.TemperatureToolHolder, true))
                .HandlesUpdateMessagesWith(outputHandler)
                .WhenRolledBack(returnTool.Orchestration)
                .Then(returnTool.Orchestration)
                .Then(new SetTemperatureBiasCalibrationOrchestration(eventSender, temperatureStorageBay.TemperatureToolHolder));

            // The name includes the bay type, so each bay's part can be told apart within the
            // combined run.
            return new OrchestratalToken(new Orchestration.Components.Orchestration(orch)
            {
                Name = $"Calibrate Temperature Bias for {temperatureStorageBay.Type}"
            });

        }

        public static OrchestratalToken CreatePrepareTemperaturesOrchestration(IRobotProvider robotProvider, IPhysicalProvider physicalProvider, IEventSender eventSender, TemperatureOperationMode? stageMode, float? stageTemperature, List<PrintToolTemperature> printToolTemperatures)
        {
            // The constructor takes the temperature before the mode, the reverse of this method's
            // parameter order.
            return new OrchestratalToken(new PrepareTemperaturesOrchestration(robotProvider, physicalProvider, eventSender, stageTemperature, stageMode, printToolTemperatures));
        }

        public static OrchestratalToken CreateServoSelfTestOrchestration(IRobotProvider robot, IPhysicalProvider physicalProvider, IGpioManager io, IEventSender eventSender)
        {
            OrchestratalToken orchestratalToken;
            // The robot type picks the variant: C4 gets the 400 self-test and T3 gets the 200
            // self-test.
            switch (robot.Robot.RobotType)
            {
                case RobotType.C4:
                    orchestratalToken = new OrchestratalToken(new ServoSelfTest400Orchestration(robot, physicalProvider, io, eventSender));
                    break;

                case RobotType.T3:
                    orchestratalToken = new OrchestratalToken(new ServoSelfTest200Orchestration(robot, physicalProvider, io, eventSender));
                    break;

                // Unknown and any other robot type throw NotImplementedException, so the caller
                // gets an exception rather than null.
                case RobotType.Unknown:
                    throw new NotImplementedException("Unknown Robot type cannot be identified.");

                default:
                    throw new NotImplementedException($"Cannot create orchestration for Robot model {robot.Robot.RobotType}.");
            }
            return orchestratalToken;
        }

        public static OrchestratalToken CreateSendToolChangeEventOrchestration(IEventSender eventSender, StorageBay bay, bool isRetrieving)
        {
            // Wraps a single step that sends the tool-change event for the bay, either retrieving
            // or returning.
            var manualToolChangeOrchestration = new SendToolChangeEvent(eventSender, bay, isRetrieving);
            return new OrchestratalToken(manualToolChangeOrchestration);
        }

        public static OrchestratalToken CreateCheckRobotToolTypeOrchestration(IRobot robot, IEventSender eventSender, ToolType expectedToolType)
        {
            // Wraps a single check of the robot's tool against the expected type.
            var checkRobotToolTypeOrchestration = new CheckRobotToolTypeOrchestration(robot, eventSender, expectedToolType);
            return new OrchestratalToken(checkRobotToolTypeOrchestration);
        }

        public static OrchestratalToken CreateCheckBayToolTypeOrchestration(IEventSender eventSender, StorageBay bay, ToolType expectedToolType)
        {
            // Wraps a single check of the bay's tool against the expected type.
            var checkBayToolTypeOrchestration = new CheckBayToolTypeOrchestration(eventSender, bay, expectedToolType);
            return new OrchestratalToken(checkBayToolTypeOrchestration);
        }

        public static OrchestratalToken CreateAcquireHeightMapOrchestration(IEventSender eventSender,
            IRobotProvider robot,
            IDisplacementProvider sensor, IPhysicalProvider physicalProvider,
            IBioStorageBotController bioStorageBotController, IGantryController gantryController, IImagerController imagerController, IIncubatorController incubatorController, IMicroscopeController microscopeController, IPipetteController pipette8ChannelController, IStage stage, ScanReferenceEnum? scanReference, double x, double y, double width, double depth,
            double height, double resolution, bool isUsingCustomToolOrientation, double toolU, double toolV, double toolW,
            string filename)
        {
            // Takes the first DisplacementSensor bay found with the true flag, falling back to the
            // first DisplacementSensor bay found without it. The result can be null.
            var sensorBay = physicalProvider.GetFirstStorageBay(ToolType.DisplacementSensor, true) ?? physicalProvider.GetFirstStorageBay(ToolType.DisplacementSensor);

            // Retrieve sensor
            StorageBay storageBay = sensorBay;

            // The robot's current tool decides whether a retrieve step is needed.
            var currentTool = physicalProvider.Robot.CurrentTool();

            IOrchestration retrieveOrchestration = null;
            // This step is always built, but it is used only on the final path for series not
            // handled earlier.
            var returnFromNonPrimaryStagePointListBaseOrchestration = new ReturnFromNonPrimaryStagePointListBaseOrchestration(robot, eventSender, physicalProvider)
            {
                Name = "Creating Safe Height Map from non-primary Stage"
            };

            // A retrieve is built only when the robot holds no tool and the bay accepts a
            // displacement sensor. Otherwise no retrieve step is added, and the chain starts at a
            // later step.
            if (currentTool == null && storageBay.IsAppropriateToolType(ToolType.DisplacementSensor, out _))
            {
                retrieveOrchestration = CreateRetrieveToolOrchestration(robot, eventSender, physicalProvider,
                    bioStorageBotController,gantryController,imagerController,incubatorController, microscopeController, pipette8ChannelController, storageBay, isAllowingDormancyUpdates: true).Orchestration;
            }

            OrchestratalToken moveToStageOrchestration = null;
            // Only Series400 moves to the stage before the scan and returns from stage space
            // afterwards.
            if (physicalProvider.ModelSeries == ModelSeries.Series400)
            {
                moveToStageOrchestration = CreateMoveToStageOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, stage);
            }

            // All scan geometry, resolution, orientation and filename values are passed through
            // unchanged.
            var createHeightMapOrchestration = new AcquireHeightMapOrchestration(robot, sensor, physicalProvider, stage, scanReference, x, y, width, depth, height, resolution, isUsingCustomToolOrientation, toolU, toolV, toolW, filename);

            OrchestratalToken returnFromNonPrimaryStageSpaceOrchestrationStep2 = null;
            if (physicalProvider.ModelSeries == ModelSeries.Series400)
            {
                returnFromNonPrimaryStageSpaceOrchestrationStep2 = CreateReturnFromNonPrimaryStageSpaceOrchestration(robot, eventSender, physicalProvider);
            }

            // Return sensor
            var returnOrchestration = CreateReturnToolOrchestration(robot, eventSender, physicalProvider,
                bioStorageBotController, gantryController, imagerController, incubatorController, microscopeController, pipette8ChannelController, storageBay, isAllowingDormancyUpdates: true).Orchestration;

            // The tool return is always built and ends the chain, even when no retrieve step was
            // added.
            IOrchestration orchestration;
            // Both steps are non-null exactly when the series is Series400.
            if (moveToStageOrchestration != null && returnFromNonPrimaryStageSpaceOrchestrationStep2 != null)
            {
                // C4
                // retrieve sensor
                // move to point list stage
                // create height map
                // return sensor
                // return from point list stage
                orchestration = retrieveOrchestration ?? moveToStageOrchestration.Orchestration;

                // The head is the retrieve if there is one, otherwise the move to the stage. The
                // height map is added to the move step, the stage return follows the height map,
                // and the tool return is added to the stage return.
                retrieveOrchestration?.Then(moveToStageOrchestration.Orchestration);
                moveToStageOrchestration.Orchestration.Add(createHeightMapOrchestration);
                createHeightMapOrchestration.Then(returnFromNonPrimaryStageSpaceOrchestrationStep2.Orchestration);
                returnFromNonPrimaryStageSpaceOrchestrationStep2.Orchestration.Add(returnOrchestration);
            }
            else
            {
                // For other series the head is the retrieve, or the height map when there is no
                // retrieve. The tool return follows the height map.
                orchestration = retrieveOrchestration ?? createHeightMapOrchestration;

                // Create height map
                retrieveOrchestration?.Then(createHeightMapOrchestration);
                createHeightMapOrchestration.Then(returnOrchestration);
            }

            // Series200, Series200ClickWell and Series500 wrap the chain directly.
            if ((physicalProvider.ModelSeries == ModelSeries.Series200) || (physicalProvider.ModelSeries == ModelSeries.Series200ClickWell) || physicalProvider.ModelSeries == ModelSeries.Series500)
            {
                // B3 can go directly to Show Results
                return new OrchestratalToken(new Orchestration.Components.Orchestration("Acquire heightmap and show results", orchestration));
            }
            else if ((physicalProvider.ModelSeries == ModelSeries.SeriesQuaviDexLinkLayoutA) || (physicalProvider.ModelSeries == ModelSeries.SeriesQuaviDexLinkLayoutB))
            {
                // QuaviDex Link layouts are rejected only after all the orchestrations above have
                // already been built.
                throw new NotSupportedException($"Series {physicalProvider.ModelSeries} is not expected to use 'Acquire Heightmap' this way.");
            }

            // C8
            returnFromNonPrimaryStagePointListBaseOrchestration.Then(orchestration);

            // Every remaining series, Series400 among them, runs the non-primary-stage base step
            // first and then the chain. The root has the same name as above.
            return new OrchestratalToken(new Orchestration.Components.Orchestration("Acquire heightmap and show results", returnFromNonPrimaryStagePointListBaseOrchestration));
        }
    }
}
