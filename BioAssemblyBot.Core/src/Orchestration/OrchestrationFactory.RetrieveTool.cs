/*
 * Builds the step sequence that fetches a tool from a storage bay, with a different sequence for
 * each supported model series. Steps are linked with Then, given recovery steps with
 * WhenRolledBack, and further steps are hung off a node with Add. Each supported sequence runs an
 * initial check, clears the peak torque measurement, approaches the bay, picks up the tool, moves
 * away, homes with tools and ends with a peak torque read named after the bay. The result is a
 * token whose orchestration starts at the initial-check step. QuaviDexLink layouts and any other
 * series throw instead.
 */
using System;
using System.Linq;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.BioStorageBotController;
using BioAssemblyBot.Core.GantryController;
using BioAssemblyBot.Core.ImagerController;
using BioAssemblyBot.Core.IncubatorController;
using BioAssemblyBot.Core.MicroscopeController;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.Interfaces;
using BioAssemblyBot.Core.Orchestration.Movement;
using BioAssemblyBot.Core.Orchestration.Movement._200;
using BioAssemblyBot.Core.Orchestration.Movement._200Clickwell;
using BioAssemblyBot.Core.Orchestration.Movement.TorqueMeasurement;
using BioAssemblyBot.Core.Orchestration.StorageBays;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Pipette;
using BioAssemblyBot.Core.Properties;
using BioAssemblyBot.Core.Provider;

namespace BioAssemblyBot.Core.Orchestration
{
    public sealed partial class OrchestrationFactory
    {
        #region Orchestration Creators



        /// <summary>
        /// Builds and links the steps for the series reported by physicalProvider and returns them
        /// wrapped in a token named Orchestrations.RetrieveTool. For Series200 the robot's current
        /// X position is read here, so that chain's shape is settled when this method is called,
        /// not when the steps later run. doFinalMoveToSafetyPosition is forwarded only to the last
        /// home step of each chain.
        /// </summary>
        public static OrchestratalToken CreateRetrieveToolOrchestration(IRobotProvider robot, IEventSender eventSender,
            IPhysicalProvider physicalProvider, IBioStorageBotController bioStorageBotController,
            IGantryController gantryController, IImagerController imagerController,
            IIncubatorController incubatorController, IMicroscopeController microscopeController,
            IPipetteController pipette8ChannelController, StorageBay bay, bool doFinalMoveToSafetyPosition = true,
            // Named by some callers; what they should change is not known: accepted, no effect.
            bool isAllowingDormancyUpdates = false, bool homeTransitionNeeded = false)
        {
            // Each case builds its own independent chain from a fresh initial-check step. Any
            // series without a case falls through to the default and throws.
            switch (physicalProvider.ModelSeries)
            {
                // Series200 inserts a detour when the robot starts left of the vision tip
                // detector. It approaches the bay from its right side with the Righty arm, and
                // most of its recovery steps are full home moves.
                case ModelSeries.Series200:
                   
                    // This node is the head of the chain, and it is the node the returned token is
                    // built from.
                    var initalCheck = new RetrieveToolInitialCheckOrchestration(robot, eventSender, physicalProvider, bay);
                    // Clearing the peak torque right after the check and reading it last means the
                    // read spans the moves of this retrieve.
                    var retrieveAndRequestedAtMeasuredSpeed200 =
                        initalCheck.Then(new ClearPeakTorqueMeasurementOrchestration(robot, eventSender));
                    // Stays null unless the robot starts left of the detector; the null check
                    // below picks the branch from it.
                    IOrchestration oestration = null;

                    // Compares the robot's live X with the detector's left exterior X. For
                    // example, with LeftExteriorX 100 and the robot at X 80, the detour is added;
                    // at X 120 it is not.
                    if (robot.Position.X < physicalProvider.VisionTipDetector.LeftExteriorX)
                    {
                        // The detour homes with isLeftExtended true, then moves to the front
                        // centre; a failure rolls back to the same home move.
                        oestration = retrieveAndRequestedAtMeasuredSpeed200.Then(
                                        CreateMoveHomeOrchestration(robot, eventSender, physicalProvider,
                                            bioStorageBotController, gantryController, imagerController,
                                            incubatorController, microscopeController, pipette8ChannelController,
                                            skipInitialZHomeCheck: false, homeTools: false, isLeftExtended: true,
                                            canMoveToTopPosition: true)
                                            .Orchestration)
                                        .Then(new MoveFrontCenter200Orchestration(robot, physicalProvider))
                                    .WhenRolledBack(CreateMoveHomeOrchestration(robot, eventSender, physicalProvider,
                                            bioStorageBotController, gantryController, imagerController,
                                            incubatorController, microscopeController, pipette8ChannelController,
                                            skipInitialZHomeCheck: false, homeTools: false, isLeftExtended: true,
                                            canMoveToTopPosition: true)
                                        .Orchestration);
                    }
                

                    // Both branches below end with the move outside the bay's right side, so the
                    // chain continues from here the same way.
                    IOrchestration orchestrationStart;
                    // After the detour, the right-side move's recovery home still uses
                    // isLeftExtended true, because the robot started on the left.
                    if (oestration != null)
                    {
                        orchestrationStart =
                            oestration.Then(new MoveOutsideBayRightSide200Orchestration(robot, physicalProvider,
                                    bay))
                                .WhenRolledBack(CreateMoveHomeOrchestration(robot, eventSender, physicalProvider,
                                        bioStorageBotController, gantryController, imagerController,
                                        incubatorController, microscopeController, pipette8ChannelController,
                                        skipInitialZHomeCheck: false, homeTools: false, isLeftExtended: true,
                                        canMoveToTopPosition: true)
                                    .Orchestration);
                    }
                    else
                    {
                        // Without the detour, the recovery home for the right-side move uses
                        // isLeftExtended false, and WhenRolledBack is applied to that move before
                        // it is linked.
                        orchestrationStart = retrieveAndRequestedAtMeasuredSpeed200.Then(
                            new MoveOutsideBayRightSide200Orchestration(robot, physicalProvider, bay)
                                .WhenRolledBack(CreateMoveHomeOrchestration(robot, eventSender, physicalProvider,
                                        bioStorageBotController, gantryController, imagerController,
                                        incubatorController, microscopeController, pipette8ChannelController,
                                        skipInitialZHomeCheck: false, homeTools: false, isLeftExtended: false,
                                        canMoveToTopPosition: true)
                                    .Orchestration));
                    }

                    // Main bay sequence: go above the bay with the Righty arm at zero extra
                    // height, enter, pick up, move away, then home with tools. The entry, pick-up
                    // and move-away steps use dedicated 200 rollback steps instead of a plain home
                    // move. The final home passes canMoveToTopPosition false, unlike the other
                    // series.
                    var moveToBay =
                        orchestrationStart
                            .Then(new GoAboveStorageBayNoToolOrchestration(robot, eventSender, physicalProvider, bay, 0, RobotPartArm.Righty)
                                .WhenRolledBack(CreateMoveHomeOrchestration(robot, eventSender, physicalProvider,
                                        bioStorageBotController, gantryController, imagerController,
                                        incubatorController, microscopeController, pipette8ChannelController,
                                        skipInitialZHomeCheck: false, homeTools: false, isLeftExtended: false,
                                        canMoveToTopPosition: true)
                                    .Orchestration))
                            .Then(new MoveToStorageBayOrchestration(robot, eventSender, physicalProvider, bay))
                            .WhenRolledBack(new MoveToStorageBayRollback200Orchestration(robot, eventSender,
                                    physicalProvider, bioStorageBotController, gantryController, imagerController,
                                    bay))
                            .Then(new PickUpToolOrchestration(robot, eventSender, physicalProvider, bay))
                            .WhenRolledBack(new PickUpToolRollback200Orchestration(robot, eventSender,
                                    physicalProvider, bioStorageBotController, gantryController, imagerController,
                                    bay))
                            .Then(new MoveAwayStorageBayOrchestration(robot, eventSender, physicalProvider, bay))
                            .WhenRolledBack(new MoveAwayStorageBayRollback200Orchestration(robot, eventSender,
                                    physicalProvider, bioStorageBotController, gantryController, imagerController, bay,
                                    RobotPartArm.Righty))
                            .Then(CreateMoveHomeOrchestration(robot, eventSender, physicalProvider,
                                    bioStorageBotController, gantryController, imagerController, incubatorController,
                                    microscopeController, pipette8ChannelController, skipInitialZHomeCheck: false,
                                    homeTools: true, isLeftExtended: false, canMoveToTopPosition: false, doFinalMoveToSafetyPosition: doFinalMoveToSafetyPosition)
                                .Orchestration);
                    // The read's name carries the bay number; bay 3, for example, gives
                    // ReadTorqueMeasurement_Bay3.
                    var read = new ReadPeakTorqueMeasurementOrchestration(robot, eventSender,
                        $"ReadTorqueMeasurement_Bay{bay.Number}");
                    // Add attaches the read after the final home move, which is the node the long
                    // Then chain returned.
                    moveToBay.Add(read);
                    // The token wraps the initial-check node, so every later step is reached
                    // through the links made above.
                    return new OrchestratalToken(new Components.Orchestration(initalCheck){Name = Orchestrations.RetrieveTool});
                // Series200ClickWell flips the arm before the bay work and flips it back
                // afterwards, so the bay steps run on the flipped arm.
                case ModelSeries.Series200ClickWell:
                    
                    // Head node of the ClickWell chain and the node its token is built from.
                    var initalCheckClickWell = new RetrieveToolInitialCheckOrchestration(robot, eventSender, physicalProvider, bay);

                    // Check, torque clear, home without tools and a flip that is given
                    // RobotPartArm.Righty run in this order before the bay is approached.
                    var retrieveAndRequestedAtMeasuredSpeed200ClickWell =
                        initalCheckClickWell.Then(new ClearPeakTorqueMeasurementOrchestration(robot, eventSender))
                            .Then(CreateMoveHomeOrchestration(robot, eventSender, physicalProvider,
                                bioStorageBotController, gantryController, imagerController, incubatorController,
                                microscopeController, pipette8ChannelController, skipInitialZHomeCheck: false,
                                homeTools: false)
                                .Orchestration)
                            .Then(CreateMoveToAndFlipArmOrchestration(robot, eventSender, physicalProvider,
                                RobotPartArm.Righty).Orchestration);
                    // Approach, pick-up and move-away all take RobotPartArm.Lefty to match the
                    // flip done just before. Their recovery moves are named by the ClickWell
                    // constants.
                    var moveAboveStorageBayClickWellOrchestration =
                        new GoAboveStorageBayNoToolOrchestration(robot, eventSender, physicalProvider, bay, 0, RobotPartArm.Lefty)
                            .WhenRolledBack(new MoveAboveOutsideStorageBay200ClickwellRollbackOrchestration(robot, eventSender, physicalProvider,
                                bay, Constants.methodMoveAboveOutsideStorageBay200ClickWellRollback, RobotPartArm.Lefty));
                    // The above-bay step is attached with Add and then used as the start of the
                    // next Then chain. The chain therefore continues from that step, not from the
                    // flip node.
                    retrieveAndRequestedAtMeasuredSpeed200ClickWell.Add(moveAboveStorageBayClickWellOrchestration);
                    // After moving away, the robot goes to the bays' escape point and then flips
                    // with RobotPartArm.Lefty. Those two steps have no recovery step of their own.
                    var retrieveAndRequestedAtMeasuredSpeed200ClickWellWithFlip =
                        moveAboveStorageBayClickWellOrchestration
                            .Then(new MoveToStorageBayOrchestration(robot, eventSender, physicalProvider, bay, RobotPartArm.Lefty))
                            .WhenRolledBack(new MoveToStorageBay200ClickwellRollbackOrchestration(robot, physicalProvider,
                                    bay, Constants.methodMoveToStorageBay200ClickWellRollback, RobotPartArm.Lefty))
                            .Then(new PickUpToolOrchestration(robot, eventSender, physicalProvider, bay, RobotPartArm.Lefty))
                            .WhenRolledBack(new PickUpToolClickwell200RollbackOrchestration(robot, physicalProvider, bay,
                                    Constants.methodPickUpToolClickWell200Rollback, RobotPartArm.Lefty))
                            .Then(new MoveAwayStorageBayOrchestration(robot, eventSender, physicalProvider, bay, RobotPartArm.Lefty))
                            .WhenRolledBack(new MoveAwayStorageBay200ClickwellRollbackOrchestration(robot, physicalProvider,
                                    bay, Constants.methodMoveAwayStorageBay200ClickWellRollback, RobotPartArm.Lefty))
                            .Then(new MoveToBaysEscapePointOrchestration(robot, eventSender, physicalProvider, bay))
                            .Then(CreateMoveToAndFlipArmOrchestration(robot, eventSender, physicalProvider,
                                RobotPartArm.Lefty).Orchestration);
                    // Built separately so the torque read can be attached to it. isLeftExtended is
                    // null here, where Series200 passes false, and canMoveToTopPosition is true.
                    var moveHome200ClickWell =
                        CreateMoveHomeOrchestration(robot, eventSender, physicalProvider,
                                bioStorageBotController, gantryController, imagerController, incubatorController,
                                microscopeController, pipette8ChannelController, skipInitialZHomeCheck: false,
                                homeTools: true, isLeftExtended: null, canMoveToTopPosition: true, doFinalMoveToSafetyPosition: doFinalMoveToSafetyPosition)
                            .Orchestration;
                    // Links the final home after the flip-back at the tail of the bay chain.
                    retrieveAndRequestedAtMeasuredSpeed200ClickWellWithFlip.Add(moveHome200ClickWell);

                    var firstMeasuredRetrieveAndRequested200ClickWell =
                        new ReadPeakTorqueMeasurementOrchestration(robot, eventSender,
                            $"ReadTorqueMeasurement_Bay{bay.Number}");
                    // The read comes after the final home move, so it is the last step of the
                    // ClickWell sequence.
                    moveHome200ClickWell.Add(
                        firstMeasuredRetrieveAndRequested200ClickWell);
                    // Like the other series, the token starts at this series' own initial-check
                    // node.
                    return new OrchestratalToken(new Components.Orchestration(initalCheckClickWell) { Name = Orchestrations.RetrieveTool });

                // Layout A of QuaviDexLink is rejected with NotSupportedException and Layout B with
                // NotImplementedException. Callers that tell these cases apart see different
                // exception types.
                case ModelSeries.SeriesQuaviDexLinkLayoutA:
                    // The message is the resource text, then " - ", then the model series value.
                    throw new NotSupportedException(Resources.OrchestrationFactory_CreateRetrieveToolOrchestration_Bio_Link_Not_Supported + " - " +
                                                    physicalProvider.ModelSeries);

                case ModelSeries.SeriesQuaviDexLinkLayoutB:

                    // Layout B uses a fixed resource message with no series appended.
                    throw new NotImplementedException(Resources.OrchestrationFactory_CreateRetrieveOrchestration_Not_Implemented);

                // Series400 homes without tools, then approaches with the Righty arm. Its rollback
                // steps are given the same method constants as 200 ClickWell.
                case ModelSeries.Series400:

                    // Head of the Series400 chain and the node its token is built from.
                    var initalCheck400 = new RetrieveToolInitialCheckOrchestration(robot, eventSender, physicalProvider, bay);

                    // Unlike Series200, the home move before the bay approach is always included
                    // here, with no position check.
                    var retrieveAndRequestedAtMeasuredSpeed400 =
                         initalCheck400.Then(new ClearPeakTorqueMeasurementOrchestration(robot, eventSender))
                            .Then(CreateMoveHomeOrchestration(robot, eventSender, physicalProvider,
                                bioStorageBotController, gantryController, imagerController, incubatorController,
                                microscopeController, pipette8ChannelController, skipInitialZHomeCheck: false,
                                homeTools: false)
                                .Orchestration);

                    // The rollback for the above-bay step is the generic outside-bay rollback, not
                    // the ClickWell one, even though it is given the ClickWell method constant.
                    var moveAboveStorageBayNoToolClickWellOrchestration400 =
                        new GoAboveStorageBayNoToolOrchestration(robot, eventSender, physicalProvider, bay, 0, RobotPartArm.Righty)
                            .WhenRolledBack(
                                new MoveAboveOutsideStorageBayRollbackOrchestration(robot, physicalProvider,
                                    bay, Constants.methodMoveAboveOutsideStorageBay200ClickWellRollback));
                    // Attached with Add so the bay chain below can continue from the above-bay
                    // step itself.
                    retrieveAndRequestedAtMeasuredSpeed400.Add(
                        moveAboveStorageBayNoToolClickWellOrchestration400);

                    // The pick-up rollback is passed RobotPartArm.All explicitly, while the other
                    // rollbacks and bay steps take their defaults.
                    var retrieveAndRequestedAtMeasuredSpeed400Extended =
                            moveAboveStorageBayNoToolClickWellOrchestration400
                            .Then(new MoveToStorageBayOrchestration(robot, eventSender, physicalProvider, bay))
                            .WhenRolledBack(new MoveToStorageBayRollbackOrchestration(robot, physicalProvider,
                                    bay, Constants.methodMoveToStorageBay200ClickWellRollback))
                            .Then(new PickUpToolOrchestration(robot, eventSender, physicalProvider, bay))
                            .WhenRolledBack(new PickUpToolRollbackOrchestration(robot, physicalProvider, bay,
                                    Constants.methodPickUpToolClickWell200Rollback, RobotPartArm.All))
                            .Then(new MoveAwayStorageBayOrchestration(robot, eventSender, physicalProvider, bay))
                            .WhenRolledBack(new MoveAwayStorageBayRollbackOrchestration(robot, physicalProvider,
                                    bay, Constants.methodMoveAwayStorageBay200ClickWellRollback));
                    // Bays numbered above 4 count as fixed and make the final home run with
                    // isLeftExtended true. For example, bay 5 gives true and bay 4 gives false.
                    var bayIsFixed400 = bay.Number > 4;

                    // The final home with tools takes bayIsFixed400, so the home behaviour depends
                    // on which bay the tool came from.
                    var moveHome400 =
                        retrieveAndRequestedAtMeasuredSpeed400Extended
                            .Then(CreateMoveHomeOrchestration(robot, eventSender, physicalProvider,
                                    bioStorageBotController, gantryController, imagerController, incubatorController,
                                    microscopeController, pipette8ChannelController, skipInitialZHomeCheck: false,
                                    homeTools: true, isLeftExtended: bayIsFixed400, canMoveToTopPosition: true,
                                    doFinalMoveToSafetyPosition: doFinalMoveToSafetyPosition)
                                .Orchestration);

                    // The read is named after the bay, as in the other series.
                    var firstMeasuredRetrieveAndRequested400 =
                        new ReadPeakTorqueMeasurementOrchestration(robot, eventSender,
                            $"ReadTorqueMeasurement_Bay{bay.Number}");
                    // The read runs after the final home move and ends the Series400 sequence.
                    moveHome400.Add(
                        firstMeasuredRetrieveAndRequested400);
                    // Token wraps the Series400 initial-check node.
                    return new OrchestratalToken(new Components.Orchestration(initalCheck400) { Name = Orchestrations.RetrieveTool });
                // Series500 follows the Series400 shape but approaches with
                // MoveAboveStorageBayNoToolOrchestration. It uses a 500-specific rollback constant
                // for that step and homes with isLeftExtended null.
                case ModelSeries.Series500:

                    // Head of the Series500 chain and the node its token is built from.
                    var initalCheck500 = new RetrieveToolInitialCheckOrchestration(robot, eventSender, physicalProvider, bay);

                    // Check, torque clear and a home move without tools come before the bay
                    // approach.
                    var retrieveAndRequestedAtMeasuredSpeed500 =
                        initalCheck500.Then(new ClearPeakTorqueMeasurementOrchestration(robot, eventSender))
                            .Then(CreateMoveHomeOrchestration(robot, eventSender, physicalProvider,
                                bioStorageBotController, gantryController, imagerController, incubatorController,
                                microscopeController, pipette8ChannelController, skipInitialZHomeCheck: false,
                                homeTools: false)
                                .Orchestration);

                    // Only this rollback uses a 500 constant; the later rollbacks are given the
                    // 200 ClickWell constants.
                    var moveAboveStorageBayNoToolClickWellOrchestration500 =
                        new MoveAboveStorageBayNoToolOrchestration(robot, eventSender, physicalProvider, bay, additionalHeight: 0)
                            .WhenRolledBack(
                                new MoveAboveOutsideStorageBayRollbackOrchestration(robot, physicalProvider,
                                    bay, Constants.methodMoveAboveOutsideStorageBay500Rollback));
                    // Attached with Add; the bay chain below continues from this above-bay step.
                    retrieveAndRequestedAtMeasuredSpeed500.Add(
                        moveAboveStorageBayNoToolClickWellOrchestration500);

                    // Unlike 200 ClickWell, no arm direction is passed to these steps, so they run
                    // with their default arm setting. The pick-up rollback has no arm by default
                    // and refuses to run without one, so it gets the pick-up's own (All).
                    var retrieveAndRequestedAtMeasuredSpeed500Extended =
                            moveAboveStorageBayNoToolClickWellOrchestration500
                            .Then(new MoveToStorageBayOrchestration(robot, eventSender, physicalProvider, bay))
                            .WhenRolledBack(new MoveToStorageBayRollbackOrchestration(robot, physicalProvider,
                                    bay, Constants.methodMoveToStorageBay200ClickWellRollback))
                            .Then(new PickUpToolOrchestration(robot, eventSender, physicalProvider, bay))
                            .WhenRolledBack(new PickUpToolRollbackOrchestration(robot, physicalProvider, bay,
                                    Constants.methodPickUpToolClickWell200Rollback, RobotPartArm.All))
                            .Then(new MoveAwayStorageBayOrchestration(robot, eventSender, physicalProvider, bay))
                            .WhenRolledBack(new MoveAwayStorageBayRollbackOrchestration(robot, physicalProvider,
                                    bay, Constants.methodMoveAwayStorageBay200ClickWellRollback))
                            .Then(CreateMoveHomeOrchestration(robot, eventSender, physicalProvider,
                                    bioStorageBotController, gantryController, imagerController, incubatorController,
                                    microscopeController, pipette8ChannelController, skipInitialZHomeCheck: false,
                                    homeTools: true, isLeftExtended: null, canMoveToTopPosition: true, doFinalMoveToSafetyPosition: doFinalMoveToSafetyPosition)
                                .Orchestration);

                    // Named after the bay; bay 7, for example, gives ReadTorqueMeasurement_Bay7.
                    var firstMeasuredRetrieveAndRequested500 =
                        new ReadPeakTorqueMeasurementOrchestration(robot, eventSender,
                            $"ReadTorqueMeasurement_Bay{bay.Number}");
                    // The Then chain returns its final home node, so Add places the read after the
                    // home move.
                    retrieveAndRequestedAtMeasuredSpeed500Extended.Add(
                        firstMeasuredRetrieveAndRequested500);
                    // Token wraps the Series500 initial-check node.
                    return new OrchestratalToken(new Components.Orchestration(initalCheck500) { Name = Orchestrations.RetrieveTool });

                default:
                    // Any series not handled above ends here, and the message names that series
                    // after " - ".
                    throw new NotSupportedException(Resources.OrchestrationFactory_CreateRetrievedOrchestration_Not_Supported + " - " + physicalProvider.ModelSeries);
            }
        }
        #endregion
    }
}
