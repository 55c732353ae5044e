/*
 * Builds three calibration routines for the robot out of chained orchestration steps: stage
 * leveling, light head calibration and ring light calibration. Each factory method creates steps,
 * links them with Then, attaches recovery chains with WhenRolledBack, and wraps the result in an
 * OrchestratalToken that callers use to start the run. Every routine first retrieves a tool from a
 * storage bay and ends by returning it. The light routines read the current light state once, when
 * the chain is built, and use that snapshot to decide which light steps to insert and what state
 * to restore.
 */
using System;
using System.Linq;
using BioAssemblyBot.Core.BioStorageBotController;
using BioAssemblyBot.Core.GantryController;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.ImagerController;
using BioAssemblyBot.Core.IncubatorController;
using BioAssemblyBot.Core.LightController;
using BioAssemblyBot.Core.Microcontroller;
using BioAssemblyBot.Core.MicroscopeController;
using BioAssemblyBot.Core.Orchestration.Calibration;
using BioAssemblyBot.Core.Orchestration.Calibration.LightHead;
using BioAssemblyBot.Core.Orchestration.Calibration.RingLight;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.Interfaces;
using BioAssemblyBot.Core.Orchestration.Lights;
using BioAssemblyBot.Core.Orchestration.Movement.ImpactDetection;
using BioAssemblyBot.Core.Orchestration.Movement.Speed;
using BioAssemblyBot.Core.Orchestration.ModularStage;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.ModularStage;
using BioAssemblyBot.Core.Physical.ModularStage.Insert;
using BioAssemblyBot.Core.Pipette;
using BioAssemblyBot.Core.Provider;
using log4net;
using Microsoft.Extensions.Options;
using BioAssemblyBot.Core.Properties;

namespace BioAssemblyBot.Core.Orchestration
{
    #region Factory Pieces

    public sealed partial class OrchestrationFactory
    {
        /// <summary>
        /// Chains tool retrieval, stage-center finding and three leveling passes (center, left,
        /// right), then moves home, returns the tool and saves the leveling results. Each leveling
        /// pass gets its own move-home rollback. The token wraps the retrieval step, so running it
        /// starts the whole sequence from tool pickup.
        /// </summary>
        public static OrchestratalToken CreatePrimaryStageLevelingOrchestration(IRobotProvider robot,
            IEventSender eventSender, IPhysicalProvider physicalProvider,
            IBioStorageBotController bioStorageBotController, IGantryController gantryController,
            IImagerController imagerController, IIncubatorController incubatorController,
            IMicroscopeController microscopeController, IPipetteController pipette8ChannelController,
            IDisplacementProvider displacementProvider, StorageBay bay, EventHandler<EventArgs> outputHandler)
        {
            // Only the inner Orchestration is kept from the retrieval token; it becomes both the
            // head of the chain and the object handed back in the token.
            var setup = CreateRetrieveToolOrchestration(robot, eventSender, physicalProvider,
                    bioStorageBotController, gantryController, imagerController, incubatorController,
                    microscopeController, pipette8ChannelController, bay, true)
                .Orchestration;

            // Each Then result is stored and chained from, so every later step hangs off the
            // previous one, and Name and rollback settings apply to the value Then returns.
            var find = setup
                //Find Stage Center for future Stage Leveling
                //first the generic tool-free orchestration that keeps track of Stage Center position
                .Then(new FindStageAtCenterOrchestration(robot, eventSender, physicalProvider))
                // after stage leveling failure, return Tool to Home position
                .WhenRolledBack(CreateMoveHomeOrchestration(robot,
                        eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController,
                        incubatorController, microscopeController, pipette8ChannelController, true, true, true)
                    .Orchestration);

            //Now do the actual Stage Level finding
            var level_center = find
                .Then(new StageLevelingOrchestration(robot, eventSender, physicalProvider, displacementProvider,
                    SamplingPositionLocation.Center))
                // after stage leveling failure, return Tool to Home position
                .WhenRolledBack(CreateMoveHomeOrchestration(robot,
                        eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController,
                        incubatorController, microscopeController, pipette8ChannelController, true, true, true)
                    .Orchestration)
                .HandlesUpdateMessagesWith(outputHandler);
            // The three leveling passes share one output handler and differ only in sampling
            // position and display name, which lets progress messages identify which pass is
            // running.
            level_center.Name = Strings.Orchestration__Level_Center_Calibration_Plate;

            //Now do the actual Stage Level finding for left Sampling Positions
            var level_left = level_center
                .Then(new StageLevelingOrchestration(robot, eventSender, physicalProvider, displacementProvider,
                    SamplingPositionLocation.Left))
                // after stage leveling failure, return Tool to Home position
                .WhenRolledBack(CreateMoveHomeOrchestration(robot,
                        eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController,
                        incubatorController, microscopeController, pipette8ChannelController, true, true, true)
                    .Orchestration)
                .HandlesUpdateMessagesWith(outputHandler);
            // The left pass is chained from level_center, so it runs only after the center pass.
            level_left.Name = Strings.Orchestration__Level_Left_Calibration_Slide;

            //Now do the actual Stage Level finding for right Sampling Positions
            var level_right = level_left
                .Then(new StageLevelingOrchestration(robot, eventSender, physicalProvider, displacementProvider,
                    SamplingPositionLocation.Right))
                // after stage leveling failure, return Tool to Home position
                .WhenRolledBack(CreateMoveHomeOrchestration(robot,
                        eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController,
                        incubatorController, microscopeController, pipette8ChannelController, true, true, true)
                    .Orchestration)
                .HandlesUpdateMessagesWith(outputHandler);
            // Building each home move with a fresh CreateMoveHomeOrchestration call gives every
            // rollback and the final return trip separate step objects.
            level_right.Name = Strings.Orchestration__Level_Right_Calibration_Slide;

            //Go back to home position after Stage Leveling Success or Failure
            level_right
                .Then(CreateMoveHomeOrchestration(robot,
                        eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController,
                        incubatorController, microscopeController, pipette8ChannelController, true, true, true)
                    .Orchestration)
                //Return Tool to Storage after Stage Leveling Success or Failure
                .Then(CreateReturnToolOrchestration(robot, eventSender, physicalProvider,
                        bioStorageBotController, gantryController, imagerController, incubatorController,
                        microscopeController, pipette8ChannelController, bay, true)
                    .Orchestration)
                //Now save the Success or Failure results for next time
                .Then(new SaveAutomaticStageLevelingResultsOrchestration());

            //Return the first step so that consuming code can kick off this orchestration
            return new OrchestratalToken(setup);
        }

        /// <summary>
        /// Calibrates the light head against its sensor with the tool held. Setup moves reach the
        /// sensor in stages: height, then outside, then above, then onto the sensor. Each stage has
        /// a rollback that replays the retreat moves in reverse order of approach before going
        /// home. focusingLensDiameter is passed to every sensor-points step and to the calibration
        /// step.
        /// </summary>
        public static OrchestratalToken CreateLightHeadCalibrationOrchestration(IRobotProvider robot,
            IMicrocontroller microcontroller, IEventSender eventSender, IPhysicalProvider physicalProvider,
            IBioStorageBotController bioStorageBotController, IGantryController gantryController,
            IImagerController imagerController, IIncubatorController incubatorController,
            IMicroscopeController microscopeController, IPipetteController pipette8ChannelController,
            StorageBay storageBay, ILightController lightController, IGpioManager io, EventHandler<EventArgs> outputHandler, float focusingLensDiameter)
        {
            // Retrieval and return tokens are built first, but they are spliced onto the
            // calibration chain later through NextSibling rather than with Then.
            var retrieveTool = CreateRetrieveToolOrchestration(robot, eventSender, physicalProvider,
                    bioStorageBotController, gantryController, imagerController, incubatorController,
                    microscopeController, pipette8ChannelController, storageBay, true)
                ;
            var returnTool = CreateReturnToolOrchestration(robot, eventSender, physicalProvider,
                    bioStorageBotController, gantryController, imagerController, incubatorController,
                    microscopeController, pipette8ChannelController, storageBay, true)
                ;

            // The light state is sampled once, when the chain is built. Steps that run later never
            // re-read it, so a light change between building and running is not reflected.
            var lightWasOn = io.Lights;

            // The speed step is the first calibration step after tool retrieval. It is also where
            // the finally block is attached below.
            var setSpeed = new SpeedOrchestration(robot, eventSender, SpeedType.LightHeadMeasurement,
                SpeedSetting.High);

            // ImpactDetectionOrchestration(true, true) is added after the safety move. The
            // matching (false, false) step at the end of finishX and in the finally block turns it
            // back off.
            IOrchestration setupHeight = setSpeed
                .Then(new GetLightHeadSensorPointsOrchestration(robot, eventSender, physicalProvider,
                    focusingLensDiameter))
                .Then(new GoSafetyLightHeadSensorOrchestration(robot, eventSender)
                    .WhenRolledBack(CreateMoveHomeOrchestration(robot,
                            eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController,
                            incubatorController, microscopeController, pipette8ChannelController)
                        .Orchestration)
                )
                .Then(new ImpactDetectionOrchestration(robot, eventSender, true, true));

            // rollbackX is a standalone chain built with Add. It starts with a fresh sensor-points
            // step, then runs the safety move and goes home. This undoes one approach stage:
            // failing the outside move needs only the safety retreat.
            var rollbackX = new GetLightHeadSensorPointsOrchestration(robot, eventSender, physicalProvider,
                focusingLensDiameter);
            // Add appends to the rollback chain in call order, so retreat moves must be added
            // innermost-first to mirror the approach in reverse.
            rollbackX.Add(new MoveSafetyLightHeadSensorOrchestration(robot, eventSender));
            rollbackX.Add(CreateMoveHomeOrchestration(robot,
                    eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController,
                    incubatorController, microscopeController, pipette8ChannelController)
                .Orchestration);

            // WhenRolledBack is applied inside Then's argument, so the rollback is bound to the
            // new step itself.
            IOrchestration setupX = setupHeight
                .Then(new MoveOutsideLightHeadSensorOrchestration(robot, eventSender)
                    .WhenRolledBack(rollbackX));

            // Failing the move above the sensor adds one retreat move (outside) in front of
            // rollbackX's moves.
            var rollbackY = new GetLightHeadSensorPointsOrchestration(robot, eventSender, physicalProvider,
                focusingLensDiameter);
            rollbackY.Add(new MoveOutsideLightHeadSensorOrchestration(robot, eventSender));
            rollbackY.Add(new MoveSafetyLightHeadSensorOrchestration(robot, eventSender));
            rollbackY.Add(CreateMoveHomeOrchestration(robot,
                    eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController,
                    incubatorController, microscopeController, pipette8ChannelController)
                .Orchestration);

            IOrchestration setupY = setupX
                .Then(new MoveAboveLightHeadSensorOrchestration(robot, eventSender)
                    .WhenRolledBack(rollbackY));

            // rollbackZ retreats from the deepest position: above, outside, safety, then home. It
            // is reused as the rollback for the light toggle when the light was on.
            var rollbackZ = new GetLightHeadSensorPointsOrchestration(robot, eventSender, physicalProvider,
                focusingLensDiameter);
            rollbackZ.Add(new MoveAboveLightHeadSensorOrchestration(robot, eventSender));
            rollbackZ.Add(new MoveOutsideLightHeadSensorOrchestration(robot, eventSender));
            rollbackZ.Add(new MoveSafetyLightHeadSensorOrchestration(robot, eventSender));
            rollbackZ.Add(CreateMoveHomeOrchestration(robot,
                    eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController,
                    incubatorController, microscopeController, pipette8ChannelController)
                .Orchestration);

            IOrchestration setupZ = setupY
                .Then(new MoveLightHeadSensorOrchestration(robot, eventSender)
                    .WhenRolledBack(rollbackZ));

            // When the light was off, moveTo is just setupZ and no toggle step is inserted.
            IOrchestration moveTo = setupZ;
            // If the light was on, it is toggled off here and toggled again after calibration. Two
            // toggles leave it in its starting state, e.g. on → off for measurement → on.
            if (lightWasOn)
            {
                moveTo = setupZ
                    .Then(new ToggleLightOrchestration(microcontroller, io, physicalProvider))
                    .WhenRolledBack(rollbackZ);
            }

            // The calibration step's rollback mirrors the forward path: restore the light if it
            // was toggled, recompute sensor points, then retreat above, outside, safety and home.
            IOrchestration calibrationRollback;
            // The toggle has to lead the rollback, because a failure during calibration happens
            // while the light is toggled off.
            if (lightWasOn)
            {
                calibrationRollback = new ToggleLightOrchestration(microcontroller, io, physicalProvider);
                calibrationRollback.Add(new GetLightHeadSensorPointsOrchestration(robot, eventSender,
                    physicalProvider, focusingLensDiameter));
            }
            else
            {
                calibrationRollback = new GetLightHeadSensorPointsOrchestration(robot, eventSender,
                    physicalProvider, focusingLensDiameter);
            }
            // These Add calls append after whichever head was chosen above, so both branches end
            // with the same retreat sequence.
            calibrationRollback.Add(new MoveAboveLightHeadSensorOrchestration(robot, eventSender));
            calibrationRollback.Add(new MoveOutsideLightHeadSensorOrchestration(robot, eventSender));
            calibrationRollback.Add(new MoveSafetyLightHeadSensorOrchestration(robot, eventSender));
            calibrationRollback.Add(CreateMoveHomeOrchestration(robot,
                    eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController,
                    incubatorController, microscopeController, pipette8ChannelController)
                .Orchestration);

            // Only the calibration step itself reports progress through outputHandler; the setup
            // and retreat steps are not wired to it.
            IOrchestration calibrateX = moveTo
                .Then(new LightHeadCalibrationOrchestration(robot, physicalProvider, lightController,
                        focusingLensDiameter)
                    .WhenRolledBack(calibrationRollback)
                    .HandlesUpdateMessagesWith(outputHandler)
                );

            // This is the second toggle of the pair, run only after a successful calibration; a
            // failure restores the light through calibrationRollback instead.
            if (lightWasOn)
            {
                calibrateX = calibrateX
                    .Then(new ToggleLightOrchestration(microcontroller, io, physicalProvider));
            }

            // The normal exit retraces the approach in reverse and then disables impact detection.
            // It has no rollbacks of its own.
            IOrchestration finishX = calibrateX
                .Then(new MoveAboveLightHeadSensorOrchestration(robot, eventSender))
                .Then(new MoveOutsideLightHeadSensorOrchestration(robot, eventSender))
                .Then(new MoveSafetyLightHeadSensorOrchestration(robot, eventSender))
                .Then(new ImpactDetectionOrchestration(robot, eventSender, false, false))
                ;


            // Assigning NextSibling places the calibration chain directly after tool retrieval,
            // joining two separately built chains.
            retrieveTool.Orchestration.NextSibling = setSpeed;
            // The tool return is linked after the last retreat step, so it runs only when the
            // forward path reaches the end.
            finishX.NextSibling = returnTool.Orchestration;

            // A finally block on setSpeed adds a step that disables impact detection. Impact
            // detection is enabled during setup and would otherwise be left on after a failure.
            setSpeed.WithFinallyBlock(new ImpactDetectionOrchestration(robot, eventSender, false, false));
            // The root Components.Orchestration wraps the retrieval step, which is the head of the
            // linked chain, and carries the display name for the whole routine.
            var rootOrchestration = new Components.Orchestration(retrieveTool.Orchestration)
            {
                Name = Strings.Orchestration_LightHeadCalibration
            };

            return new OrchestratalToken(rootOrchestration);
        }

        /// <summary>
        /// Measures the ring light of the tool currently in the storage bay with a light sensor. If
        /// the physical provider has a modular stage, the sensor insert is powered on and off
        /// around the measurement. Returns null when the bay holds no tool, so callers must check
        /// for null before starting.
        /// </summary>
        public static OrchestratalToken CreateRingLightCalibrationOrchestration(IRobotProvider robot,
            IMicrocontroller microcontroller, IEventSender eventSender, IPhysicalProvider physicalProvider,
            IBioStorageBotController bioStorageBotController, IGantryController gantryController,
            IImagerController imagerController, IIncubatorController incubatorController,
            IMicroscopeController microscopeController, IPipetteController pipette8ChannelController,
            StorageBay storageBay, ILightController lightController, IGpioManager io, EventHandler<EventArgs> outputHandler)
        {
            log.Debug(Strings.Orchestration__Create_Ring_Light_Calibration_Orchestration);

            // As in the light-head routine, the light state is captured at build time. The final
            // SetLightsOrchestration restores this snapshot after measurement.
            var lightWasOn = io.Lights;

            // The tool's type and identifier are read now, at build time, and baked into the
            // sensor steps. A different tool in the bay at run time would still be recorded under
            // these values.
            var tool = storageBay.ToolHolder.CurrentTool(false);

            // If no tool, nothing to measure
            if (tool == null)
            {
                log.Debug(string.Format(Strings.OrchestrationFactory_There_Is_No_Tool_to_measure, storageBay.Number));
                // No token is built at all, so nothing is retrieved or moved when the bay is
                // empty.
                return null;
            }

            var type = tool.ToolType;
            var id = tool.Identifier;
            
            // Make sure that light is off to start
            var initialLight = new SetLightsOrchestration(io, physicalProvider, false);

            // Only the first modular stage is used; with none, the power-on and power-off steps
            // are left out and the speed step follows the light-off step directly.
            var modularStage = physicalProvider.ModularStages.FirstOrDefault();
            IOrchestration getSensorInfo;
            if (modularStage != null)
            {
                // FirstOrDefault with an as-cast yields null when the stage has no
                // LightSensorModularStageInsert, and that null is passed on to the power step
                // unchanged.
                var lightSensor = modularStage.Inserts.FirstOrDefault(i => i is LightSensorModularStageInsert) as LightSensorModularStageInsert;
                var powerOnModule = new SetModularStagePowerOrchestration(modularStage, lightSensor, true, io, robot);
                getSensorInfo = initialLight
                    .Then(powerOnModule)
                    .Then(new SpeedOrchestration(robot, eventSender,SpeedType.HotUvLightMeasurement, SpeedSetting.High));
            }
            else
            {
                getSensorInfo = initialLight
                    .Then(new SpeedOrchestration(robot, eventSender,SpeedType.HotUvLightMeasurement, SpeedSetting.High));
            }
            

            // Approach runs at high speed. After impact detection is enabled, speed drops to low
            // for the moves into the sensor.
            var moveToSensor = getSensorInfo
                .Then(new HomeToSensorSafetyOrchestration(robot, eventSender, type, Strings.RingLightMeasurement_SafeMoveToBegin))
                .WhenRolledBack(CreateMoveHomeOrchestration(robot,
                        eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController,
                        incubatorController, microscopeController, pipette8ChannelController)
                    .Orchestration)
                .Then(new ImpactDetectionOrchestration(robot, eventSender, true, true))
                .Then(new SpeedOrchestration(robot, eventSender, SpeedType.HotUvLightMeasurement, SpeedSetting.Low))
                ;

            // home is the shared rollback for the sensor moves and the data gathering. It moves
            // into the sensor, backs out, restores high speed and runs the safety rollback.
            var home = new MoveIntoSensorOrchestration(robot, eventSender, type, Strings.RingLightMeasurement_MoveToSensor);
            home.Add(new MoveOutOfSensorOrchestration(robot, eventSender, type, Strings.RingLightMeasurement_SafeMoveRollback));
            home.Add(new SpeedOrchestration(robot, eventSender, SpeedType.HotUvLightMeasurement, SpeedSetting.High));
            home.Add(new HomeToSensorSafetyRollback(robot, eventSender, type));

            // Data is gathered between moves into the sensor. Only
            // GatherLightSensorDataOrchestration reports progress through outputHandler, and it
            // records results under the tool type and id read above.
            var collectResults = moveToSensor
                .Then(new MoveIntoSensorOrchestration(robot, eventSender, type, Strings.RingLightMeasurement_MoveToSensor))
                .WhenRolledBack(home)
                .Then(new GatherLightSensorDataOrchestration(robot, io, physicalProvider, type, id, Strings.RingLightMeasurement_RecordData))
                .WhenRolledBack(home)
                .HandlesUpdateMessagesWith(outputHandler)
                .Then(new MoveIntoSensorOrchestration(robot, eventSender, type, Strings.RingLightMeasurement_MoveToSensor))
                .WhenRolledBack(home);

            // The sensor module is powered off before the tool moves out, while still in the
            // measurement position.
            IOrchestration moveOut;
            if (modularStage != null)
            {
                // The insert is looked up again with the same query as before, so it resolves to
                // the same insert, or to null.
                var lightSensor = modularStage.Inserts.FirstOrDefault(i => i is LightSensorModularStageInsert) as LightSensorModularStageInsert;
                var powerOffModule = new SetModularStagePowerOrchestration(modularStage, lightSensor, false, io, robot);
                moveOut = collectResults
                    .Then(powerOffModule)
                    .Then(new MoveOutOfSensorOrchestration(robot, eventSender, type, Strings.RingLightMeasurement_SafeMoveEnd));
            }
            else
            {
                moveOut =  collectResults
                    .Then(new MoveOutOfSensorOrchestration(robot, eventSender, type, Strings.RingLightMeasurement_SafeMoveEnd));
            }
            
            
            
            // The exit restores high speed, disables impact detection (with the safety rollback if
            // that fails), goes home and sets the lights back to the build-time state.
            var finishEndMove = moveOut
                .Then(new SpeedOrchestration(robot, eventSender,SpeedType.HotUvLightMeasurement, SpeedSetting.High))
                .Then(new ImpactDetectionOrchestration(robot, eventSender, false, false))
                .WhenRolledBack(new HomeToSensorSafetyRollback(robot, eventSender, type))
                .Then(CreateMoveHomeOrchestration(robot,
                        eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController,
                        incubatorController, microscopeController, pipette8ChannelController)
                    .Orchestration)
                .Then(new SetLightsOrchestration(io, physicalProvider, lightWasOn));
                
            // Retrieval and return are created after the measurement chain, and the NextSibling
            // links below fix the order in which they run.
            var retrieveTool = CreateRetrieveToolOrchestration(robot, eventSender, physicalProvider,
                    bioStorageBotController, gantryController, imagerController, incubatorController,
                    microscopeController, pipette8ChannelController, storageBay, true)
                ;
            var returnTool = CreateReturnToolOrchestration(robot, eventSender, physicalProvider,
                    bioStorageBotController, gantryController, imagerController, incubatorController,
                    microscopeController, pipette8ChannelController, storageBay, true)
                ;

            // Tool retrieval is followed by initialLight, the head of the measurement chain, so
            // the light is switched off only after the tool is picked up.
            retrieveTool.Orchestration.NextSibling = initialLight;
            // The tool return runs after the light has been restored and the robot has gone home.
            finishEndMove.NextSibling = returnTool.Orchestration;
            // As in the light-head routine, the root wraps the retrieval step so that starting the
            // token runs retrieval, measurement and return in sequence.
            var rootOrchestration = new Components.Orchestration(retrieveTool.Orchestration)
            {
                Name = Strings.Orchestraion_RingLightCalibration
            };

            return new OrchestratalToken(rootOrchestration);
        }

        #endregion
    }
}
