/*
 * Assembles robot orchestrations for the partial OrchestrationFactory class and returns each one
 * as an OrchestratalToken. The three path builders share one shape. A tool pickup step is added
 * when the pickup helper returns one, the path-following step comes next, and a tool-return step
 * is added when requested. The steps are linked with Then and wrapped under one named parent.
 * Other builders put a home move before a single step, or wrap one orchestration directly.
 * Positions, bays and tool types are read when the factory method runs, not when the orchestration
 * executes, and the small-tool straighten builder can return null instead of a token.
 */
using CALBETOR.Core.Geometry;
 using BioAssemblyBot.Core.BioStorageBotController;
using BioAssemblyBot.Core.Containers;
using BioAssemblyBot.Core.DispensingTool;
using BioAssemblyBot.Core.GantryController;
using BioAssemblyBot.Core.Gamepad;
 using BioAssemblyBot.Core.ImagerController;
 using BioAssemblyBot.Core.IncubatorController;
 using BioAssemblyBot.Core.MicroscopeController;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.Inject;
using BioAssemblyBot.Core.Orchestration.Interfaces;
using BioAssemblyBot.Core.Orchestration.MechanicalDispenser;
using BioAssemblyBot.Core.Orchestration.Movement;
using BioAssemblyBot.Core.Orchestration.Pick_And_Place;
using BioAssemblyBot.Core.Orchestration.Pipette;
using BioAssemblyBot.Core.Orchestration.Printing;
using BioAssemblyBot.Core.Orchestration.RockerStages;
using BioAssemblyBot.Core.Orchestration.SingleCell;
using BioAssemblyBot.Core.Orchestration.TissueAssembly;
using BioAssemblyBot.Core.Orchestration.UnderwritersLaboratories;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.Dispenser;
using BioAssemblyBot.Core.Physical.Robots;
using BioAssemblyBot.Core.Pipette;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.SingleCell;
using BioAssemblyBot.Core.SingleCellStageProvider;
using log4net;
using System;
using System.Collections.Generic;

namespace BioAssemblyBot.Core.Orchestration
{
    public sealed partial class OrchestrationFactory
    {
        /// <summary>
        /// Builds the pickup, path-follow and optional tool-return steps for the mechanical
        /// pick-and-place tool and returns them under one parent. The step order is pickup (when
        /// the helper produces one), then the path, then the return (when shouldReturnTool is set).
        /// microplateIdentifier and both waypoint overrides go unchanged to the path step. Throws
        /// InvalidOperationException at build time when a return is requested but no storage bay is
        /// found.
        /// </summary>
        public static OrchestratalToken CreateFollowPickAndPlacePathOrchestration(
            IRobotProvider robot,
            IPhysicalProvider physical,
            IBioStorageBotController bioStorageBotController,
            IGantryController gantryController,
            IImagerController imagerController,
            IIncubatorController incubatorController,
            IMicroscopeController microscopeController,
            IPipetteController pipette8ChannelController,
            IEventSender eventSender,
            string pathName,
            bool useHighPower,
            bool shouldReturnTool,
            string microplateIdentifier = null,
            int? overrideStartingWayPointIndex = null,
            int? overrideEndingWayPointIndex = null)
        {
            // Create a pick and place orchestration that can (probably) be presumed to start with the tool nested for storage
            IOrchestration initialToolPickupOrchestration =
                CreateInitialToolPickUpOrchestrationIfRequired(
                    ToolType.MechanicalPickAndPlace,
                    robot,
                    physical,
                    bioStorageBotController,
                    gantryController,
                    imagerController,
                    incubatorController,
                    microscopeController,
                    pipette8ChannelController,
                    eventSender,
                    out var initialStorageBay);

            // The path step is built after the pickup helper has run. It receives no pipette
            // controller; that controller goes only to the pickup and return helpers.
            FollowPickAndPlacePathOrchestration followPickAndPlacePathOrchestration = new FollowPickAndPlacePathOrchestration(
                robot, 
                physical, 
                bioStorageBotController, 
                gantryController, 
                imagerController, 
                incubatorController, 
                microscopeController, 
                eventSender, 
                pathName, 
                useHighPower, 
                microplateIdentifier,
                overrideStartingWayPointIndex,
                overrideEndingWayPointIndex);

            // Holds the first step of the chain, which becomes the root handed to the parent
            // wrapper below.
            IOrchestration leadingOrchestration;
            // A null result from the helper means no pickup step is added, and the
            // initialStorageBay it reported is then ignored.
            if (initialToolPickupOrchestration != null)
            {
                leadingOrchestration = initialToolPickupOrchestration;
                // Links the path to run after the pickup. The path object stays reachable through
                // its own local, so the return step can be attached to it later.
                leadingOrchestration.Then(followPickAndPlacePathOrchestration);
            }
            else
            {
                leadingOrchestration = followPickAndPlacePathOrchestration;
            }

            if (shouldReturnTool)
            {
                // Reuses the bay reported by the pickup helper so the tool goes back to that bay.
                // With no pickup step, the first bay registered for the mechanical pick-and-place
                // tool type is looked up instead.
                StorageBay storageBay = initialToolPickupOrchestration != null
                    ? initialStorageBay
                    : physical.GetFirstStorageBay(ToolType.MechanicalPickAndPlace);
                // The check runs while the chain is being built, so the caller gets the exception
                // before any orchestration is returned.
                if (storageBay == null)
                {
                    throw new InvalidOperationException(
                        $"{nameof(storageBay)} is null. Toool type: {ToolType.MechanicalPickAndPlace}");
                }
                // Only the inner Orchestration of the returned token is kept, because it has to be
                // linked into this chain rather than run alone.
                IOrchestration returnToolOrchestration = OrchestrationFactory.CreateReturnToolOrchestration(robot,
                    eventSender,
                    physical,
                    bioStorageBotController,
                    gantryController,
                    imagerController,
                    incubatorController,
                    microscopeController,
                    pipette8ChannelController,
                    storageBay,
                    true).Orchestration;
                
                // The return step is attached to the path, not to leadingOrchestration, which
                // gives pickup, then path, then return. Attaching it to the leading step would
                // instead place it relative to the pickup.
                followPickAndPlacePathOrchestration.Then(returnToolOrchestration);
            }

            // The chain is already linked, so this wrapper only names it and roots it at the
            // leading step, with completeHysteresis 10 as in the other path builders.
            Orchestration.Components.Orchestration followPickAndPlaceOrchestration = new(
                "Follow Pick And Place Orchestration",
                leadingOrchestration,
                completeHysteresis: 10);

            // The caller receives the named parent, not the individual steps.
            return new OrchestratalToken(followPickAndPlaceOrchestration);
        }

        /// <summary>
        /// Pipette version of the path builder, with the same pickup, path and return shape. The
        /// tool type for pickup, bay lookup and return comes from the path step instead of being
        /// fixed. Both pipette controllers go to the path step, and the 8-channel controller also
        /// goes to the pickup and return helpers. The waypoint overrides have no defaults here, so
        /// the caller must pass them, null included.
        /// </summary>
        public static OrchestratalToken CreateFollowPipettePathOrchestration(
            IRobotProvider robot,
            IPhysicalProvider physical,
            IBioStorageBotController bioStorageBotController,
            IGantryController gantryController,
            IImagerController imagerController,
            IIncubatorController incubatorController,
            IMicroscopeController microscopeController,
            IEventSender eventSender,
            IPipetteController pipette1Channel,
            IPipetteController pipette8Channel,
            TipStationData tipStationData,
            string pathName,
            bool useHighPower,
            int? overrideStartingWayPointIndex,
            int? overrideEndingWayPointIndex,
            bool shouldReturnTool)
        {
            // This step is built before the pickup helper runs because InitialToolType is read
            // from this instance. Reversing the order would leave the pickup helper with no tool
            // type to use.
            FollowPipettePathOrchestration followPipettePathOrchestration = new FollowPipettePathOrchestration(
                robot, 
                physical,
                eventSender, 
                pipette1Channel, 
                pipette8Channel,
                tipStationData,
                pathName, 
                useHighPower,
                overrideStartingWayPointIndex,
                overrideEndingWayPointIndex);

            // This one value drives the pickup helper, the fallback bay lookup and the error
            // message, so all three refer to the same tool.
            ToolType initialToolType = followPipettePathOrchestration.InitialToolType;

            // Create a pick and place orchestration that can (probably) be presumed to start with the tool nested for storage
            IOrchestration initialToolPickupOrchestration =
                CreateInitialToolPickUpOrchestrationIfRequired(
                    initialToolType,
                    robot,
                    physical,
                    bioStorageBotController,
                    gantryController,
                    imagerController,
                    incubatorController,
                    microscopeController,
                    pipette8Channel,
                    eventSender,
                    out var initialStorageBay);

            // Same root selection as the pick-and-place builder: the pickup step when there is
            // one, otherwise the path step.
            IOrchestration leadingOrchestration;
            if (initialToolPickupOrchestration != null)
            {
                leadingOrchestration = initialToolPickupOrchestration;
                leadingOrchestration.Then(followPipettePathOrchestration);
            }
            else
            {
                leadingOrchestration = followPipettePathOrchestration;
            }

            // A tool is returned whenever shouldReturnTool is set. The bay comes from the pickup
            // helper, or else from the first bay registered for the tool type.
            if (shouldReturnTool)
            { 
                StorageBay storageBay = initialToolPickupOrchestration != null
                    ? initialStorageBay
                    : physical.GetFirstStorageBay(initialToolType);
                // Reports the tool type read from the path step, so the message names the tool
                // whose bay was missing.
                if (storageBay == null)
                {
                    throw new InvalidOperationException(
                        $"{nameof(storageBay)} is null. Toool type: {initialToolType}");
                }
                // Built with the same controllers given to the pickup helper; only the inner
                // orchestration is kept for linking.
                IOrchestration returnToolOrchestration = OrchestrationFactory.CreateReturnToolOrchestration(robot,
                    eventSender,
                    physical,
                    bioStorageBotController,
                    gantryController,
                    imagerController,
                    incubatorController,
                    microscopeController,
                    pipette8Channel,
                    storageBay,
                    true).Orchestration;
                
                // Attached to the path step, so the return runs after the path and not directly
                // after the pickup.
                followPipettePathOrchestration.Then(returnToolOrchestration);
            }

            // The parent is labelled "Follow Syringe Orchestration", the label callers see for
            // this chain.
            Orchestration.Components.Orchestration followPickAndPlaceOrchestration = new(
                "Follow Syringe Orchestration",
                leadingOrchestration,
                completeHysteresis: 10);

            // Returns the named parent that wraps the whole chain.
            return new OrchestratalToken(followPickAndPlaceOrchestration);
        }

        /// <summary>
        /// Single-cell version of the path builder, with the tool type fixed to AmbientSingleCell.
        /// barcode and every nullable override (event count, lower and upper event thresholds, tip
        /// extension, dispense pressure, aspirate time) go unchanged to the path step.
        /// shouldReturnTool defaults to false, so no return step is added unless the caller asks
        /// for one.
        /// </summary>
        public static OrchestratalToken CreateFollowSingleCellPathOrchestration(
            IRobotProvider robot,
            IPhysicalProvider physical,
            IBioStorageBotController bioStorageBotController,
            IGantryController gantryController,
            IImagerController imagerController,
            IIncubatorController incubatorController,
            IMicroscopeController microscopeController,
            IPipetteController pipette8ChannelController,
            ISingleCellProvider singleCell, 
            ISingleCellStageProvider singleCellStage, 
            TipStationData tipStationData, 
            IEventSender eventSender,
            string pathName,
            bool useHighPower,
            string barcode, 
            int? overrideStartingWayPointIndex = null,
            int? overrideEndingWayPointIndex = null,
            int? overrideNumberOfEvents = null,
            int? overrideLowerEventThreshold = null,
            int? overrideUpperEventThreshold = null,
            bool? overrideHasTipExtension = null,
            float? overrideDispensePressureMbar = null,
            float? overrideAspirateTimeSeconds = null,
            bool shouldReturnTool = false)
        {
            // Runs before the path step is built. The out bay is read later only when this call
            // returns a non-null step.
            IOrchestration initialToolPickupOrchestration = CreateInitialToolPickUpOrchestrationIfRequired(
                ToolType.AmbientSingleCell,
                robot,
                physical, 
                bioStorageBotController, 
                gantryController, 
                imagerController,
                incubatorController, 
                microscopeController, 
                pipette8ChannelController,
                eventSender,
                out var initialStorageBay);

            // Only this step receives the single-cell provider, the stage provider and the tip
            // station data; the pickup and return helpers get the general controllers instead.
            FollowSingleCellPathOrchestration followSingleCellPathOrchestration = new FollowSingleCellPathOrchestration(
                robot, 
                physical,
                singleCell, 
                singleCellStage,
                tipStationData,
                eventSender,
                pathName, 
                useHighPower,
                barcode, 
                overrideStartingWayPointIndex,
                overrideEndingWayPointIndex,
                overrideNumberOfEvents,
                overrideLowerEventThreshold,
                overrideUpperEventThreshold,
                overrideHasTipExtension,
                overrideDispensePressureMbar,
                overrideAspirateTimeSeconds);

            // Same root selection as the other path builders.
            IOrchestration leadingOrchestration;
            if (initialToolPickupOrchestration != null)
            {
                leadingOrchestration = initialToolPickupOrchestration;
                leadingOrchestration.Then(followSingleCellPathOrchestration);

            }
            else
            {
                leadingOrchestration = followSingleCellPathOrchestration;
            }

            // The tool is returned whenever it was requested, using the bay from the pickup
            // helper or else the first bay registered for the tool type.
            if (shouldReturnTool)
            {
                StorageBay storageBay = initialToolPickupOrchestration != null
                    ? initialStorageBay
                    : physical.GetFirstStorageBay(ToolType.AmbientSingleCell);
                if (storageBay == null)
                {
                    throw new InvalidOperationException(
                        $"{nameof(storageBay)} is null. Toool type: {ToolType.AmbientSingleCell}");
                }
                // The return step is built with the 8-channel pipette controller and the bay
                // chosen above.
                IOrchestration returnToolOrchestration = OrchestrationFactory.CreateReturnToolOrchestration(robot,
                    eventSender,
                    physical,
                    bioStorageBotController,
                    gantryController,
                    imagerController,
                    incubatorController,
                    microscopeController,
                    pipette8ChannelController,
                    storageBay,
                    true).Orchestration;
                
                // Attached to the path step, so the chain order is pickup, path, return.
                followSingleCellPathOrchestration.Then(returnToolOrchestration);
            }

            // The parent is labelled "Follow Dispense Orchestration".
            Orchestration.Components.Orchestration followPickAndPlaceOrchestration = new("Follow Dispense Orchestration", 
                leadingOrchestration,
                completeHysteresis: 10);

            return new OrchestratalToken(followPickAndPlaceOrchestration);
        }

        /// <summary>
        /// Wraps a gamepad-driven movement orchestration, built from the robot and the gamepad,
        /// directly in a token, with no home move or parent wrapper.
        /// </summary>
        public static OrchestratalToken CreateGamepadMovementOrchestration(IEventSender eventSender, IRobotProvider robot, IGamepad gamepad)
        {
            // Built from the robot and the gamepad alone.
            GamepadMovementOrchestration gamepadMovementOrchestration = new (robot, gamepad);
            return new OrchestratalToken(gamepadMovementOrchestration);
        }

        /// <summary>
        /// Builds a move that sets the tool's V angle to 0 and its W angle to 180. A small tool is
        /// rotated in place, or the method returns null when the tool is already flat. Any other
        /// tool goes home first and is then rotated at the robot's safety point. Robot positions
        /// are read when this method runs.
        /// </summary>
        public static OrchestratalToken CreateStraightenToolOrchestration(
            IRobotProvider robot,
            IEventSender eventSender,
            IPhysicalProvider physical,
            IBioStorageBotController bioStorageBotController,
            IGantryController gantryController,
            IImagerController imagerController,
            IIncubatorController incubatorController,
            IMicroscopeController microscopeController,
            IPipetteController pipette8ChannelController,
            bool isSmall = false)
        {
            // Angle tolerance used both for the lower wrapping bound and for the flatness test.
            float tolerance = 0.01f;
            // Target V angle. It is used together with the W target below in both the small and
            // the large branch.
            int desiredVAngleForSingleTool = 0;

            // large 90mm tool has -90. 30 mm has 90 if the tool is backwards in the grip
            int desiredWAngleForSingleTool = 180;
            
            // The small branch rotates at the current position and adds no home move, so it
            // returns either one move or null.
            if (isSmall)
            {

                // Snapshot taken at build time. Only V and W are changed later, so the move keeps
                // the other coordinates as they were read here.
                SixAxisPoint currentPosition = robot.GetFullPositionAsSixAxisPoint();

                // Angles at or below -179.99 are raised by whole turns so that -180 and 180
                // compare as equal. Example: W = -180 is at or below the bound, becomes 180 and
                // matches the target; V = -359.995 becomes 0.005.
                float lowestAcceptedValue = -180f + tolerance;
                // Only the low side is adjusted; nothing is subtracted from angles above the
                // bound.
                while (currentPosition.UVW.V <= lowestAcceptedValue)
                {
                    currentPosition.UVW.V += 360f;
                }
                // Same wrapping for W, so a tool read at W = -180 counts as flat against the
                // target of 180.
                while (currentPosition.UVW.W <= lowestAcceptedValue)
                {
                    currentPosition.UVW.W += 360f;
                }

                // Flat means both V and W are already within tolerance of the target after
                // wrapping. A move is built only when the tool is not flat, and it sets V and W
                // to the exact values.
                bool isLyingFlat =
                    (Math.Abs(currentPosition.UVW.V - desiredVAngleForSingleTool) <= tolerance &&
                    Math.Abs(currentPosition.UVW.W - desiredWAngleForSingleTool) <= tolerance);

                // Example: V = 0.2, W = 180 leaves V 0.2 away from 0, more than 0.01, so a move is
                // built. V = 0.005, W = 179.995 is within tolerance and falls through to return
                // null.
                if (!isLyingFlat)
                {
                    // The exact targets overwrite the wrapped values, which were needed only for
                    // the comparison.
                    currentPosition.UVW.V = desiredVAngleForSingleTool;
                    currentPosition.UVW.W = desiredWAngleForSingleTool;

                    // One direct move to the snapshot with its corrected angles; nothing runs
                    // before it.
                    GoOrchestration straightenOrchestration = new(
                        robot,
                        eventSender,
                        currentPosition);

                    // Uses the same label and completeHysteresis as the large-tool branch.
                    return new OrchestratalToken(new Components.Orchestration(
                        "Straighten Single Tool Orchestration",
                        straightenOrchestration,
                        completeHysteresis: 10));
                }

                // The small tool takes this path whenever it is already within tolerance of
                // flat. The method then returns null instead of a token, so callers must handle a
                // null result.
                log.Info(
                    $"{nameof(CreateStraightenToolOrchestration)} no straightening orchestration needed. V:{currentPosition.UVW.V}, W:{currentPosition.UVW.W}, Tolerance:{tolerance}");
                return null;
            }

            {
                // The large branch has no flatness check, so it always builds a home move and a
                // rotation and never returns null.
                IOrchestration goHome = OrchestrationFactory.CreateMoveHomeOrchestration(robot,
                    eventSender,
                    physical,
                    bioStorageBotController,
                    gantryController,
                    imagerController,
                    incubatorController,
                    microscopeController,
                    pipette8ChannelController,
                    true).Orchestration;

                // Starts from the robot's safety point instead of the current position, so the
                // rotation happens there after homing. The point is read now, at build time.
                SixAxisPoint pointToStraighten = robot.GetSafety();
                pointToStraighten.UVW.V = desiredVAngleForSingleTool;
                pointToStraighten.UVW.W = desiredWAngleForSingleTool;

                // Moves to the safety point with V and W replaced by the targets.
                GoOrchestration straightenOrchestration = new GoOrchestration(
                    robot,
                    eventSender,
                    pointToStraighten);

                // The rotation runs after the home move, and goHome stays the root given to the
                // parent.
                goHome.Then(straightenOrchestration);

                return new OrchestratalToken(new Components.Orchestration(
                    "Straighten Single Tool Orchestration",
                    goHome,
                    completeHysteresis: 10));
            }  
        }

        /// <summary>
        /// Test version of tip cleaning: a home move followed by the cleaning orchestration, built
        /// with a power level, a tip offset and a waypoint number to stop at. physical and the
        /// controllers are passed only to the home-move builder.
        /// </summary>
        public static OrchestratalToken CreateTestCleanDispensingTipOrchestration(
            IRobotProvider robot,
            IEventSender eventSender,
            IPhysicalProvider physical,
            IBioStorageBotController bioStorageBotController,
            IGantryController gantryController,
            IImagerController imagerController,
            IIncubatorController incubatorController,
            IMicroscopeController microscopeController,
            IPipetteController pipette8ChannelController,
            RobotPowerLevel powerLevel,
            Point3d tipOffset,
            int stopAtWayPointNumber)
        {
            // Only the inner orchestration of the home-move token is kept, so the cleaning step
            // can be attached to it.
            IOrchestration initialMoveHomeOrchestration = OrchestrationFactory.CreateMoveHomeOrchestration(robot,
                eventSender,
                physical,
                bioStorageBotController,
                gantryController,
                imagerController,
                incubatorController,
                microscopeController,
                pipette8ChannelController,
                true).Orchestration;

            // stopAtWayPointNumber is passed in the position that the production builder fills
            // with -1.
            CleanDispensingTipOrchestration cleanDispensingTipOrchestration =
                new CleanDispensingTipOrchestration(robot, eventSender, powerLevel, tipOffset, stopAtWayPointNumber);

            // The cleaning step is attached with Add here rather than with Then; the home move
            // remains the root passed to the parent.
            initialMoveHomeOrchestration.Add(cleanDispensingTipOrchestration);

            // Wraps the home-move root under a named parent with completeHysteresis 10.
            return new OrchestratalToken(new Components.Orchestration(
                "CleanDispensingTip Orchestration",
                initialMoveHomeOrchestration,
                completeHysteresis: 10));
        }

        /// <summary>
        /// Production cleaning builds the cleaning orchestration on its own, with no home move and
        /// no parent wrapper.
        /// </summary>
        public static OrchestratalToken CreateCleanDispensingTipOrchestration(
            IRobotProvider robot, IEventSender eventSender, IPhysicalProvider physical,
            RobotPowerLevel powerLevel, Point3d tipOffset, int cleaningCycleCount)
        {
            // Passes -1 where the test variant passes stopAtWayPointNumber, and adds
            // cleaningCycleCount as an extra argument.
            CleanDispensingTipOrchestration cleanDispensingTipOrchestration = new(robot, eventSender, powerLevel, tipOffset, -1, cleaningCycleCount);

            return new OrchestratalToken(cleanDispensingTipOrchestration);
        }

        /// <summary>
        /// Wraps a left-move rocker stage orchestration built from physical and eventSender. Like
        /// the other rocker stage builders below, it adds no home move and no parent wrapper.
        /// </summary>
        public static OrchestratalToken CreateMoveLeftRockerStagesOrchestration(IEventSender eventSender,
            IPhysicalProvider physical)
        {
            MoveLeftRockerStagesOrchestration moveLeftRockerStagesOrchestration = new (physical, eventSender);
            return new OrchestratalToken(moveLeftRockerStagesOrchestration);
        }

        /// <summary>
        /// Same direct wrapping for the level-move rocker stage orchestration.
        /// </summary>
        public static OrchestratalToken CreateMoveLevelRockerStagesOrchestration(IEventSender eventSender,
            IPhysicalProvider physical)
        {
            MoveLevelRockerStagesOrchestration moveLevelRockerStagesOrchestration = new (physical, eventSender);
            return new OrchestratalToken(moveLevelRockerStagesOrchestration);
        }

        /// <summary>
        /// Same direct wrapping for the right-move rocker stage orchestration.
        /// </summary>
        public static OrchestratalToken CreateMoveRightRockerStagesOrchestration(IEventSender eventSender,
            IPhysicalProvider physical)
        {
            MoveRightRockerStagesOrchestration moveRightRockerStagesOrchestration = new (physical, eventSender);
            return new OrchestratalToken(moveRightRockerStagesOrchestration);
        }

        /// <summary>
        /// timeInSeconds is passed unchanged to the rocking orchestration.
        /// </summary>
        public static OrchestratalToken CreateRockerStagesOrchestration(IEventSender eventSender,
            IPhysicalProvider physical, float timeInSeconds)
        {
            RockerStagesOrchestration rockerStagesOrchestration = new (physical, eventSender, timeInSeconds);
            return new OrchestratalToken(rockerStagesOrchestration);
        }

        /// <summary>
        /// The stage-level list is passed through as given; this builder does not check or copy it.
        /// </summary>
        public static OrchestratalToken CreateSetLevelRockerStagesOrchestration(IEventSender eventSender, IPhysicalProvider physical, List<Tuple<string, int, int>> rockerStageLevels)
        {
            SetLevelRockerStagesOrchestration setLevelRockerStagesOrchestration = new (physical, eventSender, rockerStageLevels);
            return new OrchestratalToken(setLevelRockerStagesOrchestration);
        }

        /// <summary>
        /// Two-step test loop: a home move, then the loop for durationMinutes, which also receives
        /// the microscope controller. The parent is created with an initializer that sets Name, and
        /// no completeHysteresis is passed, unlike the path builders.
        /// </summary>
        public static OrchestratalToken Create2PxlTestLoopOrchestration(IEventSender eventSender, IPhysicalProvider physical,
            IBioStorageBotController bioStorageBotController, IGantryController gantryController,
            IImagerController imagerController, IIncubatorController incubatorController,
            IMicroscopeController microscopeController, IPipetteController pipette8ChannelController,
            IRobotProvider robot, IDispenserProvider dispenser, int durationMinutes)
        {
            // The home move comes first so the loop starts from a known position.
            IOrchestration initialMoveHomeOrchestration = OrchestrationFactory.CreateMoveHomeOrchestration(robot, 
                eventSender, 
                physical, 
                bioStorageBotController, 
                gantryController, 
                imagerController, 
                incubatorController, 
                microscopeController, 
                pipette8ChannelController, 
                true).Orchestration;

            // The loop step receives the robot, the dispenser, the microscope controller and the
            // duration.
            Pxl_TestLoopOrchestration pxl_TestLoopOrchestration = new (robot, dispenser, microscopeController, durationMinutes);

            // Links the loop to run after homing.
            initialMoveHomeOrchestration.Then(pxl_TestLoopOrchestration);

            // The parent's root is the home move, so the whole chain runs under the "2Pxl Test
            // Loop Orchestration" name.
            Orchestration.Components.Orchestration ulTestLoopOrchestration = new (initialMoveHomeOrchestration)
            {
                Name = "2Pxl Test Loop Orchestration"
            };

            return new OrchestratalToken(ulTestLoopOrchestration);
        }

        /// <summary>
        /// Same home-then-loop shape as the 2Pxl builder, except that the loop step receives no
        /// microscope controller.
        /// </summary>
        public static OrchestratalToken CreateUlTestLoopOrchestration(IEventSender eventSender, IPhysicalProvider physical,
            IBioStorageBotController bioStorageBotController, IGantryController gantryController,
            IImagerController imagerController, IIncubatorController incubatorController,
            IMicroscopeController microscopeController, IPipetteController pipette8ChannelController,
            IRobotProvider robot, IDispenserProvider dispenser, int durationMinutes)
        {
            IOrchestration initialMoveHomeOrchestration = OrchestrationFactory.CreateMoveHomeOrchestration(robot,
                eventSender,
                physical,
                bioStorageBotController,
                gantryController,
                imagerController,
                incubatorController,
                microscopeController,
                pipette8ChannelController,
                true).Orchestration;

            // The loop gets the robot, the dispenser and the duration, then is linked to run after
            // the home move.
            UlTestLoopOrchestration ulTestLoopOrchestration = new (robot, dispenser, durationMinutes);
            initialMoveHomeOrchestration.Then(ulTestLoopOrchestration);
            // Rooted at the home move and named through an initializer, with no completeHysteresis
            // argument.
            Orchestration.Components.Orchestration parentUlTestLoopOrchestration = new(initialMoveHomeOrchestration)
            {
                Name = "Ul Test Loop Orchestration"
            };
            return new OrchestratalToken(parentUlTestLoopOrchestration);
        }

        /// <summary>
        /// Wraps one Puredyne dispense or withdraw directly in a token. Volume, acceleration, rate,
        /// direction and start are passed through unchanged.
        /// </summary>
        public static OrchestratalToken CreatePuredyneDispenseOrWithdrawOrchestration(
            AmbientPuredyneDispensingTool puredyneTool,
            IEventSender eventSender, IRobotProvider robot, double volume, double acceleration, double rate,
            DispensingToolDirection direction, DispensingToolStart start)
        {
            PuredyneDispenseOrWithdrawOrchestration puredyneDispenseOrWithdrawOrchestration = new (
                puredyneTool, 
                eventSender, 
                robot, 
                volume,
                acceleration, 
                rate, 
                direction, 
                start);
            return new OrchestratalToken(puredyneDispenseOrWithdrawOrchestration);

        }

        /// <summary>
        /// Uses the three-argument constructor, with no mode or index; the injection builders below
        /// use the five-argument form.
        /// </summary>
        public static OrchestratalToken CreatePerformPlanarInjectionsOrchestration(
            AmbientPuredyneDispensingTool puredyneTool,
            IEventSender eventSender, 
            IRobotProvider robot)
        {
            PerformPlanarInjectionsOrchestration performPlanarInjectionsOrchestration = new (puredyneTool, eventSender, robot);
            return new OrchestratalToken(performPlanarInjectionsOrchestration);
        }

        /// <summary>
        /// InjectOne mode with the index supplied by the caller.
        /// </summary>
        public static OrchestratalToken CreatePerformSinglePlanarInjectionOrchestration(
            AmbientPuredyneDispensingTool puredyneTool, 
            int singleInjectionIndex,
            IEventSender eventSender, 
            IRobotProvider robot)
        {
            PerformPlanarInjectionsOrchestration performPlanarInjectionsOrchestration = new(
                puredyneTool, 
                InjectionSetMode.InjectOne,
                singleInjectionIndex, 
                eventSender, 
                robot);
            return new OrchestratalToken(performPlanarInjectionsOrchestration);
        }

        /// <summary>
        /// TestAll mode passes -1 for the index, as do the cradle approach and depart builders,
        /// none of which take an index from the caller.
        /// </summary>
        public static OrchestratalToken CreateTestPlanarInjectionsOrchestration(
            AmbientPuredyneDispensingTool puredyneTool, 
            IEventSender eventSender,
            IRobotProvider robot)
        {
            PerformPlanarInjectionsOrchestration performPlanarInjectionsOrchestration = new(
                puredyneTool, 
                InjectionSetMode.TestAll,
                -1, 
                eventSender, 
                robot);
            return new OrchestratalToken(performPlanarInjectionsOrchestration);
        }

        /// <summary>
        /// TestOne mode with the index supplied by the caller.
        /// </summary>
        public static OrchestratalToken CreateTestSinglePlanarInjectionOrchestration(
            AmbientPuredyneDispensingTool puredyneTool, 
            int singleInjectionIndex,
            IEventSender eventSender, 
            IRobotProvider robot)
        {
            PerformPlanarInjectionsOrchestration performPlanarInjectionsOrchestration = new(puredyneTool,
                InjectionSetMode.TestOne, singleInjectionIndex, eventSender, robot);
            return new OrchestratalToken(performPlanarInjectionsOrchestration);
        }

        /// <summary>
        /// StopAtInsertionPoint mode with the index supplied by the caller.
        /// </summary>
        public static OrchestratalToken CreateStopAtInsertionPlanarInjectionOrchestration(
            AmbientPuredyneDispensingTool puredyneTool, 
            int injectionIndex,
            IEventSender eventSender, 
            IRobotProvider robot)
        {
            PerformPlanarInjectionsOrchestration performPlanarInjectionsOrchestration = new(puredyneTool,
                InjectionSetMode.StopAtInsertionPoint, injectionIndex, eventSender, robot);
            return new OrchestratalToken(performPlanarInjectionsOrchestration);
        }

        /// <summary>
        /// CradleApproach mode with -1 for the index.
        /// </summary>
        public static OrchestratalToken CreateApproachPlanarInjectionCradleOrchestration(
            AmbientPuredyneDispensingTool puredyneTool, 
            IEventSender eventSender, 
            IRobotProvider robot)
        {
            PerformPlanarInjectionsOrchestration performPlanarInjectionsOrchestration = new(puredyneTool,
                InjectionSetMode.CradleApproach, -1, eventSender, robot);
            return new OrchestratalToken(performPlanarInjectionsOrchestration);
        }

        /// <summary>
        /// CradleDepart mode with -1 for the index.
        /// </summary>
        public static OrchestratalToken CreateDepartPlanarInjectionCradleOrchestration(
            AmbientPuredyneDispensingTool puredyneTool,
            IEventSender eventSender, 
            IRobotProvider robot)
        {
            PerformPlanarInjectionsOrchestration performPlanarInjectionsOrchestration = new(puredyneTool,
                InjectionSetMode.CradleDepart, -1, eventSender, robot);
            return new OrchestratalToken(performPlanarInjectionsOrchestration);
        }

        /// <summary>
        /// Wraps the displacement measurement orchestration directly in a token, using the robot,
        /// the displacement sensor and physical.
        /// </summary>
        public static OrchestratalToken CreateRockerStageDisplacementMeasurementOrchestration(IEventSender eventSender, IRobotProvider robot, 
            IDisplacementProvider displacementSensor, IPhysicalProvider physical)
        {
            RockerStageDisplacementMeasurementOrchestration rockerStageDisplacementMeasurementOrchestration = new(eventSender, robot,
                displacementSensor, physical);
            return new OrchestratalToken(rockerStageDisplacementMeasurementOrchestration);
        }

        /// <summary>
        /// Chains one pick and one place per component source, in list order, optionally led by
        /// gripper priming, under a parent named "Unpack Orchestration". Example: ["A", "B"] with
        /// priming gives Prime, Pick A, Place, Pick B, Place. A duplicate name gives a repeated
        /// pick-place pair. With an empty list, top stays null, and that null is what gets passed
        /// to Then or to the parent.
        /// </summary>
        public static OrchestratalToken CreateTissueAssemblyOrchestration(
            IRobotProvider robot,
            IEventSender eventSender,
            List<string> componentSourceNames,
            TissueGripperPrimingEnablement primingEnablement)
        {
            // Initialize base flow
            IOrchestration top = null, previousOrchestration = null;

            // Build the pairwise pick<->place flow
            foreach (var componentSourceName in componentSourceNames)
            {
                // Each source name produces its own pick step; the name is its only input that
                // varies per item.
                PickTissueComponentOrchestration pickTissueComponentOrchestration = new PickTissueComponentOrchestration(robot, eventSender, componentSourceName);
                // Place steps here get an empty site name, whereas the standalone place builder
                // takes a site name from the caller.
                PlaceTissueComponentOrchestration placeTissueComponentOrchestration = new PlaceTissueComponentOrchestration(robot, string.Empty);

                // Links this pair after the previous place; the first pair has no predecessor and
                // is skipped here.
                if (previousOrchestration != null)
                    previousOrchestration.Then(pickTissueComponentOrchestration);
                // Within a pair, the place always runs after its pick.
                pickTissueComponentOrchestration.Then(placeTissueComponentOrchestration);

                // The first pick becomes the root of the chain and is never replaced afterwards.
                if (top == null)
                    top = pickTissueComponentOrchestration;
                // Remembers the last place so the next pair is attached after it.
                previousOrchestration = placeTissueComponentOrchestration;
            }

            // Priming is added only when priming is enabled; any other value leaves the first pick
            // as the root.
            if (primingEnablement == TissueGripperPrimingEnablement.Enabled)
            {
                PrimeTissueGripperOrchestration prime = new(robot, eventSender);
                // Priming runs before the first pick, and the prime step becomes the parent's
                // root.
                prime.Then(top);
                return new OrchestratalToken(new Orchestration.Components.Orchestration(prime)
                {
                    Name = "Unpack Orchestration"
                });
            }

            // Without priming, the parent is rooted at the first pick, under the same name as the
            // primed version.
            return new OrchestratalToken(new Orchestration.Components.Orchestration(top)
            {
                Name = "Unpack Orchestration"
            });
        }

        /// <summary>
        /// Wraps a single pick of the named component source, with no place step.
        /// </summary>
        public static OrchestratalToken CreatePickTissueComponentOrchestration(
            IRobotProvider robot,
            IEventSender eventSender,
            string componentSourceName)
        {
            PickTissueComponentOrchestration pickTissueComponentOrchestration = new(robot, eventSender, componentSourceName);
            return new OrchestratalToken(pickTissueComponentOrchestration);
        }

        /// <summary>
        /// The caller's site name is passed through, unlike the empty name used in the assembled
        /// chain.
        /// </summary>
        public static OrchestratalToken CreatePlaceTissueComponentOrchestration(
            IRobotProvider robot,
            string assemblySiteName)
        {
            PlaceTissueComponentOrchestration placeTissueComponentOrchestration = new(robot, assemblySiteName);
            return new OrchestratalToken(placeTissueComponentOrchestration);
        }

        /// <summary>
        /// Wraps gripper retrieval built from the robot and physical, with no parent wrapper.
        /// </summary>
        public static OrchestratalToken CreateRetrieveTissueGripperOrchestration(
            IRobotProvider robot,
            IPhysicalProvider physical)
        {
            RetrieveTissueGripperOrchestration retrieveTissueGripperOrchestration = new(robot, physical);
            return new OrchestratalToken(retrieveTissueGripperOrchestration);
        }

        /// <summary>
        /// Wraps gripper storage built from the robot and physical, with no parent wrapper.
        /// </summary>
        public static OrchestratalToken CreateStoreTissueGripperOrchestration(
            IRobotProvider robot,
            IPhysicalProvider physical)
        {
            StoreTissueGripperOrchestration storeTissueGripperOrchestration = new(robot, physical);
            return new OrchestratalToken(storeTissueGripperOrchestration);
        }

        /// <summary>
        /// The pump operation value is forwarded unchanged to a single pump orchestration.
        /// </summary>
        public static OrchestratalToken CreateTissueGripperPumpOrchestration(
            IRobotProvider robot,
            IEventSender eventSender,
            TissueGripperPumpOperation operation)
        {
            TissueGripperPumpOrchestration pumpOrchestration = new(robot, eventSender, operation);
            return new OrchestratalToken(pumpOrchestration);
        }
    }
}
