/*
 * Reads the robot's current six-axis position and tests it against the cage, the storage bay, the
 * vision tip detector, the light tower, the media, wash and waste stations, and three controllers.
 * If any of these tests matches, it refuses to move. Otherwise it asks the robot to move to
 * safety, then records the new position and whether a tool is held. A refusal logs the position,
 * sends an Anomaly event, sets Faulted and returns without raising the orchestration exception. A
 * thrown exception also sets Faulted and is logged and sent, and it is additionally passed to
 * FireOnExceptionThrown.
 */
namespace BioAssemblyBot.Core.Orchestration.Movement
{
    using System;
    using System.Linq;


    /// <summary>
    /// Encapsulates the robot movement to safety forward orchestration step.
    /// </summary>
    public sealed class MoveHomeOrchestration : Orchestration.Components.Orchestration
    {
        #region Private Fields

        private readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(MoveHomeOrchestration));
        private readonly IEventSender eventSender;
        private readonly Physical.IPhysicalProvider physicalProvider;
        /// <summary>
        /// The three controllers may be null: Execute queries each one through a null-conditional
        /// call, so a null controller never blocks the move.
        /// </summary>
        private readonly BioStorageBotController.IBioStorageBotController bsbController;
        private readonly GantryController.IGantryController gantryController;
        private readonly ImagerController.IImagerController imagerController;

        #endregion

        #region Public Properties

        /// <summary>
        /// Written only after MoveToSafety succeeds, so it stays null until one Execute has
        /// completed without refusal or exception.
        /// </summary>
        private CALBETOR.Core.Geometry.SixAxisPoint robotPosition;
        /// <summary>
        /// Gets the robot position.
        /// </summary>
        /// <value>
        /// The robot position.
        /// </value>
        public CALBETOR.Core.Geometry.SixAxisPoint RobotPosition { get => robotPosition; private set => robotPosition = value; }
        /// <summary>
        /// Refreshed from physicalProvider.Robot.HasTool(false) only after a successful move;
        /// otherwise it keeps its previous value, false at first.
        /// </summary>
        private bool hasTool = false;

        public bool HasTool { get => hasTool; private set => hasTool = value; }

        /// <summary>
        /// Combines only the cage, storage bay and vision-tip flags. Before any Execute, every flag
        /// is false, so this reports true. It ignores the stage, light tower, stations and
        /// controllers, so it can disagree with Execute: a point inside the stage but outside the
        /// cage reads as restricted here, yet Execute does not refuse on that test.
        /// </summary>
        public bool IsInRestrictedArea => (!IsInCageArea || this.IsInStorageBayArea || this.IsInVisionTipDetectArea);

        /// <summary>
        /// This area flag and the ones below are written only by Execute, from the position
        /// snapshot it takes.
        /// </summary>
        private bool isInStorageBayArea = false;
        public bool IsInStorageBayArea { get => isInStorageBayArea; private set => isInStorageBayArea = value; }

        private bool isInCageArea = false;
        public bool IsInCageArea { get => isInCageArea; private set => isInCageArea = value; }

        private bool isInVisionTipDetectArea = false;
        public bool IsInVisionTipDetectArea { get => isInVisionTipDetectArea; private set => isInVisionTipDetectArea = value; }

        private bool isInStageArea = false;
        public bool IsInStageArea { get => isInStageArea; private set => isInStageArea = value; }

        private bool isInLightTower = false;
        public bool IsInLightTower { get => isInLightTower; private set => isInLightTower = value; }

        private bool isInMediaStation = false;
        public bool IsInMediaStation { get => isInMediaStation; private set => isInMediaStation = value; }

        private bool isInWashStation = false;
        public bool IsInWashStation { get => isInWashStation; private set => isInWashStation = value; }

        private bool isInWasteStation = false;
        public bool IsInWasteStation { get => isInWasteStation; private set => isInWasteStation = value; }

        private readonly BioAssemblyBot.Core.Provider.IRobotProvider robot;

        /// <summary>
        /// Holds the constructor's pointToPointAllowed value; it is passed as the first argument to
        /// MoveToSafety.
        /// </summary>
        private readonly bool rotateGripperIfNeeded;

        /// <summary>
        /// Holds the constructor's zMovementAlwaysFirst value; it is passed as the second argument
        /// to MoveToSafety.
        /// </summary>
        private readonly bool specialConfigurationNeedsLabwarePickup;

        #endregion

        #region Constructors

        /// <summary>
        /// The two flags are handed to the robot's MoveToSafety in this order (point-to-point
        /// allowed, Z movement always first).
        /// </summary>
        public MoveHomeOrchestration(BioAssemblyBot.Core.Provider.IRobotProvider robot, IEventSender eventSender, Physical.IPhysicalProvider physicalProvider,
            BioStorageBotController.IBioStorageBotController bsbController, GantryController.IGantryController gantryController,
            ImagerController.IImagerController imagerController, bool pointToPointAllowed = true, bool zMovementAlwaysFirst = true)
            : base(nameof(MoveHomeOrchestration))
        {
            this.robot = robot;
            this.eventSender = eventSender;
            this.physicalProvider = physicalProvider;
            this.bsbController = bsbController;
            this.gantryController = gantryController;
            this.imagerController = imagerController;
            rotateGripperIfNeeded = pointToPointAllowed;
            specialConfigurationNeedsLabwarePickup = zMovementAlwaysFirst;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Executes this orchestration.
        /// </summary>
        public override void Execute()
        {
            // Executing is set before any robot query, so observers see it even if a refusal
            // follows right away.
            Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Executing;

            try
            {
                // The position is read once, and every area test below uses this same snapshot.
                var pos = new CALBETOR.Core.Geometry.SixAxisPoint( robot.GetFullPosition(1));

                this.IsInStorageBayArea = physicalProvider.Cage.IsInsideStorageBayEngagementBoundaries(pos.XYZ);
                // When the detector or light tower is absent, its flag is not reassigned and keeps
                // the value from the previous Execute, which is false the first time.
                if (physicalProvider.VisionTipDetector != null)
                {
                    this.IsInVisionTipDetectArea = physicalProvider.VisionTipDetector.IsInsideBoundaries(pos.XYZ);
                }
                if (physicalProvider.LightTower != null)
                {
                    this.IsInLightTower = physicalProvider.LightTower.Contains(pos.XYZ);
                }

                // Any returns false for an empty station collection, so a machine with no stations
                // of a kind never refuses for that kind.
                this.IsInMediaStation = physicalProvider.MediaStations.Any(s => s.Contains(pos.XYZ));
                this.IsInWashStation = physicalProvider.WashStations.Any(s => s.Contains(pos.XYZ));
                this.IsInWasteStation = physicalProvider.WasteStations.Any(s => s.Contains(pos.XYZ));

                // The cage and stage flags feed only the combined outside-area test further down.
                this.IsInCageArea = physicalProvider.Cage.IsInsideCageBoundaries(pos.XYZ);
                this.IsInStageArea = physicalProvider.Cage.IsInsideStageBoundaries2D(pos.XYZ);

                // The tests run in a fixed order and the first match wins. For example, a position
                // inside both the storage bay and the light tower is reported only as StorageBay.
                // Each refusal branch follows the same steps: it logs the raw X, Y, Z for
                // diagnosis, swaps in a user-facing message without coordinates, sets Faulted,
                // sends that message as an Anomaly and returns.
                if (IsInStorageBayArea) //StorageBayArea
                {
                    string message = $"Position X,Y,Z[{Environment.NewLine}{pos.XYZ.X}, {pos.XYZ.Y}, {pos.XYZ.Z}]{Environment.NewLine} is hithin a restricted area - StorageBay";
                    this.log.Info(message);

                    message = "Robot cannot move to safety inside cage." + Environment.NewLine
                        + "Current position is within the StorageBay working area." + Environment.NewLine + Environment.NewLine + "Please contact service.";
                    // Status is set to Faulted before the event is sent, so an event handler
                    // already sees the fault.
                    Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Faulted;

                    eventSender.SendEvent(message, BabEvent.SeverityLevel.Anomaly);
                    return;

                }


                else if (IsInVisionTipDetectArea) //VisionTipDetectArea
                {
                    string message = $"Position X,Y,Z[{Environment.NewLine}{pos.XYZ.X}, {pos.XYZ.Y}, {pos.XYZ.Z}]{Environment.NewLine} is within a restricted area - VisionTipDetector.";
                    this.log.Info(message);

                    message = "Robot cannot move to safety inside cage." + Environment.NewLine
                        + "Current position is within the VisionTipDetector area." + Environment.NewLine + Environment.NewLine + "Please contact service.";
                    Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Faulted;

                    eventSender.SendEvent(message, BabEvent.SeverityLevel.Anomaly);
                    return;

                }

                else if (!IsInCageArea && !IsInStageArea)
                {
                    string message = $"Position X,Y,Z[{Environment.NewLine}{pos.XYZ.X}, {pos.XYZ.Y}, {pos.XYZ.Z}]{Environment.NewLine}{Environment.NewLine} is hithin a restricted area";
                    this.log.Info(message);

                    message = "Robot cannot move to safety inside cage." + Environment.NewLine
                        + "Current position is outside the cage in a restricted area." + Environment.NewLine + Environment.NewLine + "Please contact service.";
                    Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Faulted;

                    eventSender.SendEvent(message, BabEvent.SeverityLevel.Anomaly);
                    return;

                }
                // NEW LIGHT TOWER RESTRICTED WORKSPACE
                else if (IsInLightTower) //LighTower
                {
                    string message = "Robot cannot move to safety inside cage." + Environment.NewLine
                        + $"Position X,Y,Z[{pos.XYZ.X}, {pos.XYZ.Y}, {pos.XYZ.Z}]{Environment.NewLine}{Environment.NewLine} is inside the LightTower." + "Please contact service.";

                    this.log.Info(message);

                    message = "Robot cannot move to safety inside cage." + Environment.NewLine
                        + "Current position is within the LightTower area." + Environment.NewLine + Environment.NewLine + "Please contact service.";
                    Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Faulted;

                    eventSender.SendEvent(message, BabEvent.SeverityLevel.Anomaly);
                    return;
                }

                // MediaStation
                else if (IsInMediaStation)
                {
                    // A position inside any one of the media stations is enough to refuse.
                    string message = $"Position X,Y,Z[{Environment.NewLine}{pos.XYZ.X}, {pos.XYZ.Y}, {pos.XYZ.Z}]{Environment.NewLine} is hithin a restricted area - MediaStations";
                    this.log.Info(message);

                    message = "Robot cannot move to safety inside cage." + Environment.NewLine
                        + "Current position is within the MediaStations area." + Environment.NewLine + Environment.NewLine + "Please contact service.";
                    Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Faulted;

                    eventSender.SendEvent(message, BabEvent.SeverityLevel.Anomaly);
                    return;
                }

                // WashStation
                else if (IsInWashStation)
                {
                    string message = $"Position X,Y,Z[{Environment.NewLine}{pos.XYZ.X}, {pos.XYZ.Y}, {pos.XYZ.Z}]{Environment.NewLine} is hithin a restricted area - WashStations";
                    this.log.Info(message);

                    message = "Robot cannot move to safety inside cage." + Environment.NewLine
                        + "Current position is within the WashStations area." + Environment.NewLine + Environment.NewLine + "Please contact service.";
                    Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Faulted;

                    eventSender.SendEvent(message, BabEvent.SeverityLevel.Anomaly);
                    return;
                }

                // WasteStation
                else if (IsInWasteStation)
                {
                    string message = $"Position X,Y,Z[{Environment.NewLine}{pos.XYZ.X}, {pos.XYZ.Y}, {pos.XYZ.Z}]{Environment.NewLine} is hithin a restricted area - WasteStations";
                    this.log.Info(message);

                    message = "Robot cannot move to safety inside cage." + Environment.NewLine
                        + "Current position is within the WasteStations area." + Environment.NewLine + Environment.NewLine + "Please contact service.";
                    Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Faulted;

                    eventSender.SendEvent(message, BabEvent.SeverityLevel.Anomaly);
                    return;
                }

                // BSBController
                else if (bsbController?.ShouldStopMoveToHome() == true)
                {
                    string message = $"Position X,Y,Z[{Environment.NewLine}{pos.XYZ.X}, {pos.XYZ.Y}, {pos.XYZ.Z}]{Environment.NewLine} is hithin a restricted area - BSBController";
                    this.log.Info(message);

                    message = "Robot cannot move to safety inside cage." + Environment.NewLine
                        + "Current position is within the BSBController area." + Environment.NewLine + Environment.NewLine + "Please contact service.";
                    Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Faulted;

                    eventSender.SendEvent(message, BabEvent.SeverityLevel.Anomaly);
                    return;
                }

                // GantryController
                else if (gantryController?.ShouldStopMoveToHome() == true)
                {
                    string message = $"Position X,Y,Z[{Environment.NewLine}{pos.XYZ.X}, {pos.XYZ.Y}, {pos.XYZ.Z}]{Environment.NewLine} is hithin a restricted area - GantryController";
                    this.log.Info(message);

                    message = "Robot cannot move to safety inside cage." + Environment.NewLine
                        + "Current position is within the GantryController area." + Environment.NewLine + Environment.NewLine + "Please contact service.";
                    Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Faulted;

                    eventSender.SendEvent(message, BabEvent.SeverityLevel.Anomaly);
                    return;
                }

                // ImagerController
                else if (imagerController?.ShouldStopMoveToHome() == true)
                {
                    string message = $"Position X,Y,Z[{Environment.NewLine}{pos.XYZ.X}, {pos.XYZ.Y}, {pos.XYZ.Z}]{Environment.NewLine} is hithin a restricted area - ImagerController";
                    this.log.Info(message);

                    message = "Robot cannot move to safety inside cage." + Environment.NewLine
                        + "Current position is within the ImagerController area." + Environment.NewLine + Environment.NewLine + "Please contact service.";
                    Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Faulted;

                    eventSender.SendEvent(message, BabEvent.SeverityLevel.Anomaly);
                    return;
                }

                // Reached only when no test matched, so the robot is allowed to move.
                log.Info(Localize(-73336133));

                // The step description is cleared only after MoveToSafety succeeds; on the
                // exception path it is left set here.
                robot.StepDescription = Localize(-73336106);
                // A false return becomes a RobotException, which the catch below turns into
                // Faulted plus the orchestration exception.
                if (!robot.MoveToSafety(this.rotateGripperIfNeeded, this.specialConfigurationNeedsLabwarePickup))
                {
                    throw new RobotException(Localize(-73336347));
                }
                robot.StepDescription = string.Empty;

                log.Info(Localize(-73336076));
                // The position is re-read after the move, so RobotPosition reflects where the
                // robot ended up, not the start snapshot.
                this.RobotPosition = new CALBETOR.Core.Geometry.SixAxisPoint(robot.GetFullPosition(1));
                this.HasTool = physicalProvider.Robot.HasTool(false);

                // Finished is set only on this path; each refusal branch returns earlier with
                // Faulted.
                Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Finished;
            }
            catch (Exception ex)
            {
                // Exceptions, unlike refusals, also reach FireOnExceptionThrown, with the
                // exception's message appended to the localized text.
                Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Faulted;
                log.Error(Localize(-73336025), ex);
                eventSender.SendEvent(Localize(-73336203), BabEvent.SeverityLevel.Anomaly);
                FireOnExceptionThrown(new BioAssemblyBot.Core.Orchestration.Components.OrchestrationException(this, Localize(-73336368) + ex.Message));
            }
        }

        #endregion
    }
}
