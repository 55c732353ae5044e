/*
 * Builds chains of robot orchestrations for moving near the stage at startup, single-cell steps,
 * moves between stages, arm flips, tool-detection tests, mechanical dispenser actions and tool
 * selection, and wraps each chain's first step in an OrchestratalToken. Steps are linked with
 * Then, with Add or by setting NextSibling directly, so only the head step is returned and the
 * rest are reached from it. The builders for moving to a non-primary stage and to a stage return
 * null for model series or positions that need no movement, so callers check for null before
 * linking the result. The tip-detect test passes a token from bay to bay, and each bay's chain
 * hangs off the previous bay's ending event. Some work happens while building rather than while
 * running: the tool is set on the robot and event-log entries are written immediately.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.ToolSensor;
using BioAssemblyBot.Core.Orchestration.Calibration;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.Events;
using BioAssemblyBot.Core.Orchestration.Interfaces;
using BioAssemblyBot.Core.Orchestration.Movement;
using BioAssemblyBot.Core.Orchestration.Movement.Speed;
using BioAssemblyBot.Core.Orchestration.MechanicalDispenser;
using BioAssemblyBot.Core.Orchestration.SingleCell;
using BioAssemblyBot.Core.Orchestration.ToolMeasurement;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.Dispenser;
using BioAssemblyBot.Core.Provider;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BioAssemblyBot.Core.Orchestration
{
    public sealed partial class OrchestrationFactory
    {
        #region System Startup Orchestration
        /// <summary>
        /// Creates an orchestration that moves the robot near the stage.
        /// </summary>
        /// <param name="calibration">Active bioassemblybot calibrationValues.</param>
        /// <param name="eventSender">The event hub sender pipe.</param>
        /// <param name="robot">An interface providing communication to the robot.</param>
        /// <param name="physical">An interface providing the physical layout.</param>
        /// <param name="bioStorageBotController">An interface providing BioStorageBotDevice.</param>
        /// <param name="gantryController">An interface providing GantryDevice.</param>
        /// <param name="imagerController">An interface providing ImagerDevice.</param>
        /// <param name="incubatorController">An interface providing IncubatorDevice.</param>
        /// <param name="microscopeController">An interface providing MicroscopeDevice.</param>
        /// <param name="pipette8ChannelController">An interface providing Pipette</param>
        /// <param name="io">An Io comm.</param>
        /// <param name="toolSensor">A tool sensor interface</param>
        /// <returns>an orchestration</returns>
        /// <exception cref="NotSupportedException">Tool sensor is disabled.</exception>
        public static OrchestratalToken CreateMoveNearStageOrchestration(
            CalibrationValues calibration,
            IEventSender eventSender,
            IRobotProvider robot,
            IPhysicalProvider physical,
            BioStorageBotController.IBioStorageBotController bioStorageBotController,
            GantryController.IGantryController gantryController,
            ImagerController.IImagerController imagerController,
            IncubatorController.IIncubatorController incubatorController,
            MicroscopeController.IMicroscopeController microscopeController,
            global::BioAssemblyBot.Core.Pipette.IPipetteController pipette8ChannelController,
            Gpio.IGpioManager io,
            ToolSensor.IDualCameraToolSensor toolSensor)
        {
            // This is a direct call made while the chain is being built, not a step in it, so tool
            // 0 is already set on the robot before any orchestration runs.
            robot.SetTool(0);

            // First step of the returned chain: it raises the default speed to High for the homing
            // move, and later steps set it back to Default.
            var stageChangeOrchestration = new SpeedOrchestration(
                robot,
                eventSender,
                SpeedType.Default,
                SpeedSetting.High);

            IOrchestration homeOrchestration;
            // Only the inner Orchestration of the returned token is kept, because this step is
            // linked into the larger chain below rather than returned on its own.
            homeOrchestration = CreateMoveHomeOrchestration(
                robot,
                eventSender,
                physical,
                bioStorageBotController,
                gantryController,
                imagerController,
                incubatorController,
                microscopeController,
                pipette8ChannelController,
                false,
                false,
                null,
                true,
                true).Orchestration;

            // Sets the default speed back to Default after homing, before the tool-sensor
            // approach.
            var defaultSpeedOrchestration = new SpeedOrchestration(
                robot,
                eventSender,
                SpeedType.Default,
                SpeedSetting.Default);

            IOrchestration moveToToolSensorOrchestration;
            IToolOffsetProvider toolSensorOffsetProvider;

            // Only the enabled path builds a chain; when the sensor is disabled the method throws,
            // and the steps built above are discarded unused.
            if (calibration.ToolSensor.Enabled)
            {
                var measureToolOrchestration = new MeasureToolOrchestration(
                    robot,
                    physical,
                    io,
                    toolSensor,
                    measure: true,
                    moveAwayFromToolSensor: true);
                // If the measurement is rolled back, this extra step moves the tool away from the
                // sensor, so the robot is not left at the sensor.
                measureToolOrchestration.WhenRolledBack(
                    new MoveAwayFromToolSensorOrchestration(robot, physical));

                moveToToolSensorOrchestration = measureToolOrchestration;
                // The same instance is both a step in the chain and the offset source handed to
                // MoveNearStageOrchestration, so the near-stage move can only use offsets produced
                // by the measurement that runs earlier in this chain.
                toolSensorOffsetProvider = measureToolOrchestration;
            }
            else
            {
                throw new NotSupportedException("Tool sensor is disabled.");
            }

            // A second home move built with the first two flags set to true, unlike the first home
            // move; it follows the tool measurement.
            IOrchestration moveOffToolsOrchestration = CreateMoveHomeOrchestration(
                robot,
                eventSender,
                physical,
                bioStorageBotController,
                gantryController,
                imagerController,
                incubatorController,
                microscopeController,
                pipette8ChannelController,
                true,
                true,
                null,
                true,
                true).Orchestration;

            var speedOrchestration = new SpeedOrchestration(
                robot,
                eventSender,
                SpeedType.Default,
                SpeedSetting.Default);

            // Gives null when no stage change is needed, which covers every model series except
            // Series400 and the case where the robot and the calibrated point on the stage are on
            // the same stage.
            var returnFromNonPrimaryStage = CreateMoveToNonPrimaryStageSpaceOrchestration(
                eventSender,
                robot,
                physical,
                bioStorageBotController,
                gantryController,
                imagerController,
                calibration.TipToStageOffset.PointOnStage);

            // Takes the measure-tool step as its offset provider, which is why that step must
            // appear earlier in the chain.
            var moveNearStageOrchestration = new MoveNearStageOrchestration(
                robot,
                physical,
                toolSensorOffsetProvider);

            // Resulting order: high speed, home, default speed, tool measurement, move off tools,
            // default speed, an optional stage transition, then the near-stage move.
            stageChangeOrchestration.Then(homeOrchestration);
            // The default-speed step is attached to the home step with Add, while the following
            // steps are joined to it with Then.
            homeOrchestration.Add(defaultSpeedOrchestration);
            defaultSpeedOrchestration
                .Then(moveToToolSensorOrchestration)
                .Then(moveOffToolsOrchestration)
                .Then(speedOrchestration);

            // When a stage transition exists, the near-stage move is added after it, so the robot
            // reaches the target stage first.
            if (returnFromNonPrimaryStage != null)
            {
                speedOrchestration.Then(returnFromNonPrimaryStage.Orchestration);
                returnFromNonPrimaryStage.Orchestration.Add(moveNearStageOrchestration);
            }
            else
            {
                // With no stage transition, the near-stage move follows the speed step directly.
                speedOrchestration.Then(moveNearStageOrchestration);
            }

            // The root is the high-speed step, wrapped in a named Components.Orchestration so the
            // whole chain runs as one named unit.
            return new OrchestratalToken(new Components.Orchestration(stageChangeOrchestration) { Name = "280-6312 REV E - Step 8: Move Near Stage" });
        }
        #endregion

        #region Single Cell Orchestrations
        /// <summary>
        /// Wraps a single snapshot step built from the stage provider, with no extra steps linked
        /// to it.
        /// </summary>
        public static OrchestratalToken CreateCaptureSingleCellDetectionCameraSnapshotOrchestration(SingleCellStageProvider.ISingleCellStageProvider singleCellStageProvider)
        {
            return new OrchestratalToken(new CaptureSingleCellDetectionCameraSnapshotOrchestration(singleCellStageProvider));
        }

        /// <summary>
        /// Wraps a single tip-extension autofocus step built from the single-cell provider.
        /// </summary>
        public static OrchestratalToken CreateSingleCellAutoFocusTipExtensionOrchestration(Core.SingleCell.ISingleCellProvider singleCellProvider)
        {
            return new OrchestratalToken(
                new SingleCellAutoFocusTipExtensionOrchestration(singleCellProvider));
        }
        #endregion

        #region Stage Orchestrations
        /// <summary>
        /// Returns a token for moving the robot from its current stage to the stage that contains
        /// destination, or null when no move is needed. Only Series400 can produce a non-null
        /// result.
        /// </summary>
        public static OrchestratalToken CreateMoveToNonPrimaryStageSpaceOrchestration(
            IEventSender eventSender,
            IRobotProvider robotProvider,
            IPhysicalProvider physicalProvider,
            BioStorageBotController.IBioStorageBotController bioStorageBotController,
            GantryController.IGantryController gantryController,
            ImagerController.IImagerController imagerController,
            Point3d destination)
        {
            // Every series except Series400 has a single working stage here, so the method returns
            // null and callers link nothing.
            switch (physicalProvider.ModelSeries)
            {
                case ModelSeries.Series200:
                    return null;

                case ModelSeries.Series200ClickWell:
                    return null;

                case ModelSeries.SeriesQuaviDexLinkLayoutA:
                case ModelSeries.SeriesQuaviDexLinkLayoutB:
                    return null;

                case ModelSeries.Series400:
                    {
                        IStage stageContainingRobot = null;
                        IStage stageContaining = null;
                        var robotPosition = robotProvider.Position;
                        // Finds the stage under the robot and the stage under the destination
                        // using 2D containment only, so Z is ignored. When stages overlap, a later
                        // stage can replace an earlier match until both have been found.
                        foreach (var stage in physicalProvider.Stages)
                        {
                            if (stage.Contains2D(robotPosition))
                            {
                                stageContainingRobot = stage;
                            }

                            if (stage.Contains2D(destination))
                            {
                                stageContaining = stage;
                            }

                            // Stops scanning once both stages are known.
                            if (stageContainingRobot != null && stageContaining != null)
                            {
                                break;
                            }
                        }

                        // If either point lies outside every stage, the robot is taken to be on
                        // the primary stage only when it sits at the safety point returned for
                        // index 1; otherwise the build fails.
                        if (stageContainingRobot == null || stageContaining == null)
                        {
                            var primaryStageSafePoint = robotProvider.GetSafety(1);
                            // Each axis must be within 0.1 of the safety point. For example, a
                            // robot at (10.05, 20, 5) with a safety point of (10, 20, 5) passes,
                            // while a robot at (10.2, 20, 5) does not.
                            if (Math.Abs(robotPosition.X - primaryStageSafePoint.XYZ.X) < 0.1f
                                && Math.Abs(robotPosition.Y - primaryStageSafePoint.XYZ.Y) < 0.1f
                                && Math.Abs(robotPosition.Z - primaryStageSafePoint.XYZ.Z) < 0.1f)
                            {
                                // This replaces any stage found for the robot in the loop, even a
                                // non-null one.
                                stageContainingRobot = physicalProvider.PrimaryStage;
                            }
                            else
                            {
                                // The message includes both stage values and both coordinates so
                                // the position that failed can be read from the log.
                                throw new Exception(
                                    $"Is robot even near primary stage? From stage ({stageContainingRobot})"
                                    + $" to ({stageContaining})? "
                                    + $"RobotPosition ({robotPosition.X}, {robotPosition.Y}, {robotPosition.Z}) "
                                    + $"Destination ({destination.X}, {destination.Y}, {destination.Z})");
                            }
                        }

                        // Identity comparison: the same stage instance for the robot and the
                        // destination means no movement, and the method returns null.
                        if (ReferenceEquals(stageContainingRobot, stageContaining))
                        {
                            return null; // no op
                        }

                        OrchestratalToken returnFromNonPrimaryStage = null;
                        // Leaving a stage whose name is not the primary identifier needs a return
                        // step first. For example, a robot on a non-primary stage with a
                        // destination on the primary stage gets only this return step.
                        if (stageContainingRobot != null && stageContainingRobot.Name != Constants.PrimaryWorkingArea.SoftwareConstants.StageNames.PrimaryStageCanonicalIdentifier)
                        {
                            returnFromNonPrimaryStage = CreateReturnFromNonPrimaryStageSpaceOrchestration(
                                robotProvider,
                                eventSender,
                                physicalProvider);
                        }

                        OrchestratalToken moveToStage = null;
                        // Entering a non-primary stage needs a move-to step. That builder can
                        // itself return null when the stage has no transition points, and the
                        // branches below allow for that.
                        if (stageContaining != null && stageContaining.Name != Constants.PrimaryWorkingArea.SoftwareConstants.StageNames.PrimaryStageCanonicalIdentifier)
                        {
                            moveToStage = CreateMoveToStageOrchestration(
                                robotProvider,
                                eventSender,
                                physicalProvider,
                                bioStorageBotController,
                                gantryController,
                                imagerController,
                                stageContaining);
                        }

                        IOrchestration ret;
                        // Moving from one non-primary stage to another returns to the primary
                        // stage and then moves to the target, with the move-to added to the return
                        // step.
                        if (returnFromNonPrimaryStage != null && moveToStage != null)
                        {
                            ret = returnFromNonPrimaryStage.Orchestration;
                            ret.Add(moveToStage.Orchestration);
                        }
                        else if (returnFromNonPrimaryStage != null)
                        {
                            ret = returnFromNonPrimaryStage.Orchestration;
                        }
                        else if (moveToStage != null)
                        {
                            ret = moveToStage.Orchestration;
                        }
                        else
                        {
                            // Both parts were null, for example when moving from the primary stage
                            // to a stage with no transition points.
                            return null; // no op
                        }

                        return new OrchestratalToken(ret);
                    }

                case ModelSeries.Series500:
                    return null;

                default:
                    throw new NotImplementedException($"Model series '{physicalProvider.ModelSeries}' not supported");
            }
        }

        /// <summary>
        /// Returns a token that homes the robot and then follows the stage's transition points.
        /// Only Series400 with a non-empty point list gives a result; the other listed series give
        /// null.
        /// </summary>
        public static OrchestratalToken CreateMoveToStageOrchestration(
            IRobotProvider robot,
            IEventSender eventSender,
            IPhysicalProvider physicalProvider,
            BioStorageBotController.IBioStorageBotController bioStorageBotController,
            GantryController.IGantryController gantryController,
            ImagerController.IImagerController imagerController,
            IStage stage)
        {
            switch (physicalProvider.ModelSeries)
            {
                case ModelSeries.Series200:
                    return null;

                case ModelSeries.Series200ClickWell:
                    return null;

                case ModelSeries.SeriesQuaviDexLinkLayoutA:
                case ModelSeries.SeriesQuaviDexLinkLayoutB:
                    return null;

                case ModelSeries.Series400:
                    // An empty transition list means there is no path to follow, so nothing is
                    // built and callers must accept null.
                    if (!stage.TransitionPointList.Any())
                    {
                        return null; // no op, no transition point list to follow
                    }

                    // Homing comes first so the transition points always start from the same
                    // place, with both flags passed as true.
                    var moveHomeOrchestration = new MoveHomeOrchestration(
                        robot,
                        eventSender,
                        physicalProvider,
                        bioStorageBotController,
                        gantryController,
                        imagerController,
                        true,
                        true);

                    var moveTransitionPointListOrchestration = new MoveTransitionPointListOrchestration(
                        robot,
                        eventSender,
                        stage.TransitionPointList);

                    // The head of the returned chain is the home move, with the point-list move
                    // run after it.
                    moveHomeOrchestration.Then(moveTransitionPointListOrchestration);

                    return new OrchestratalToken(moveHomeOrchestration);

                case ModelSeries.Series500:
                    return null;

                default:
                    throw new NotImplementedException($"Model series '{physicalProvider.ModelSeries}' not supported");
            }
        }

        /// <summary>
        /// Builds a three-step chain that sets the arm-flip speed to High, goes to the flip
        /// position using the arm opposite to the one given, and then sets the storage-bay speed to
        /// High. It returns the first step, and the rest are reached through Then.
        /// </summary>
        private static IOrchestration CreateFlipOrchestrationForAllFlipableSeries(
            IRobotProvider robot,
            IEventSender eventSender,
            RobotPartArm arm)
        {
            // Opposite arm we will move away from
            var oppositeArm = arm == RobotPartArm.Lefty ? RobotPartArm.Righty : RobotPartArm.Lefty;

            // Set arm flip speed
            var moveToSpeedOrchestration = new SpeedOrchestration(
                robot,
                eventSender,
                SpeedType.ArmFlip,
                SpeedSetting.High);

            // optimization, only flip if not already before doing any X Y Z moves
            var flipOrchestration = new GoOrchestration(
                robot,
                eventSender,
                robot.Robot.Flip.Arm.Position,
                1,
                oppositeArm,
                optimize: true);

            // Set speed back to storage bay carefulness
            var moveHomeSpeedOrchestration = new SpeedOrchestration(
                robot,
                eventSender,
                SpeedType.StorageBay,
                SpeedSetting.High);

            // The storage-bay speed step runs last, so later moves after the flip run at that
            // speed rather than the flip speed.
            moveToSpeedOrchestration
                .Then(flipOrchestration)
                .Then(moveHomeSpeedOrchestration);

            return moveToSpeedOrchestration;
        }

        /// <summary>
        /// Wraps the flip-only chain for the two model series that support flipping; other series
        /// and other arm values throw NotSupportedException.
        /// </summary>
        public static OrchestratalToken CreateFlipArmOrchestration(
            IRobotProvider robot,
            IEventSender eventSender,
            IPhysicalProvider physicalProvider,
            RobotPartArm arm)
        {
            // Any arm value other than Lefty or Righty is rejected before the model series is
            // checked, so the helper only ever sees one of those two values.
            if (arm != RobotPartArm.Lefty && arm != RobotPartArm.Righty)
            {
                throw new NotSupportedException($"RobotPartArm '{arm}' not supported");
            }

            switch (physicalProvider.ModelSeries)
            {
                // Series200ClickWell is supported here as well, even though the error message
                // names only QuaviDexLinkLayoutB.
                case ModelSeries.Series200ClickWell:
                // Both cases pass the same arm to the helper, which flips toward the opposite arm.
                case ModelSeries.SeriesQuaviDexLinkLayoutB:
                    return new OrchestratalToken(CreateFlipOrchestrationForAllFlipableSeries(
                        robot,
                        eventSender,
                        arm));

                default:
                    throw new NotSupportedException(
                        "Model series does not support flipper movement, " +
                        $"QuaviDexLinkLayoutB is supported.{Environment.NewLine}" +
                        $"Model series '{physicalProvider.ModelSeries}'.");
            }
        }

        /// <summary>
        /// Differs from CreateFlipArmOrchestration by first moving to the flip position with the
        /// given arm at storage-bay speed, then running the flip chain toward the opposite arm.
        /// </summary>
        public static OrchestratalToken CreateMoveToAndFlipArmOrchestration(
            IRobotProvider robot,
            IEventSender eventSender,
            IPhysicalProvider physicalProvider,
            RobotPartArm arm)
        {
            if (arm != RobotPartArm.Lefty && arm != RobotPartArm.Righty)
            {
                throw new NotSupportedException($"RobotPartArm '{arm}' not supported");
            }

            switch (physicalProvider.ModelSeries)
            {
                case ModelSeries.Series200ClickWell:
                case ModelSeries.SeriesQuaviDexLinkLayoutB:

                    // Set storage bay speed before moving to the flip position
                    var moveSpeedOrchestration = new SpeedOrchestration(
                        robot,
                        eventSender,
                        SpeedType.StorageBay,
                        SpeedSetting.High);

                    // Move to the flip position, only flip after we made our move
                    var moveOrchestration = new MoveOrchestration(
                        robot,
                        eventSender,
                        robot.Robot.Flip.Arm.Position,
                        1,
                        arm);

                    // Flip if move to did not
                    var flip = CreateFlipOrchestrationForAllFlipableSeries(
                        robot,
                        eventSender,
                        arm);

                    // Order: storage-bay speed, move to the flip position on the given arm, then
                    // the flip chain, which ends by setting the storage-bay speed again.
                    moveSpeedOrchestration
                        .Then(moveOrchestration)
                        .Then(flip);

                    return new OrchestratalToken(moveSpeedOrchestration);

                default:
                    throw new NotSupportedException(
                        "Model series does not support flipper movement, " +
                        $"QuaviDexLinkLayoutB is supported.{Environment.NewLine}" +
                        $"Model series '{physicalProvider.ModelSeries}'.");
            }
        }

        /// <summary>
        /// Only Series400 can build a return-to-primary step; the other known series throw plain
        /// exceptions and unknown series throw NotImplementedException.
        /// </summary>
        public static OrchestratalToken CreateReturnFromNonPrimaryStageSpaceOrchestration(
            IRobotProvider robot,
            IEventSender eventSender,
            IPhysicalProvider physicalProvider)
        {
            switch (physicalProvider.ModelSeries)
            {
                case ModelSeries.Series200:
                case ModelSeries.Series200ClickWell:
                case ModelSeries.SeriesQuaviDexLinkLayoutA:
                case ModelSeries.SeriesQuaviDexLinkLayoutB:
                    // The four single-stage series share one exception message, which names the
                    // series more than once.
                    throw new Exception(
                        $"This model series {physicalProvider.ModelSeries} does" +
                        $" not support pedestal or alternative working areas" +
                        $"Model series '{physicalProvider.ModelSeries}'." +
                        $"'{physicalProvider.ModelSeries}'.");

                // The point-list return step takes the physical provider, and its Name is the text
                // shown for this step.
                case ModelSeries.Series400:
                    return new OrchestratalToken(
                        new ReturnFromNonPrimaryStagePointListBaseOrchestration(robot, eventSender, physicalProvider)
                        {
                            Name = "Go From Pedestal To Primary Stage"
                        });

                case ModelSeries.Series500:
                    throw new Exception(
                        $"This model series {physicalProvider.ModelSeries} does" +
                        " not support alternative working areas.");

                default:
                    throw new NotImplementedException($"Model series '{physicalProvider.ModelSeries}' not supported");
            }
        }
        #endregion

        #region Tip Orchestrations
        /// <summary>
        /// Appends a tool-detect test for every dispensable, non-Common bay that records a tool,
        /// chaining each bay after the previous one starting from currentToken. It returns the
        /// original starting token so the caller keeps the head of the chain.
        /// </summary>
        public static OrchestratalToken CreateTipDetectTestOrchestration(
            IEventSender eventSender,
            IRobotProvider robot,
            IPhysicalProvider physical,
            BioStorageBotController.IBioStorageBotController bioStorageBotController,
            GantryController.IGantryController gantryController,
            ImagerController.IImagerController imagerController,
            IncubatorController.IIncubatorController incubatorController,
            MicroscopeController.IMicroscopeController microscopeController,
            global::BioAssemblyBot.Core.Pipette.IPipetteController pipette8ChannelController,
            Gpio.IGpioManager io,
            ToolSensor.IDualCameraToolSensor toolSensor,
            IDispenserProvider dispenserProvider,
            OrchestratalToken currentToken,
            int numIterations)
        {
            // Saved because currentToken is replaced by each bay's ending token in the loop below.
            var firstToken = currentToken;

            /// GET AVAILABLE TOOLS
            var toolList = physical.VisionDetectableTools.ToList();
            // Bays of type Common are left out, so only bays of other types are tested.
            var destinations = physical.DispensableStorageBays.Where(dest => !(dest.Type == StorageBayType.Common)).ToList();
            /// ENSURE ATLEAST 1 TOOL AND STORAGE BAY WAS FOUND
            if (!toolList.Any()
                || !destinations.Any())
            {
                // With no detectable tool or no eligible bay, only an anomaly is logged and the
                // caller's token is returned with nothing linked to it.
                EventLog.AddEvent(new BabEvent("Cannot run test since there's no bay available for dispense.",
                    BabEvent.SeverityLevel.Anomaly));
            }
            else
            {
                // These log entries, and the finishing entry below, are written while the chain is
                // built, not when it runs.
                EventLog.AddEvent(new BabEvent($"Will run test on '{destinations.Count}' storage bay(s) available.",
                    BabEvent.SeverityLevel.Normal));

                EventLog.AddEvent(new BabEvent($"Will run this test for {numIterations} cycle(s).",
                    BabEvent.SeverityLevel.Normal));

                /// FOR EACH DISPENSABLE STORAGE BAY...
                foreach (StorageBay destination in destinations)
                {
                    /// ASSERT NON NULL HAD TOOL
                    if (destination.HadToolIdentifier == null)
                    {
                        // Number is shown plus one, so bay Number 0 appears as bay 1 in the log.
                        EventLog.AddEvent(new BabEvent($"Skipping testing of empty storage bay. {destination.Description} : {destination.Number + 1}",
                                    BabEvent.SeverityLevel.Normal));
                        // An empty bay is skipped and the build continues with the next bay.
                        // Bays already chained stay attached to the caller's token.
                        continue;
                    }

                    // The returned token is that bay's ending event, so the next bay's retrieval
                    // is linked after it. Setting NextSibling on the previous token replaces
                    // whatever successor it had.
                    currentToken = CreateTipDetectTestOrchestration(
                        eventSender,
                        robot,
                        physical,
                        bioStorageBotController,
                        gantryController,
                        imagerController,
                        incubatorController,
                        microscopeController,
                        pipette8ChannelController,
                        io,
                        toolSensor,
                        currentToken,
                        destination,
                        destination.HadToolIdentifier.Type,
                        numIterations);
                }

                // END LOOP, EXIT SAFELY

                EventLog.AddEvent(new BabEvent("Finished tip detect test.",
                    BabEvent.SeverityLevel.Normal));
            }
            // Returning the first token rather than the last lets the caller start the whole
            // multi-bay chain from where it began.
            return firstToken;
        }

        /// <summary>
        /// Links one bay's test after fromToken: retrieve the tool, run numIterations measurement
        /// cycles each followed by a log step, return the tool, then log that the bay is finished.
        /// It returns a token for the final log step so further bays can follow it.
        /// </summary>
        private static OrchestratalToken CreateTipDetectTestOrchestration(
            IEventSender eventSender,
            IRobotProvider robot,
            IPhysicalProvider physical,
            BioStorageBotController.IBioStorageBotController bioStorageBotController,
            GantryController.IGantryController gantryController,
            ImagerController.IImagerController imagerController,
            IncubatorController.IIncubatorController incubatorController,
            MicroscopeController.IMicroscopeController microscopeController,
            global::BioAssemblyBot.Core.Pipette.IPipetteController pipette8ChannelController,
            Gpio.IGpioManager io,
            ToolSensor.IDualCameraToolSensor toolSensor,
            IOrchestrationToken fromToken,
            StorageBay toolSourceBay,
            ToolType toolType,
            int numIterations)
        {

            // The retrieval and return are built for the same bay, so the tool goes back to the
            // bay it came from.
            var retrieveToolOrchestrationToken = CreateRetrieveToolOrchestration(
                robot,
                eventSender,
                physical,
                bioStorageBotController,
                gantryController,
                imagerController,
                incubatorController,
                microscopeController,
                pipette8ChannelController,
                toolSourceBay,
                true);

            var returnToolOrchestrationToken = CreateReturnToolOrchestration(
                robot,
                eventSender,
                physical,
                bioStorageBotController,
                gantryController,
                imagerController,
                incubatorController,
                microscopeController,
                pipette8ChannelController,
                toolSourceBay,
                true);

            // This overwrites fromToken's existing successor with the retrieval.
            fromToken.Orchestration.NextSibling = retrieveToolOrchestrationToken.Orchestration;
            OrchestratalToken currentToken = retrieveToolOrchestrationToken;
            MeasureToolOrchestration measure = null;
            // Each pass links a measurement after the current tail and a cycle log after the
            // measurement, then makes that log the new tail. For example, with numIterations 2 the
            // links are retrieve, measure 1, cycle 1, measure 2, followed by the tool return.
            for (int i = 0; i < numIterations; i++)
            {
                // Only the final measurement moves away from the tool sensor; earlier cycles stay
                // near it for the next measurement.
                var last = ((i + 1) == numIterations);
                measure = new MeasureToolOrchestration(
                    robot,
                    physical,
                    io,
                    toolSensor,
                    measure: false,
                    moveAwayFromToolSensor: last);
                // A rollback of any cycle still moves the tool away from the sensor, even when
                // that cycle would not have done so itself.
                measure.WhenRolledBack(
                    new MoveAwayFromToolSensorOrchestration(robot, physical));

                var cycleEventOrchestration = new EventLogOrchestration(
                    new BabEvent($"Bay '{toolSourceBay.Description}' " +
                    $"with {toolType} " +
                    $"completed cycle {i + 1} of {numIterations}.",
                    BabEvent.SeverityLevel.Normal)
                    );


                currentToken.Orchestration.NextSibling = measure;
                measure.NextSibling = cycleEventOrchestration;
                // A new token wraps the log step so the next pass can link after it.
                currentToken = new OrchestratalToken(cycleEventOrchestration);
            }
            // After the loop the last measurement is linked directly to the tool return, replacing
            // its link to the final cycle log. With numIterations zero or less, measure stays null
            // and the retrieval is not linked onward.
            if (measure != null)
            {
                measure.NextSibling = returnToolOrchestrationToken.Orchestration;
            }

            var endingEvent = new EventLogOrchestration(
                    new BabEvent($"Bay '{toolSourceBay.Description}' " +
                    $"with {toolType} " +
                    $"finished.",
                    BabEvent.SeverityLevel.Normal));

            // The bay-finished log runs after the tool has been returned.
            returnToolOrchestrationToken.Orchestration.NextSibling = endingEvent;
            // The caller uses this token as fromToken for the next bay.
            return new OrchestratalToken(endingEvent);
        }

        #endregion

        #region Mechanical Dispenser Orchestrations
        /// <summary>
        /// Wraps a single ReturnToTopOrchestration for the given dispenser, with no other steps
        /// linked.
        /// </summary>
        public static OrchestratalToken CreateReturnToTopOrchestration(
            IRobotProvider robot,
            IEventSender eventSender,
            IDispenserProvider dispenser)
        {
            return new OrchestratalToken(
                new ReturnToTopOrchestration(
                    robot,
                    eventSender,
                    dispenser));
        }

        /// <summary>
        /// Passes stepCount straight through to the plunger-up step without checking its range
        /// here.
        /// </summary>
        public static OrchestratalToken CreatePlungerUpOrchestration(
            IRobotProvider robot,
            IEventSender eventSender,
            IDispenserProvider dispenser,
            int stepCount)
        {
            return new OrchestratalToken(
                new PlungerUpOrchestration(
                    robot,
                    eventSender,
                    dispenser,
                    stepCount));
        }

        /// <summary>
        /// Passes stepCount straight through to the plunger-down step without checking its range
        /// here.
        /// </summary>
        public static OrchestratalToken CreatePlungerDownOrchestration(
            IRobotProvider robot,
            IEventSender eventSender,
            IDispenserProvider dispenser,
            int stepCount)
        {
            return new OrchestratalToken(
                new PlungerDownOrchestration(
                    robot,
                    eventSender,
                    dispenser,
                    stepCount));
        }

        /// <summary>
        /// Wraps one dispense step with feed pressure, lead-in time, dispense and suck-back
        /// settings, with no validation of the values here.
        /// </summary>
        public static OrchestratalToken CreateViproDispenseOrchestration(
            IRobotProvider robot,
            IEventSender eventSender,
            IDispenserProvider dispenser,
            double materialFeedPressure,
            double materialLeadInSeconds,
            double dispenseRate,
            double dispenseVolume,
            double suckBackRate,
            double suckBackVolume)
        {
            // The constructor takes eventSender before robot, the reverse of this method's
            // parameter order.
            return new OrchestratalToken(
                new ViproDispenseOrchestration(
                    eventSender,
                    robot,
                    dispenser,
                    materialFeedPressure,
                    materialLeadInSeconds,
                    dispenseRate,
                    dispenseVolume,
                    suckBackRate,
                    suckBackVolume));
        }
        #endregion

        #region Tool Selection Orchestrations
        /// <summary>
        /// Returns the steps needed to get a tool of toolType onto the robot, or null when none are
        /// needed, and reports through toolBay the first bay found for that type. Each model series
        /// has its own rules for retrieving, swapping or only checking the attached tool.
        /// </summary>
        private static IOrchestration CreateSelectToolOrchestration(
            ToolType toolType,
            IRobotProvider robot,
            IPhysicalProvider physical,
            BioStorageBotController.IBioStorageBotController bioStorageBotController,
            GantryController.IGantryController gantryController,
            ImagerController.IImagerController imagerController,
            IncubatorController.IIncubatorController incubatorController,
            MicroscopeController.IMicroscopeController microscopeController,
            global::BioAssemblyBot.Core.Pipette.IPipetteController pipette8ChannelController,
            IEventSender eventSender,
            out StorageBay toolBay)
        {
            // Remains null on any path where the correct tool is already attached or no change is
            // built.
            IOrchestration orchestration = null;
            // Assigned before any branch or throw, so the out parameter always holds the lookup
            // result, which may be null.
            toolBay = physical.GetFirstStorageBay(toolType, true);
            // Read from the physical layout's robot, not from the robot provider.
            var currentTool = physical.Robot.CurrentTool(false);

            switch (physical.ModelSeries)
            {
                case ModelSeries.Series200ClickWell:
                    // With no tool attached, the bay must really hold the requested type; a null
                    // bay counts as not holding it, because the null-coalescing check yields
                    // false.
                    if (currentTool == null)
                    {
                        if (!(toolBay?.IsAppropriateToolType(toolType, out _) ?? false))
                        {
                            throw new Exception($"Storage bay '{toolBay?.Number}' does not hold a {toolType} tool.");
                        }

                        orchestration = CreateRetrieveToolOrchestration(
                            robot,
                            eventSender,
                            physical,
                            bioStorageBotController,
                            gantryController,
                            imagerController,
                            incubatorController,
                            microscopeController,
                            pipette8ChannelController,
                            toolBay,
                            true).Orchestration;
                        break;
                    }

                    var currentToolType = currentTool.ToolType;
                    // The requested tool is already attached, so no orchestration is built and
                    // null is returned.
                    if (currentToolType == toolType)
                    {
                        break;
                    }

                    // The attached tool's bay is looked up with null as the second argument,
                    // unlike the lookup for the requested type, so the attached tool has a place
                    // to be put back during the swap.
                    var currentToolBay = physical.GetFirstStorageBay(currentToolType, null);
                    if (currentToolBay == null)
                    {
                        throw new Exception($"No storage bay found for the current tool {currentToolType} on model series '{physical.ModelSeries}'.");
                    }

                    // A swap puts the current tool back in its bay and takes the requested tool
                    // from toolBay, as one chain.
                    orchestration = CreateSwapToolOrchestration(
                        robot,
                        eventSender,
                        physical,
                        bioStorageBotController,
                        gantryController,
                        imagerController,
                        incubatorController,
                        microscopeController,
                        pipette8ChannelController,
                        currentToolBay,
                        toolBay,
                        true).Orchestration;
                    break;

                // These series cannot change tools, so the method only checks that the right tool
                // is attached and never builds an orchestration.
                case ModelSeries.SeriesQuaviDexLinkLayoutA:
                case ModelSeries.SeriesQuaviDexLinkLayoutB:
                    if (currentTool == null)
                    {
                        throw new Exception($"No tool is attached and model series '{physical.ModelSeries}' cannot change tools.");
                    }

                    if (currentTool.ToolType != toolType)
                    {
                        throw new Exception($"The attached tool is not a {toolType} tool and this model series cannot change tools.");
                    }
                    break;

                default:
                    // In other series an attached tool is left as it is and null is returned; only
                    // an empty tool holder leads to a retrieval or an error.
                    if (currentTool == null)
                    {
                        if (toolBay?.IsAppropriateToolType(toolType, out _) ?? false)
                        {
                            orchestration = CreateRetrieveToolOrchestration(
                                robot,
                                eventSender,
                                physical,
                                bioStorageBotController,
                                gantryController,
                                imagerController,
                                incubatorController,
                                microscopeController,
                                pipette8ChannelController,
                                toolBay,
                                true).Orchestration;
                        }
                        else
                        {
                            // Lists the bays recorded as holding this tool type, shown one-based.
                            // For example, bays with Number 2 and 4 give "3, 5".
                            IEnumerable<string> bayNumbers = physical.StorageBays
                                .Where(bay => bay.HadToolIdentifier?.Type == toolType)
                                .Select(bay => (bay.Number + 1).ToString());
                            var bayList = string.Join(", ", bayNumbers);
                            var bayWord = "bay";
                            // The plural is used only when more than one bay matches; zero or one
                            // match gives "bay", and with zero matches the bay list is empty.
                            if (bayNumbers.Count() > 1)
                            {
                                bayWord = "bays";
                            }

                            var message = $"No {toolType} tool is available for retrieval. Check storage {bayWord} {bayList}.";
                            EventLog.AddEvent(new BabEvent(message, BabEvent.SeverityLevel.Error));
                            // The logged error and the thrown message share the same text, and the
                            // thrown one adds an instruction to load the tool.
                            throw new Exception(message + " The tool must be loaded before continuing.");
                        }
                    }
                    break;
            }

            // This can be null, and the out toolBay is set either way.
            return orchestration;
        }
        #endregion
    }
}
