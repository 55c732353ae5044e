/*
 * Builds orchestration trees that return the robot to its safety position, wraps reset and
 * storage-bay calibration orchestrations in tokens, and puts together a tool swap as one linked
 * chain of steps. Every home layout here hands off to the same three-move plan: take Z from
 * safety, then Y and Z, then the full safety point. The tool swap is built only for
 * Series200ClickWell. It links an initial check, a move home, an arm flip, returning the tool to
 * returnBay, picking one up from retrieveBay and a last move home, each attached under the step
 * before it and most paired with a rollback. Other series throw.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.BioStorageBotController;
using BioAssemblyBot.Core.GantryController;
using BioAssemblyBot.Core.ImagerController;
using BioAssemblyBot.Core.IncubatorController;
using BioAssemblyBot.Core.MicroscopeController;
using BioAssemblyBot.Core.Orchestration.Calibration;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.General;
using BioAssemblyBot.Core.Orchestration.Interfaces;
using BioAssemblyBot.Core.Orchestration.Movement;
using BioAssemblyBot.Core.Orchestration.Movement._200Clickwell;
using BioAssemblyBot.Core.Orchestration.StorageBays;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.Dispenser;
using BioAssemblyBot.Core.Pipette;
using BioAssemblyBot.Core.Provider;
using System;

namespace BioAssemblyBot.Core.Orchestration
{
    public sealed partial class OrchestrationFactory
    {
        /// <summary>
        /// Reads the current pose and the safety pose, then builds three waypoints. For example,
        /// current XYZ (100, 50, 10) and safety (0, 0, 80) give (100, 50, 80), then (100, 0, 80),
        /// then (0, 0, 80). ob2 is added under ob1 and ob3 under ob2, so the returned ob1 holds the
        /// whole chain.
        /// </summary>
        private static Components.Orchestration CreateLayout_A_MoveHome(IRobotProvider robot, IEventSender eventSender)
        {
            // This index is passed to every provider call and every MoveOrchestration below.
            const int ROBOT = 1; // always 1 right now
            // All three moves are built for RobotPartArm.All, not a single arm.
            RobotPartArm armEnum = RobotPartArm.All;

            // This snapshot is the base for the first two waypoints, which are built from it with
            // new SixAxisPoint before their axes are overwritten.
            var safetyHome = robot.GetFullPositionAsSixAxisPoint(ROBOT); ;
            var safety = robot.GetSafety(ROBOT);

            // Keeps X, Y and the remaining axes of the current pose and takes only Z from safety.
            var point1 = new SixAxisPoint(safetyHome);
            point1.XYZ.Z = safety.XYZ.Z;
            Movement.MoveOrchestration ob1 = new Movement.MoveOrchestration(robot, eventSender, point1, ROBOT, armEnum);

            // Takes Y and Z from safety, so only X and the remaining axes still match the current
            // pose.
            var point2 = new SixAxisPoint(safetyHome);
            point2.XYZ.Y = safety.XYZ.Y;
            point2.XYZ.Z = safety.XYZ.Z;
            Movement.MoveOrchestration ob2 = new Movement.MoveOrchestration(robot, eventSender, point2, ROBOT, armEnum);
            ob1.Add(ob2);

            // The last target is the safety point itself, which supplies X and the remaining axes.
            Movement.MoveOrchestration ob3 = new Movement.MoveOrchestration(robot, eventSender, safety, ROBOT, armEnum);
            ob2.Add(ob3);

            return ob1;
        }

        /// <summary>
        /// imager and microscopeName go unread, so this gives the same plan as layout A.
        /// </summary>
        private static Components.Orchestration CreateLayout_C_MoveHomeFromMicroscopeSpace(IRobotProvider robot, IEventSender eventSender, IImagerController imager, string microscopeName)
        {
            return CreateLayout_A_MoveHome(robot, eventSender);
        }

        /// <summary>
        /// Public entry point that returns the layout A plan unchanged; microscopeController and
        /// microscopeName are not read.
        /// </summary>
        public static Components.Orchestration CreateQuaviDexLinkLayoutBMoveHomeFromMicroscopeSpace(IRobotProvider robotProvider, IEventSender eventSender, IMicroscopeController microscopeController, string microscopeName)
        {
            return CreateLayout_A_MoveHome(robotProvider, eventSender);
        }


        /// <summary>
        /// Like the microscope space, the imager controller and name are not used here.
        /// </summary>
        private static Components.Orchestration CreateQuaviDexLinkLayoutBMoveHomeFromImagerSpace(IRobotProvider robotProvider, IEventSender eventSender, IImagerController imagerController, string imagerName)
        {
            return CreateLayout_A_MoveHome(robotProvider, eventSender);
        }

        /// <summary>
        /// On the right arm with no shelf in the way, the same three-move plan back to safety.
        /// </summary>
        private static Components.Orchestration CreateQuaviDexLinkLayoutBMoveHomeOnRightSideInAShelflessGantryArea(IRobotProvider robotProvider, IEventSender eventSender)
        {
            // Takes no arm or shelf input and returns the layout A plan.
            return CreateLayout_A_MoveHome(robotProvider, eventSender);
        }

        /// <summary>
        /// The orchestration is safe to run.
        /// </summary>
        public static OrchestratalToken CreateResetControllerOrchestration(IRobotProvider robot, IDispenserProvider dispenser, IEventSender eventSender)
        {
            // Passes robot, dispenser and eventSender to a new ResetControllerOrchestration and
            // wraps it in a token.
            return new OrchestratalToken(new ResetControllerOrchestration(robot, dispenser, eventSender));
        }


        /// <summary>
        /// The orchestration is safe to run.
        /// </summary>
        public static OrchestratalToken CreateGetStorageBayCalibrationOrchestration(IPhysicalProvider physicalProvider)
        {
            // Needs only the physical provider; the token wraps a new
            // GetStorageBayCalibrationsOrchestration.
            return new OrchestratalToken(new GetStorageBayCalibrationsOrchestration(physicalProvider));
        }


        /// <summary>
        /// The orchestration is NOT safe to run. This orchestration must be run after Homing orchestration is completed. It requires
        /// that the arms are already in the safe postion.
        /// </summary>
        public static OrchestratalToken CreateSetStorageBayCalibrationOrchestration(IRobotProvider robot, IEventSender eventSender, IPhysicalProvider physicalProvider, StorageBay[] bays, int bayIndex)
        {
            // bays and bayIndex are handed over as given, with no range check in this method.
            return new OrchestratalToken(new SetStorageBayCalibrationOrchestration(robot, eventSender, physicalProvider, bays, bayIndex));
        }


        /// <summary>
        /// The orchestration is as safe to run as all the combined orchestration.
        /// </summary>
        public static OrchestratalToken CreateSwapToolOrchestration(IRobotProvider robot,
                                                                    IEventSender eventSender,
                                                                    IPhysicalProvider physicalProvider,
                                                                    IBioStorageBotController bioStorageBotController,
                                                                    IGantryController gantryController,
                                                                    IImagerController imagerController,
                                                                    IIncubatorController incubatorController,
                                                                    IMicroscopeController microscopeController,
                                                                    IPipetteController pipette8ChannelController,
                                                                    StorageBay returnBay,
                                                                    StorageBay retrieveBay,
                                                                    bool doFinalMoveToSafetyPosition = true)
        {
            // The model series chooses which swap plan is built; only one case builds anything.
            ModelSeries modelSeries = physicalProvider.ModelSeries;

            switch (modelSeries)
            {
                case ModelSeries.Series200ClickWell:
                    {
                        // Root of the swap tree; everything below is attached under it, and it is
                        // what gets wrapped at the end.
                        SwapToolInitialCheckOrchestration orchestration = new SwapToolInitialCheckOrchestration(robot, eventSender, physicalProvider, returnBay, retrieveBay);

                        // This first move home passes true as its last argument whatever the
                        // caller sets, so only the closing move home uses
                        // doFinalMoveToSafetyPosition.
                        IOrchestration movehome = CreateMoveHomeOrchestration(robot,
                                                            eventSender,
                                                            physicalProvider,
                                                            bioStorageBotController,
                                                            gantryController,
                                                            imagerController,
                                                            incubatorController,
                                                            microscopeController,
                                                            pipette8ChannelController,
                                                            false,
                                                            false,
                                                            null,
                                                            true, true).Orchestration;
                        // Put under the initial check so the move home follows it in the tree.
                        orchestration.Add(movehome);

                        // The arm is moved on the left arm and flipped before the bays are approached
                        // (as the retrieve does); the bay steps after it all address the right arm.
                        var shuffle_to_clickwell = CreateMoveToAndFlipArmOrchestration(robot, eventSender, physicalProvider, RobotPartArm.Lefty).Orchestration;
                        movehome.Add(shuffle_to_clickwell);

                        // Escape point in front of returnBay. If it is rolled back, the right arm
                        // moves above and outside that bay.
                        var shuffle_to_clickwell_escape_point = new MoveToBaysEscapePointOrchestration(robot, eventSender, physicalProvider, returnBay).WhenRolledBack(
                            new MoveAboveOutsideStorageBay200ClickwellRollbackOrchestration(robot, eventSender, physicalProvider, returnBay, "Move to return bay escape point", arm: RobotPartArm.Righty)); ;
                        shuffle_to_clickwell.Add(shuffle_to_clickwell_escape_point);

                        // Return sequence: go outside the bay, move above it with the tool, return
                        // the tool, drop it. Each step is linked with Then and given its own
                        // rollback, and Drop tool reuses the ReturnTool rollback type. The value
                        // this chain yields is what the retrieve steps attach to.
                        var shuffle_to_clickwell_return = shuffle_to_clickwell_escape_point
                            .Then(
                                new GoOutsideStorageBayOrchestration(robot, eventSender, physicalProvider, returnBay, arm: RobotPartArm.Righty)).WhenRolledBack(
                                new MoveAboveOutsideStorageBay200ClickwellRollbackOrchestration(robot, eventSender, physicalProvider, returnBay, "Go outside return bay", arm: RobotPartArm.Righty))
                                .Then(
                                new MoveAboveStorageBayWithToolOrchestration(robot, eventSender, physicalProvider, pipette8ChannelController, returnBay, arm: RobotPartArm.Righty)).WhenRolledBack(
                                new MoveAboveStorageBay200ClickwellRollbackOrchestration(robot, physicalProvider, returnBay, "Move above return bay with tool", arm: RobotPartArm.Righty))
                                .Then(
                                new ReturnToolOrchestration(robot, eventSender, physicalProvider, returnBay, arm: RobotPartArm.Righty)).WhenRolledBack(
                                new ReturnTool200ClickwellRollbackOrchestration(robot, physicalProvider, returnBay, "Return tool", arm: RobotPartArm.Righty))
                                .Then(
                                new DropToolOrchestration(robot, eventSender, physicalProvider, returnBay, arm: RobotPartArm.Righty)).WhenRolledBack(
                                new ReturnTool200ClickwellRollbackOrchestration(robot, physicalProvider, returnBay, "Drop tool", arm: RobotPartArm.Righty));

                        // Retrieval starts with the right arm, now empty, above retrieveBay. The 0
                        // argument is passed through as it stands.
                        var shuffle_to_clickwell_retrieve = new GoAboveStorageBayNoToolOrchestration(robot, eventSender, physicalProvider, retrieveBay, 0, arm: RobotPartArm.Righty).WhenRolledBack(
                                new MoveAboveOutsideStorageBay200ClickwellRollbackOrchestration(robot, eventSender, physicalProvider, retrieveBay, "Go above retrieve bay", arm: RobotPartArm.Righty));
                        shuffle_to_clickwell_return.Add(shuffle_to_clickwell_retrieve);

                        // Pickup sequence: move into retrieveBay, pick up the tool, move away, go
                        // to the escape point, and flip back with the right arm. The escape point
                        // and the flip get no rollback of their own.
                        var shuffle_to_clickwell_detail = shuffle_to_clickwell_retrieve
                                .Then(
                                new MoveToStorageBayOrchestration(robot, eventSender, physicalProvider, retrieveBay, arm: RobotPartArm.Righty)).WhenRolledBack(
                                new MoveToStorageBay200ClickwellRollbackOrchestration(robot, physicalProvider, retrieveBay, "Move to retrieve bay", arm: RobotPartArm.Righty))
                                .Then(
                                new PickUpToolOrchestration(robot, eventSender, physicalProvider, retrieveBay, arm: RobotPartArm.Righty)).WhenRolledBack(
                                new PickUpToolClickwell200RollbackOrchestration(robot, physicalProvider, retrieveBay, "Pick up tool", arm: RobotPartArm.Righty))
                                .Then(
                                new MoveAwayStorageBayOrchestration(robot, eventSender, physicalProvider, retrieveBay, arm: RobotPartArm.Righty)).WhenRolledBack(
                                new MoveAwayStorageBay200ClickwellRollbackOrchestration(robot, physicalProvider, retrieveBay, "Move away from retrieve bay", arm: RobotPartArm.Righty))
                                .Then(
                                new MoveToBaysEscapePointOrchestration(robot, eventSender, physicalProvider, retrieveBay))
                                .Then(CreateMoveToAndFlipArmOrchestration(robot, eventSender, physicalProvider, RobotPartArm.Righty).Orchestration);

                        // Unlike the first move home, this one passes true as its second flag. It
                        // also forwards doFinalMoveToSafetyPosition, so callers can leave the arm
                        // short of the safety point.
                        var move_home = CreateMoveHomeOrchestration(robot, eventSender, physicalProvider,
                                                            bioStorageBotController, gantryController, imagerController, incubatorController, microscopeController, pipette8ChannelController,
                                                            false, true, null, true, doFinalMoveToSafetyPosition).Orchestration;
                        // Attached at the end of the pickup chain, so it closes the whole swap.
                        shuffle_to_clickwell_detail.Add(move_home);

                        // The check root is wrapped in a named Components.Orchestration, and that
                        // goes into the token.
                        return new OrchestratalToken(new Components.Orchestration(orchestration) { Name = "Swap Tool Orchestration (Series200ClickWell)" });
                    }

                // These known series throw NotImplementedException, while any series not listed
                // reaches default and throws NotSupportedException.
                case ModelSeries.Series400:
                case ModelSeries.Series200:
                case ModelSeries.Series500:
                case ModelSeries.SeriesQuaviDexLinkLayoutA:
                case ModelSeries.SeriesQuaviDexLinkLayoutB:
                    throw new NotImplementedException($"Series '{physicalProvider.ModelSeries}' not yet implemented");
                default:
                    throw new NotSupportedException($"ModelSeries {physicalProvider.ModelSeries} is not supported");
            }
        }
    }
}
