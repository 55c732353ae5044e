/*
 * Plain named texts and names, grouped in static classes by topic, with one constant per key.
 * Values holding {0} are format strings that need one argument, and values ending in a space or ":
 * " expect more text appended after them. Because the members are const, callers take their values
 * in at build time.
 */
namespace BioAssemblyBot.Core.Orchestration
{
    // The named texts the orchestrations and their factory use, one plain text per key used.

    internal static class StringTableBAB
    {
        /// <summary>
        /// Ends with ": " so the move's details can follow it.
        /// </summary>
        internal const string RelativeMove = "Relative move: ";
        internal const string RelativeMoveFail = "The relative move failed.";
        /// <summary>
        /// Used when the move is not made at all; the next text covers a move that was made but
        /// ended outside the bounds.
        /// </summary>
        internal const string RelativeMoveNoMoveValue = "The relative move was not made: it would leave the allowed area.";
        internal const string RelativeMoveOutOfBounds = "The relative move ended outside the working bounds.";
        /// <summary>
        /// Holds a preset name rather than a sentence, unlike the texts around it.
        /// </summary>
        internal const string TightPresetID = "Tight";
    }

    internal static class EventIds
    {
        internal const string SetStorageBayPositionFailed = "Setting the storage bay position failed.";
    }

    internal static class Orchestrations
    {
        internal const string RetrieveTool = "Retrieve Tool";
    }

    internal static class BioAssemblyBotResources
    {
        internal const string ScanArea_TaskName = "Show Scan Area";
        internal const string MeasureTool = "Measure Tool";
        /// <summary>
        /// {0} takes the stage's name.
        /// </summary>
        internal const string InvalidZeroStageErrorMessage = "The stage {0} has no valid height (zero).";
        internal const string CalibrationSetStageHeight = "Set Stage Height Calibration";
    }

    internal static class Errors
    {
        /// <summary>
        /// Each rollback prefix ends with ": " so the failure's details can be appended.
        /// </summary>
        internal static class Rollback
        {
            internal const string MoveToStorageBay = "Rollback of the move to the storage bay failed: ";
            internal const string ReturnTool = "Rollback of the tool return failed: ";
            internal const string MoveAboveOutside = "Rollback of the move above and outside the storage bay failed: ";
        }
    }

    internal static class Constants
    {
        /// <summary>
        /// Readable names for the rollback steps of the storage bay and tool moves, in the 200
        /// ClickWell and 500 layouts.
        /// </summary>
        internal const string methodMoveAboveOutsideStorageBay200ClickWellRollback = "Move above outside storage bay (200 ClickWell) rollback";
        internal const string methodMoveAboveOutsideStorageBay500Rollback = "Move above outside storage bay (500) rollback";
        internal const string methodMoveToStorageBay200ClickWellRollback = "Move to storage bay (200 ClickWell) rollback";
        internal const string methodPickUpToolClickWell200Rollback = "Pick up tool (200 ClickWell) rollback";
        internal const string methodMoveAwayStorageBay200ClickWellRollback = "Move away from storage bay (200 ClickWell) rollback";

        internal static class PrimaryWorkingArea
        {
            internal static class SoftwareConstants
            {
                /// <summary>
                /// A const can only be set from another constant, so StageV2.DefaultName must be a
                /// const, and changing it changes this value at the next build.
                /// </summary>
                internal static class StageNames
                {
                    /// <summary>The name the primary stage carries (StageV2.DefaultName).</summary>
                    internal const string PrimaryStageCanonicalIdentifier = BioAssemblyBot.Core.Calibration.PhysicalObject.StageV2.DefaultName;
                }
            }
        }
    }

    internal static class Validation
    {
        /// <summary>
        /// The two robot texts differ: this one names the robot provider, the next names the robot.
        /// </summary>
        internal const string RobotCanNotBeNull = "The robot provider must be set.";
        internal const string RobotCantBeNull = "The robot must be set.";
        internal const string PhysicalProviderCanNotBeNull = "The physical provider must be set.";
        internal const string StorageBaysCanNotBeNull = "The storage bays must be set.";
        internal const string StorageBayNeedsToBeValid = "The storage bay must be one of the physical provider's storage bays.";
        /// <summary>
        /// Used when a bay has the same id as a physical provider's bay but does not match it.
        /// </summary>
        internal const string StorageBayInPhysicalProviderAndOrchestrationMustMatch = "The storage bay must match the physical provider's storage bay of the same id.";
        internal const string StorageBayArrivalPositionCantBeNull = "The storage bay position must be set.";
        internal const string RobotsFlipCantBeNull = "The robot's flip settings must be set.";
        internal const string RobotsFlipArmCantBeNull = "The robot's flip arm settings must be set.";
        /// <summary>
        /// {0} takes the arm given; only Lefty and Righty are named as allowed.
        /// </summary>
        internal const string ArmTypeSelectionError = "The arm {0} is not supported here; use Lefty or Righty.";
    }

    internal static class Commands
    {
        internal static class Optics
        {
            /// <summary>
            /// States the requirement, that the beam break sensor is installed, not the failure.
            /// </summary>
            internal const string BeamBreakSettingNotSupported = "The beam break sensor must be installed.";
        }

        internal static class Robot
        {
            /// <summary>
            /// Each text here states the condition that must hold before the command runs.
            /// </summary>
            internal const string ToolExistsValidate = "A tool must be on the robot.";
            internal const string ToolPipetteExistsValidate = "A pipette tool must be on the robot.";
            internal const string ToolPipetteIsPipetteToolValidate = "The robot's tool must be a pipette tool.";
            internal const string ToolPipetteIsDropToolValidate = "The robot's pipette tool must be a drop tool.";
            internal const string GripperIsCurrentToolInverseValidate = "The gripper must not be the robot's current tool.";
            internal const string GripperIsNotInstalledValidate = "The gripper must not be installed.";
            internal const string StorageBayError = "Storage bay error.";
            /// <summary>
            /// {0} takes the arm, as in MoveAboveOutside below.
            /// </summary>
            internal const string RetrieveToolRollbackError = "Retrieve tool rollback for arm {0}.";
            internal const string MoveAboveOutside = "Move above and outside the storage bay with arm {0}.";
            internal const string MoveToSafetyStackedFlip200 = "Move to safety through the stacked flip (200).";
            /// <summary>
            /// These end with a space so the storage bay's name or number can be appended.
            /// </summary>
            internal const string MoveRetrieveAbove = "Moving above to retrieve from storage bay ";
            internal const string ReturnAbove = "Moving above to return to storage bay ";
            internal const string PickUp = "Picking up the tool from storage bay ";
        }
    }

    internal static class Compartment
    {
        /// <summary>The name of the small chamber's gantry.</summary>
        internal const string Small = "Small";
    }
}
