/*
 * Builds the robot's tool-return sequence for each supported machine series and wraps it in an
 * OrchestratalToken. Steps are chained with Then, given rollbacks with WhenRolledBack, and joined
 * with Add where a step must be kept in a variable to hang more on it. The token is always rooted
 * at a ReturnToolInitialCheckOrchestration. Every supported series ends with a move home that
 * forces the gripper open, followed by a peak-torque read labelled with the bay number. The other
 * factory methods wrap one motion step in a token, and the displacement calibration runs tool
 * retrieval, calibration and this tool return as siblings under a finalize block.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.ComputerVision;
using BioAssemblyBot.Core.BioStorageBotController;
using BioAssemblyBot.Core.GantryController;
using BioAssemblyBot.Core.ImagerController;
using BioAssemblyBot.Core.IncubatorController;
using BioAssemblyBot.Core.MicroscopeController;
using BioAssemblyBot.Core.LightController;
using BioAssemblyBot.Core.Orchestration.Calibration;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.General;
using BioAssemblyBot.Core.Orchestration.Interfaces;
using BioAssemblyBot.Core.Orchestration.Movement;
using BioAssemblyBot.Core.Orchestration.Movement._200;
using BioAssemblyBot.Core.Orchestration.Movement._200Clickwell;
using BioAssemblyBot.Core.Orchestration.Movement._400;
using BioAssemblyBot.Core.Orchestration.Movement.TorqueMeasurement;
using BioAssemblyBot.Core.Orchestration.StorageBays;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.Dispenser;
using BioAssemblyBot.Core.Pipette;
using BioAssemblyBot.Core.Provider;
using Calbetor.Hardware.MotorController;
using System;

namespace BioAssemblyBot.Core.Orchestration
{
    public sealed partial class OrchestrationFactory
    {
        //  ************************************* Tool Manipulation ************************************* 

        public static OrchestratalToken CreateReturnToolOrchestration(IRobotProvider robot,
            IEventSender eventSender,
            IPhysicalProvider physicalProvider,
            IBioStorageBotController bioStorageBotController,
            IGantryController gantryController,
            IImagerController imagerController,
            IIncubatorController incubatorController,
            IMicroscopeController microscopeController,
            IPipetteController pipette8ChannelController,
            StorageBay bay,
            bool doFinalMoveToSafetyPosition = true,
            // Named by some callers; what it should change is not known: accepted, no effect.
            bool isAllowingDormancyUpdates = false)
        {
            // The series picks both the step classes and the rollback classes used. Two series
            // throw, as does any value not listed, so an unsupported machine fails while the
            // sequence is being built, before any step exists.
            switch (physicalProvider.ModelSeries)
            {
                // On Series200, the route to the bay depends on where the arm is at build time. It
                // is not decided when the sequence runs, so a token built and then held while the
                // arm moves still follows the route chosen here.
                case ModelSeries.Series200:
                    {
                        // Both branches below set this to the initial-check step, so it is never
                        // null at the return. It becomes the root of the token.
                        IOrchestration initialCheckAndFinalPark = null;
                        // Stays null unless the arm starts left of the tip detector's left
                        // exterior X. Later code tests it to choose which chain the bay approach
                        // hangs from.
                        IOrchestration frontCenterSequence = null;
                        // Head of the whole Series200 chain; every later step is reached from it.
                        ReturnToolInitialCheckOrchestration returnToolInitialCheckOrchestration =
                            new ReturnToolInitialCheckOrchestration(robot, eventSender, physicalProvider, bay);

                        // Clearing peak torque here, before any motion, means the read at the end
                        // of the chain only reflects torque from this return.
                        IOrchestration clearPeakTorqueOrchestration = returnToolInitialCheckOrchestration
                            .Then(new ClearPeakTorqueMeasurementOrchestration(robot, eventSender));

                        //move to front center each arm (middle just moves arms to front center)
                        if (robot.Position.X < physicalProvider.VisionTipDetector.LeftExteriorX)
                        {
                            // Taken only when robot X is below LeftExteriorX. For example, with
                            // LeftExteriorX 100 and X 80 the arm first moves home with the X axis
                            // retracted, then to front center; with X 120 this block is skipped.
                            // Its rollback is another move home, with keepStorageBayCarrierOpen at
                            // default, which for a bool is false.
                            IOrchestration frontCenterOrchestration = clearPeakTorqueOrchestration
                                .Then(CreateMoveHomeOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, incubatorController, microscopeController, pipette8ChannelController, forceCloseGripper: false, forceOpenGripper: false, keepStorageBayCarrierOpen: default, forceRetractXAxis: true, doFinalMoveToSafetyPosition: true).Orchestration)
                                .Then(new MoveFrontCenter200Orchestration(robot, physicalProvider))
                                .WhenRolledBack(CreateMoveHomeOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, incubatorController, microscopeController, pipette8ChannelController, forceCloseGripper: false, forceOpenGripper: false, keepStorageBayCarrierOpen: default, forceRetractXAxis: true, doFinalMoveToSafetyPosition: true).Orchestration);

                            // Same step as in the other branch, so the token root does not depend
                            // on which path was taken.
                            initialCheckAndFinalPark = returnToolInitialCheckOrchestration;
                            frontCenterSequence = frontCenterOrchestration;
                        }

                        // Holds the chain up to the step outside the bay's right side, whichever
                        // branch built it.
                        IOrchestration moveOutsideBayRightSideOrchestration;
                        // After a front-center move, the rollback keeps the storage bay carrier
                        // open. In the other branch the rollback passes false.
                        if (frontCenterSequence != null)
                        {
                            moveOutsideBayRightSideOrchestration = frontCenterSequence
                                .Then(new MoveOutsideBayRightSide200Orchestration(robot, physicalProvider, bay))
                                .WhenRolledBack(CreateMoveHomeOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, incubatorController, microscopeController, pipette8ChannelController, forceCloseGripper: false, forceOpenGripper: false, keepStorageBayCarrierOpen: true, forceRetractXAxis: true, doFinalMoveToSafetyPosition: true).Orchestration);
                        }
                        else
                        {
                            // Here the step hangs straight off the initial check, not off the
                            // peak-torque clear. Its rollback is attached to the
                            // MoveOutsideBayRightSide200 step itself, before Then, not to the
                            // chained result.
                            moveOutsideBayRightSideOrchestration = returnToolInitialCheckOrchestration
                                .Then(new MoveOutsideBayRightSide200Orchestration(robot, physicalProvider, bay)
                                    .WhenRolledBack(CreateMoveHomeOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, incubatorController, microscopeController, pipette8ChannelController, forceCloseGripper: false, forceOpenGripper: false, keepStorageBayCarrierOpen: false, forceRetractXAxis: true, doFinalMoveToSafetyPosition: true).Orchestration));
                            // Set again here because this branch is the only place it is assigned
                            // when the front-center path was skipped.
                            initialCheckAndFinalPark = returnToolInitialCheckOrchestration;
                        }

                        /*
                         * while exiting position/dropping around the bay position
                         * 
                         */
                        IOrchestration moveOutsideBayRightSideAndDropOrchestration = moveOutsideBayRightSideOrchestration
                            .Then(new MoveAboveStorageBayWithToolOrchestration(robot, eventSender, physicalProvider, pipette8ChannelController, bay))
                            .WhenRolledBack(CreateMoveHomeOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, incubatorController, microscopeController, pipette8ChannelController, forceCloseGripper: false, forceOpenGripper: false, keepStorageBayCarrierOpen: default, forceRetractXAxis: true, doFinalMoveToSafetyPosition: true).Orchestration)
                            .Then(new ReturnToolOrchestration(robot, eventSender, physicalProvider, bay))
                            .WhenRolledBack(new ReturnToolRollback200Orchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, bay, RobotPartArm.Lefty))
                            .Then(new DropToolOrchestration(robot, eventSender, physicalProvider, bay))
                            .WhenRolledBack(new DropToolRollback200Orchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, bay))
                            .Then(CreateMoveHomeOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, incubatorController, microscopeController, pipette8ChannelController, forceCloseGripper: false, forceOpenGripper: true, keepStorageBayCarrierOpen: false, forceRetractXAxis: false, doFinalMoveToSafetyPosition: doFinalMoveToSafetyPosition).Orchestration);

                        //read peak torque measurements. 
                        ReadPeakTorqueMeasurementOrchestration readPeakTorqueMeasurementOrchestration = new ReadPeakTorqueMeasurementOrchestration(robot, eventSender, string.Format(o.aff(-86280618), bay.Number));
                        // The torque read follows the final move home that is chained above. Its
                        // label is a format string filled with bay.Number, so each reading names
                        // the bay it came from.
                        moveOutsideBayRightSideAndDropOrchestration.Add(readPeakTorqueMeasurementOrchestration);


                        // The initial-check step is wrapped, not the last step, so running the
                        // token starts from the top of the chain.
                        return new Components.OrchestratalToken(new Components.Orchestration(initialCheckAndFinalPark) { Name = o.aff(-86280578) });
                    }
                // The ClickWell return keeps each stage in its own variable and links them with
                // Add, so the next stage can be attached to a known step.
                case ModelSeries.Series200ClickWell:
                    {
                        ReturnToolInitialCheckOrchestration returnToolInitialCheckOrchestration =
                            new ReturnToolInitialCheckOrchestration(robot, eventSender, physicalProvider, bay);

                        IOrchestration clearPeakTorqueOrchestration = returnToolInitialCheckOrchestration
                            .Then(new ClearPeakTorqueMeasurementOrchestration(robot, eventSender));

                        // The move home retracts the X axis and leaves the gripper as it is,
                        // because the tool is still held at this point.
                        IOrchestration moveHomeOrchestration = CreateMoveHomeOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, incubatorController, microscopeController, pipette8ChannelController, forceCloseGripper: false, forceOpenGripper: false, keepStorageBayCarrierOpen: default, forceRetractXAxis: true, doFinalMoveToSafetyPosition: true).Orchestration;
                        // Attaching to the peak-torque clear ensures the move home only runs after
                        // the torque counter is reset.
                        clearPeakTorqueOrchestration.Add(moveHomeOrchestration);

                        // The arm is flipped before approaching the bays, and the whole return
                        // below is done with RobotPartArm.Righty. The final step flips back, so a
                        // run ends with the arm in the same orientation it started from.
                        IOrchestration flipToLeftArmOrchestration = CreateMoveToAndFlipArmOrchestration(robot, eventSender, physicalProvider, RobotPartArm.Lefty).Orchestration;
                        // The flip is attached after the move home, so the arm is at home before
                        // it turns.
                        moveHomeOrchestration.Add(flipToLeftArmOrchestration);

                        // This is the first step after the flip. Its rollback, and each later
                        // rollback in this branch, gets RobotPartArm.Righty plus its own label
                        // string.
                        IOrchestration moveToBaysEscapePointOrchestration = new MoveToBaysEscapePointOrchestration(robot, eventSender, physicalProvider, bay)
                            .WhenRolledBack(new MoveAboveOutsideStorageBay200ClickwellRollbackOrchestration(robot, eventSender, physicalProvider, bay, o.aff(-86281918), RobotPartArm.Righty));
                        flipToLeftArmOrchestration.Add(moveToBaysEscapePointOrchestration);

                        // The escape point is visited twice: once on the way in and again after
                        // the drop. The second visit has no rollback of its own. The closing flip
                        // call passes RobotPartArm.Righty, where the earlier flip passed Lefty.
                        IOrchestration returnToolSequence = moveToBaysEscapePointOrchestration
                            .Then(new GoOutsideStorageBayOrchestration(robot, eventSender, physicalProvider, bay, RobotPartArm.Righty))
                            .WhenRolledBack(new MoveAboveOutsideStorageBay200ClickwellRollbackOrchestration(robot, eventSender, physicalProvider, bay, o.aff(-86281872), RobotPartArm.Righty))
                            .Then(new MoveAboveStorageBayWithToolOrchestration(robot, eventSender, physicalProvider, pipette8ChannelController, bay, RobotPartArm.Righty))
                            .WhenRolledBack(new MoveAboveStorageBay200ClickwellRollbackOrchestration(robot, physicalProvider, bay, o.aff(-86282080), RobotPartArm.Righty))
                            .Then(new ReturnToolOrchestration(robot, eventSender, physicalProvider, bay, RobotPartArm.Righty))
                            .WhenRolledBack(new ReturnTool200ClickwellRollbackOrchestration(robot, physicalProvider, bay, o.aff(-86282008), RobotPartArm.Righty))
                            .Then(new DropToolOrchestration(robot, eventSender, physicalProvider, bay, RobotPartArm.Righty))
                            .WhenRolledBack(new ReturnTool200ClickwellRollbackOrchestration(robot, physicalProvider, bay, o.aff(-86282239), RobotPartArm.Righty))
                            .Then(new MoveToBaysEscapePointOrchestration(robot, eventSender, physicalProvider, bay))
                            .Then(CreateMoveToAndFlipArmOrchestration(robot, eventSender, physicalProvider, RobotPartArm.Righty).Orchestration);

                        // This move home is kept in a variable, rather than chained, so the torque
                        // read can be attached directly to it. It forces the gripper open and
                        // passes the caller's doFinalMoveToSafetyPosition through.
                        IOrchestration finalMoveHomeOrchestration = CreateMoveHomeOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, incubatorController, microscopeController, pipette8ChannelController, forceCloseGripper: false, forceOpenGripper: true, keepStorageBayCarrierOpen: default, forceRetractXAxis: true, doFinalMoveToSafetyPosition: doFinalMoveToSafetyPosition).Orchestration;
                        // Runs only after the closing flip from the chain above, because it is
                        // added to the end of returnToolSequence.
                        returnToolSequence.Add(finalMoveHomeOrchestration);

                        //read peak torque measurements. 
                        ReadPeakTorqueMeasurementOrchestration readPeakTorqueMeasurementOrchestration = new ReadPeakTorqueMeasurementOrchestration(robot, eventSender, string.Format(o.aff(-86280618), bay.Number));
                        // Same bay-labelled read as in the other series. It runs after the final
                        // move home.
                        finalMoveHomeOrchestration.Add(readPeakTorqueMeasurementOrchestration);

                        // The root is the initial check, so a run covers the whole flip, return
                        // and flip sequence.
                        return new Components.OrchestratalToken(new Components.Orchestration(returnToolInitialCheckOrchestration) { Name = o.aff(-86280578) });
                    }
                // No sequence is built for this layout. The exception message includes the series
                // value that was passed in.
                case ModelSeries.SeriesQuaviDexLinkLayoutA:
                    throw new NotSupportedException(string.Format(o.aff(-86280323), physicalProvider.ModelSeries));
                case ModelSeries.SeriesQuaviDexLinkLayoutB:
                    throw new NotImplementedException(o.aff(-86280507));
                // Series400 moves home, then goes outside the bay's right side before the bay
                // approach, with no position test.
                case ModelSeries.Series400:
                    {
                        ReturnToolInitialCheckOrchestration returnToolInitialCheckOrchestration =
                            new ReturnToolInitialCheckOrchestration(robot, eventSender, physicalProvider, bay);



                        // The initial check, the peak-torque clear and a move home with the X axis
                        // retracted are chained in that order. The result is kept so the
                        // right-side move can be added to it.
                        IOrchestration initialMoveHomeOrchestration =
                        returnToolInitialCheckOrchestration
                            .Then(new ClearPeakTorqueMeasurementOrchestration(robot, eventSender))
                            .Then(CreateMoveHomeOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, incubatorController, microscopeController, pipette8ChannelController, forceCloseGripper: false, forceOpenGripper: false, keepStorageBayCarrierOpen: default, forceRetractXAxis: true, doFinalMoveToSafetyPosition: true).Orchestration);

                        // Kept as a concrete variable so the rest of the return can be chained
                        // from it.
                        MoveOutsideBayRightSide400Orchestration moveOutsideBayRightSide400Orchestration = new MoveOutsideBayRightSide400Orchestration(robot, physicalProvider, bay);
                        initialMoveHomeOrchestration.Add(moveOutsideBayRightSide400Orchestration);

                        // The final move home here keeps the storage bay carrier open and does not
                        // retract the X axis. This differs from the ClickWell and Series500 final
                        // moves, which retract the X axis and leave the carrier flag at default.
                        IOrchestration returnToolSequence = moveOutsideBayRightSide400Orchestration
                                .Then(new GoOutsideStorageBayOrchestration(robot, eventSender, physicalProvider, bay, RobotPartArm.Lefty))
                                .WhenRolledBack(new MoveAboveOutsideStorageBayRollbackOrchestration(robot, physicalProvider, bay, o.aff(-86280811)))
                                .Then(new MoveAboveStorageBayWithToolOrchestration(robot, eventSender, physicalProvider, pipette8ChannelController, bay))
                                .WhenRolledBack(new MoveAboveStorageBayWithToolRollbackOrchestration(robot, eventSender, physicalProvider, bay))
                                .Then(new ReturnToolOrchestration(robot, eventSender, physicalProvider, bay))
                                .WhenRolledBack(new ReturnToolRollbackOrchestration(robot, physicalProvider, bay, o.aff(-86282008)))
                                .Then(new DropToolOrchestration(robot, eventSender, physicalProvider, bay))
                                .WhenRolledBack(new DropToolRollbackOrchestration(robot, physicalProvider, bay, o.aff(-86282239)))
                            .Then(CreateMoveHomeOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, incubatorController, microscopeController, pipette8ChannelController, forceCloseGripper: false, forceOpenGripper: true, keepStorageBayCarrierOpen: true, forceRetractXAxis: false, doFinalMoveToSafetyPosition: doFinalMoveToSafetyPosition).Orchestration);

                        //read peak torque measurements. 
                        ReadPeakTorqueMeasurementOrchestration readPeakTorqueMeasurementOrchestration = new ReadPeakTorqueMeasurementOrchestration(robot, eventSender, string.Format(o.aff(-86280618), bay.Number));
                        // The torque read is added after the final move home, which ends
                        // returnToolSequence.
                        returnToolSequence.Add(readPeakTorqueMeasurementOrchestration);
                        // The root is the initial check, so the token runs the full chain from the
                        // first step.
                        return new Components.OrchestratalToken(new Components.Orchestration(returnToolInitialCheckOrchestration) { Name = o.aff(-86280578) });
                    }
                // Series500 has no right-side or escape-point move. After moving home, the arm
                // goes straight above the bay, and after the drop it moves away from the bay
                // before the final move home.
                case ModelSeries.Series500:
                    {
                        ReturnToolInitialCheckOrchestration returnToolInitialCheckOrchestration =
                            new ReturnToolInitialCheckOrchestration(robot, eventSender, physicalProvider, bay);

                        /*
                         * move to all safe locations
                         * 1. move 
                         * 2. move above storage bay
                         * 3. Return tool to storage bay
                         * 4. drop tool
                         * */
                        IOrchestration sequence = returnToolInitialCheckOrchestration
                             .Then(new ClearPeakTorqueMeasurementOrchestration(robot, eventSender))
                             .Then(CreateMoveHomeOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, incubatorController, microscopeController, pipette8ChannelController, forceCloseGripper: false, forceOpenGripper: false, keepStorageBayCarrierOpen: default, forceRetractXAxis: true, doFinalMoveToSafetyPosition: true).Orchestration)
                             .Then(new MoveAboveStorageBayWithToolOrchestration(robot, eventSender, physicalProvider, pipette8ChannelController, bay))
                             .WhenRolledBack(new MoveAboveStorageBayWithToolRollbackOrchestration(robot, eventSender, physicalProvider, bay))
                             .Then(new ReturnToolOrchestration(robot, eventSender, physicalProvider, bay))
                             .WhenRolledBack(new ReturnToolRollbackOrchestration(robot, physicalProvider, bay, o.aff(-86282008)))
                             .Then(new DropToolOrchestration(robot, eventSender, physicalProvider, bay))
                             .WhenRolledBack(new DropToolRollbackOrchestration(robot, physicalProvider, bay, o.aff(-86282239)))
                             .Then(new MoveAwayStorageBayOrchestration(robot, eventSender, physicalProvider, bay))
                             .WhenRolledBack(new MoveAwayStorageBayRollbackOrchestration(robot, physicalProvider, bay, o.aff(-86280278)))
                             .Then(CreateMoveHomeOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, incubatorController, microscopeController, pipette8ChannelController, forceCloseGripper: false, forceOpenGripper: true, keepStorageBayCarrierOpen: default, forceRetractXAxis: true, doFinalMoveToSafetyPosition: doFinalMoveToSafetyPosition).Orchestration);

                        //read peak torque measurements. 
                        ReadPeakTorqueMeasurementOrchestration readPeakTorqueMeasurementOrchestration = new ReadPeakTorqueMeasurementOrchestration(robot, eventSender, string.Format(o.aff(-86280618), bay.Number));
                        // The torque read follows the final move home that ends the chain.
                        sequence.Add(readPeakTorqueMeasurementOrchestration);


                        // The same name string is used as in the other series.
                        return new Components.OrchestratalToken(new Components.Orchestration(returnToolInitialCheckOrchestration) { Name = o.aff(-86280578) });
                    }
                // Any series value without its own case ends up here, with the value included in
                // the exception message.
                default:
                    throw new NotSupportedException(string.Format(o.aff(-86290889), physicalProvider.ModelSeries));
            }

        }

        //  ************************************* Machine Functions ************************************* 

        /// <summary>
        /// Creates orchestration composite for connecting and disconnecting tools (pipette, xyz stage). 
        /// </summary>
        public static OrchestratalToken CreateConnectToolOrchestration(IRobotProvider robot,
            IEventSender eventSender,
            IPhysicalProvider physicalProvider,
            bool connect)
        {

            // The connect flag is passed through unchanged. The token holds just this one step,
            // with no rollback or finally block.
            OrchestratalToken root = new Components.OrchestratalToken(new EngageConnectionOrchestration(robot, physicalProvider, eventSender, connect));

            return root;
        }

        /// <summary>
        /// Creates orchestration composite for moving the pipette head relative to its current position. 
        /// </summary>
        public static OrchestratalToken CreateRelativeMovementOrchestration(IRobotProvider robot,
            IEventSender eventSender,
            IPhysicalProvider physicalProvider,
            Point3d relativeMovementVector)
        {

            // The vector is an offset and is passed as given. Where the head ends up depends on
            // its position when the step runs, not when the token is built.
            OrchestratalToken root = new Components.OrchestratalToken(new RelativeMoveOrchestration(robot, eventSender, physicalProvider, relativeMovementVector));

            return root;
        }

        /// <summary>
        /// Creates orchestration composite for moving the pipette head to an absolute position the XY system. 
        /// </summary>
        public static OrchestratalToken CreateLinearMovementOrchestration(IRobotProvider robot,
            IEventSender eventSender,
            IPhysicalProvider physicalProvider,
            Point3d targetPosition)
        {

            // The target is an absolute position. Running this token again sends the head to the
            // same place.
            OrchestratalToken root = new Components.OrchestratalToken(new LinearMoveOrchestration(robot, eventSender, targetPosition));

            return root;
        }

        /// <summary>
        /// Creates orchestration composite for rotating individual joints. 
        /// </summary>
        public static OrchestratalToken CreateRotateJointOrchestration(IRobotProvider robot,
            IEventSender eventSender,
            int jointIndex,
            double distance)
        {
            // jointIndex and distance are forwarded without any range check in this method.
            OrchestratalToken root = new Components.OrchestratalToken(new RotateJointOrchestration(robot, eventSender, jointIndex, distance));

            return root;
        }

        /// <summary>
        /// Creates orchestration for applying the X, Y and Z rotation of the tool. 
        /// </summary>
        public static OrchestratalToken CreateRelativeToolRotationOrchestration(IRobotProvider robot,
            IEventSender eventSender,
            double x,
            double y,
            double z)
        {
            // The three rotation values are forwarded as given, in x, y, z order.
            OrchestratalToken root = new Components.OrchestratalToken(new RelativeToolRotationOrchestration(robot, eventSender, x, y, z));

            return root;
        }


        //****************************** Create orchestration ******************************

        /// <summary>
        /// Creates orchestration for running the displacement calibration. 
        /// </summary>
        public static OrchestratalToken CreateDisplacementCalibrationOrchestration(IRobotProvider robot,
            IEventSender eventSender,
            IPhysicalProvider physicalProvider,
            IBioStorageBotController bioStorageBotController,
            IGantryController gantryController,
            IImagerController imagerController,
            IIncubatorController incubatorController,
            IMicroscopeController microscopeController,
            IPipetteController pipette8ChannelController,
            IDispenserProvider dispenserProvider,
            IDisplacementProvider displacementProvider,
            ILightController lightController,
            StorageBay bay)
        {


            // Retrieval is built with homeTransitionNeeded set to true, so it is created with a
            // move-home transition before reaching the bay.
            var retrieveToolOrchestration = CreateRetrieveToolOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, incubatorController, microscopeController, pipette8ChannelController, bay, homeTransitionNeeded: true);

            //calibrate
            IOrchestration calibrate =
               new FindStageAtCenterOrchestration(robot, eventSender, physicalProvider)
               .WhenRolledBack(new DisplacementCalibrationRollbackOrchestration(robot, eventSender));
            // The result of Then is not stored; the calibration chain is reached through
            // calibrate, its head. Both steps use the same rollback type.
            calibrate
               .Then(new DisplacementCalibrationOrchestration(robot, eventSender, physicalProvider, displacementProvider))
               .WhenRolledBack(new DisplacementCalibrationRollbackOrchestration(robot, eventSender));

            //return tool.
            var returnToolOrchestration = CreateReturnToolOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, incubatorController, microscopeController, pipette8ChannelController, bay, true);


            // Nesting through NextSibling fixes the order as retrieve tool, then calibrate, then
            // return tool. Each stage gets its own name. The return token was built with
            // doFinalMoveToSafetyPosition passed positionally as true.
            Components.Orchestration sequence = new Components.Orchestration(retrieveToolOrchestration.Orchestration)
                {
                    Name = o.aff(-86280755),
                    NextSibling = new Components.Orchestration(calibrate)
                    {
                        Name = o.aff(-86280711),
                        NextSibling = new Components.Orchestration(returnToolOrchestration.Orchestration)
                        {
                            Name = o.aff(-86280918),
                        }
                    }
                };

            // The finally block wraps the whole sibling chain, so FinalizeOrchestration is
            // attached outside the retrieve, calibrate and return steps rather than to any one of
            // them.
            IOrchestration root = new Components.Orchestration(sequence)
                .WithFinallyBlock(new FinalizeOrchestration(robot, o.aff(-86280872)));

            // Name is set after construction because root is typed as the IOrchestration returned
            // by WithFinallyBlock.
            root.Name = o.aff(-86281078);

            // The caller receives the outer orchestration. Its finally block and the three named
            // siblings are reached through it.
            OrchestratalToken token = new OrchestratalToken(root);
            return token;
        }

    }
}
