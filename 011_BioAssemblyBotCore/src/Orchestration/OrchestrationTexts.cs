namespace BioAssemblyBot.Core.Orchestration
{
    // The named texts the orchestrations and their factory use, one plain text per key used.

    internal static class StringTableBAB
    {
        internal const string RelativeMove = "Relative move: ";
        internal const string RelativeMoveFail = "The relative move failed.";
        internal const string RelativeMoveNoMoveValue = "The relative move was not made: it would leave the allowed area.";
        internal const string RelativeMoveOutOfBounds = "The relative move ended outside the working bounds.";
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
        internal const string InvalidZeroStageErrorMessage = "The stage {0} has no valid height (zero).";
        internal const string CalibrationSetStageHeight = "Set Stage Height Calibration";
    }

    internal static class Errors
    {
        internal static class Rollback
        {
            internal const string MoveToStorageBay = "Rollback of the move to the storage bay failed: ";
            internal const string ReturnTool = "Rollback of the tool return failed: ";
            internal const string MoveAboveOutside = "Rollback of the move above and outside the storage bay failed: ";
        }
    }

    internal static class Constants
    {
        internal const string methodMoveAboveOutsideStorageBay200ClickWellRollback = "Move above outside storage bay (200 ClickWell) rollback";
        internal const string methodMoveAboveOutsideStorageBay500Rollback = "Move above outside storage bay (500) rollback";
        internal const string methodMoveToStorageBay200ClickWellRollback = "Move to storage bay (200 ClickWell) rollback";
        internal const string methodPickUpToolClickWell200Rollback = "Pick up tool (200 ClickWell) rollback";
        internal const string methodMoveAwayStorageBay200ClickWellRollback = "Move away from storage bay (200 ClickWell) rollback";

        internal static class PrimaryWorkingArea
        {
            internal static class SoftwareConstants
            {
                internal static class StageNames
                {
                    /// <summary>The name the primary stage carries (StageV2.DefaultName).</summary>
                    internal const string PrimaryStageCanonicalIdentifier = BioAssemblyBot.Core.Calibration.PhysicalObject.StageV2.DefaultName;
                }
            }
        }
    }
}
