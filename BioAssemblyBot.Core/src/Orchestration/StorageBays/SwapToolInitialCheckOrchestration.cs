/*
 * Checks, without moving the robot, that a tool swap can proceed. The mounted tool must fit an
 * empty, calibrated return bay, and a calibrated retrieve bay must hold a suitable tool. The
 * constructor records null, number, calibration and distinctness requirements for both bays.
 * Execute runs the runtime checks in order for the return bay, prepares the robot for the return
 * step, then runs the same checks for the retrieve bay. A failed check sends an event, sets
 * Faulted and returns without raising an OrchestrationException. Only thrown exceptions reach
 * FireOnExceptionThrown.
 */
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BioAssemblyBot.Core.Orchestration.StorageBays
{
    public sealed class SwapToolInitialCheckOrchestration : PrintStateOrchestration
    {
        private readonly IPhysicalProvider physicalProvider;
        private readonly IEventSender eventSender;

        /// <summary>
        /// Bay that will receive the tool now mounted on the robot. It must be empty.
        /// </summary>
        private readonly StorageBay returnBay;
        /// <summary>
        /// Bay that must already hold the tool to be mounted next.
        /// </summary>
        private readonly StorageBay retrieveBay;

        /// <summary>
        /// Kept alongside the inherited Robot property. Execute uses this field for the return-bay
        /// preparation and Robot for the retrieve-bay preparation.
        /// </summary>
        private readonly Provider.IRobotProvider robot;
        /// <summary>
        /// Logger is registered under the retrieve-check orchestration's type, so entries appear
        /// under that name.
        /// </summary>
        private readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(RetrieveToolInitialCheckOrchestration));

        public SwapToolInitialCheckOrchestration(Provider.IRobotProvider robot, IEventSender eventSender,
            IPhysicalProvider physicalProvider, StorageBay returnBay, StorageBay retrieveBay) : base(robot, "Swap Tool")
        {
            this.eventSender = eventSender;
            this.physicalProvider = physicalProvider;

            this.returnBay = returnBay;
            this.retrieveBay = retrieveBay;

            this.robot = robot;

            // A bay Number of -1 marks an empty bay number, so both bays need Number >= 0. The
            // return and retrieve bays must differ both as objects and by Number.
            List<OrchestrationValidation> requirements = new List<OrchestrationValidation>()
            {
                new OrchestrationValidation(()=> robot != null, nameof(robot)),
                new OrchestrationValidation(()=> eventSender != null, nameof(eventSender)),
                new OrchestrationValidation(()=> physicalProvider != null, nameof(physicalProvider)),
                new OrchestrationValidation(()=> robot.StatusOk, nameof(robot.StatusOk)),
                new OrchestrationValidation(()=> returnBay != null, nameof(returnBay)),
                new OrchestrationValidation(()=> returnBay != null && returnBay.Number >= 0 , $"{nameof(returnBay)}.{nameof(StorageBay.Number)} " +
                    "should not be empty (-1) where a storage bay number value for storing previously used tool is wanted. Given value: " +
                    (returnBay == null ? "null" : returnBay.Number.ToString()) + "."),
                new OrchestrationValidation(()=> retrieveBay != null, nameof(retrieveBay)),
                new OrchestrationValidation(()=> retrieveBay != null && retrieveBay.Number >= 0 , $"{nameof(retrieveBay)}.{nameof(StorageBay.Number)} " +
                    "should not be empty (-1) where an storage bay number value for new to-be-used tool is wanted. Given value: " +
                    (retrieveBay == null ? "null" : retrieveBay.Number.ToString()) + "."),
                new OrchestrationValidation(()=> ReadOnlyCalibration!=null, nameof(ReadOnlyCalibration)),
                new OrchestrationValidation(()=> ReadOnlyCalibration.StorageBays.IsCalibrated, nameof(ReadOnlyCalibration.StorageBays.IsCalibrated)),
                new OrchestrationValidation(()=> physicalProvider.Robot.HasTool(false), $"{nameof(physicalProvider.Robot)} must have tool before " +
                    "storing it in a storage bay to swap tool - i.e. get tool from tip station before calling this orchestration."),
                new OrchestrationValidation(()=> returnBay != null && !returnBay.HasTool(false), $"{nameof(returnBay)} " +
                    (returnBay == null ? "null" : returnBay.Number.ToString()) + " should not " +
                    "have tool already - finish returning all tools to tip stations in experiment before starting new experiment."),
                new OrchestrationValidation(()=> returnBay != retrieveBay, $"{nameof(returnBay)} {returnBay?.Number} should not be the same as {nameof(retrieveBay)} {retrieveBay?.Number}."),
                new OrchestrationValidation(()=> returnBay.Number != retrieveBay.Number, $"{nameof(returnBay)}.Number {returnBay?.Number} should not be the same as {nameof(retrieveBay)}.Number {retrieveBay?.Number}."),
                new OrchestrationValidation(()=> retrieveBay?.Number >= 0, $"{nameof(retrieveBay)}.{nameof(StorageBay.Number)} should not be an empty bay number (-1)."),
                new OrchestrationValidation(()=> physicalProvider.Robot.HasTool(false), $"{nameof(physicalProvider.Robot)}.{nameof(Physical.Robot.HasTool)}"),
            };
            Requirements = requirements.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;

            try
            {
                // An empty robot is reported at Anomaly severity. Every other failed check below
                // uses Error.
                Tool currentlyMounted = physicalProvider.Robot.CurrentTool();
                if (currentlyMounted == null)
                {
                    eventSender.SendEvent("SwapToolInitialCheckOrchestration can not proceed as " +
                        $"there is nothing in {nameof(physicalProvider)}.{nameof(physicalProvider.Robot)}.",
                        BabEvent.SeverityLevel.Anomaly);
                    Status = OrchestratalStatus.Faulted;
                    return;
                }

                // The bay passed in is matched by Number only, so a StorageBay object with the
                // same number as a known bay passes.
                if (!physicalProvider.StorageBays.Any(a => a.Number == returnBay.Number))
                {
                    eventSender.SendEvent($"Return Storage Bay {returnBay.Number + 1} not found.", BabEvent.SeverityLevel.Error);
                    Status = OrchestratalStatus.Faulted;
                    return;
                }

                // Checks the return bay's own calibration. The constructor only checked the
                // calibration of the storage bays as a whole.
                if (!returnBay.IsCalibrated)
                {
                    eventSender.SendEvent("Return bay: " + returnBay.Description + " is not calibrated", BabEvent.SeverityLevel.Error);
                    Status = OrchestratalStatus.Faulted;
                    return;
                }
                // The return bay must be empty to receive the mounted tool. Any stored tool fails
                // the check and its type is named in the event.
                Tool currentTool = returnBay.CurrentTool();
                if (currentTool != null)
                {
                    eventSender.SendEvent($"{returnBay.Description} currently stores a {currentTool.ToolType}", BabEvent.SeverityLevel.Error);
                    Status = OrchestratalStatus.Faulted;
                    return;
                }
                // reason is supplied by IsAppropriateToolType and sent unchanged as the event
                // text.
                if (!returnBay.IsAppropriateToolType(currentlyMounted.ToolType, out string reason))
                {
                    eventSender.SendEvent(reason, BabEvent.SeverityLevel.Error);
                    Status = OrchestratalStatus.Faulted;
                    return;
                }
                // Uses the storage-bay overload. It tests whether the mounted tool, placed at the
                // return bay, would overlap a tool stored in any other bay.
                if(ToolAndBayBoundsChecker.TryGetIntersectingStoredTool(currentlyMounted, returnBay, physicalProvider, out var intersectingBay))
                {
                    var type = intersectingBay.CurrentTool()?.ToolType;
                    eventSender.SendEvent($"{intersectingBay.Description} should not store a {type} as its bounding box intersects with the parameter tool, " +
                        $"{type}. Please ensure the provided returnBay can fit the tools bounding box size.", BabEvent.SeverityLevel.Error);
                    Status = OrchestratalStatus.Faulted;
                    return;
                }

                // These settings are applied before the retrieve-bay checks. A later retrieve
                // failure still leaves PowerHigh, PrintState and the step description changed.
                robot.PrepareToMove();
                robot.PowerHigh = robot.Robot.GetAllowedPowerHighSetting();
                robot.PrintState = PrintStates.Calibration;
                robot.StepDescription = $"Preparing to return tool to Storage Bay {returnBay.Number + 1}";

                // Retrieve Bay

                if (!physicalProvider.StorageBays.Any(a => a.Number == retrieveBay.Number))
                {
                    // As with the return bay, presence is decided by matching Number against the
                    // provider's bays.
                    eventSender.SendEvent($"Tool Storage Bay {retrieveBay.Number + 1} not found.",
                        BabEvent.SeverityLevel.Error);
                    Status = OrchestratalStatus.Faulted;
                    return;
                }

                if (!retrieveBay.IsCalibrated)
                {
                    eventSender.SendEvent("Retrieve bay: " + retrieveBay.Description + " is not calibrated", BabEvent.SeverityLevel.Error);
                    Status = OrchestratalStatus.Faulted;
                    return;
                }

                // The reverse of the return-bay rule: the retrieve bay must be occupied.
                Tool retrievedTool = retrieveBay.CurrentTool();
                if (retrievedTool == null)
                {
                    eventSender.SendEvent("Retrieve bay: " + retrieveBay.Description + " must be occupied by the tool to be swapped out", BabEvent.SeverityLevel.Error);
                    Status = OrchestratalStatus.Faulted;
                    return;
                }
                if(!retrieveBay.IsAppropriateToolType(retrievedTool.ToolType, out string reason2))
                {
                    eventSender.SendEvent(reason2, BabEvent.SeverityLevel.Error);
                    Status = OrchestratalStatus.Faulted;
                    return;
                }
                // The retrieved tool is checked at its own bay against tools stored in every other
                // bay.
                if (ToolAndBayBoundsChecker.TryGetIntersectingStoredTool(retrievedTool, retrieveBay, physicalProvider, out var intersectingBay2))
                {
                    var type = intersectingBay2.CurrentTool()?.ToolType;
                    eventSender.SendEvent($"{intersectingBay2.Description} should not store a {type} as its bounding box intersects with the parameter tool, " +
                        $"{type}. Please ensure the provided retrieveBay can fit the tools bounding box size.", BabEvent.SeverityLevel.Error);
                    Status = OrchestratalStatus.Faulted;
                    return;
                }

                // Uses the inherited Robot property and does not set PowerHigh again. The step
                // description now names the retrieve bay.
                Robot.PrepareToMove();
                Robot.PrintState = PrintStates.Calibration;
                Robot.StepDescription = $"Preparing to retrieve tool from Storage Bay {retrieveBay.Number + 1}";
            }
            catch (Exception e)
            {
                // Only thrown exceptions reach this block. Failed checks above return early after
                // sending an event, without raising an OrchestrationException.
                Status = OrchestratalStatus.Faulted;
                logger.Error($"RetrieveToolFromStorageBay failed because retrieve tool failed, error follows: {e}");
                FireOnExceptionThrown(new OrchestrationException(this, "Failed because retrieve tool failed: " + e.Message));
                return;
            }
            // Reached only when every return-bay and retrieve-bay check has passed.
            Status = OrchestratalStatus.Finished;
        }
    }
}
