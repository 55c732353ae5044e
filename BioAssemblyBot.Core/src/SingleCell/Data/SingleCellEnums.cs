namespace Calbetor.Data.SingleCell.ToolPath
{
    /// <summary>
    /// What the robot does at a way point of a single-cell protocol.
    /// </summary>
    public enum SingleCellAction
    {
        None,
        InitializeDispenser,
        CheckDispenserReady,
        AspirateFromMediaStation,
        DispenseEvents,
        DispenseForDuration,
        DispenseSingleEventInNextWellIndex,
        FollowPath,
        MoveToPosition,
        MoveToSafetyHeight,
        StopAndWait,
        MakeClogBurstPath,
        AddTipsToTipStation,
        RemoveTipsFromTipStation,
        PickUpTipFromTipStation,
        PickUpTipExtensionFromTipStation,
        PlaceTipExtensionInWasteStationFork,
        WashTipExtensionWithWashingStation,
        MoveToStageCameraAndAutofocus,
        RunCameraExposureAutobalance,
        MoveStageCameraExposureSlider,
        RunCellDispenseCalibration,
    }

    /// <summary>
    /// How the tool is moved in the wash station.
    /// </summary>
    public enum SingleCellToolWashSequenceType
    {
        DipShake,
        SlowMotion,
    }

    /// <summary>
    /// The order in which the wells of a microplate are visited.
    /// </summary>
    public enum SingleCellMicroplateWellTraversalPathType
    {
        Default,
        SerpentineRow,
        Traveling,
    }
}

namespace Calbetor.Data.SingleCell
{
    using System;

    /// <summary>
    /// The final state of a well after a single-cell workflow.
    /// </summary>
    public enum SingleCellDispenseFinalState
    {
        Good,
        Bad,
    }

    /// <summary>
    /// The outcome of the single-cell workflow at one well.
    /// </summary>
    public sealed class SingleCellWellWorkflowExecutionResult
    {
        public SingleCellDispenseFinalState DispenseState { get; private set; }
        public Guid WellUuid { get; private set; }
        public int WellRow { get; private set; }
        public int WellColumn { get; private set; }
        public string WellName { get; private set; }

        public static SingleCellWellWorkflowExecutionResult WithSuppliedDispenseState(
            SingleCellDispenseFinalState state, Guid wellUuid, int wellRow, int wellColumn, string wellName)
        {
            return new SingleCellWellWorkflowExecutionResult
            {
                DispenseState = state,
                WellUuid = wellUuid,
                WellRow = wellRow,
                WellColumn = wellColumn,
                WellName = wellName,
            };
        }
    }
}

namespace Calbetor.Data.SingleCell.ToolPath
{
    /// <summary>
    /// What a readiness check of the single-cell tool and stage found.
    /// </summary>
    public sealed class SingleCellReadinessStatus
    {
        public SingleCellReadinessStatus(bool? hardwareStatusRetrieved, bool dispenseHeadFunctional, bool ttpVentusFunctional,
            bool? cameraSettledAndUpdated, bool? fineFocusOk, bool lowerLeftIdNeedsInitialization)
        {
            HardwareStatusRetrieved = hardwareStatusRetrieved;
            DispenseHeadFunctional = dispenseHeadFunctional;
            TTPVentusFunctional = ttpVentusFunctional;
            CameraSettledAndUpdated = cameraSettledAndUpdated;
            FineFocusOk = fineFocusOk;
            LowerLeftIdNeedsInitialization = lowerLeftIdNeedsInitialization;
        }

        public bool? HardwareStatusRetrieved { get; }
        public bool DispenseHeadFunctional { get; }
        public bool TTPVentusFunctional { get; }
        public bool? CameraSettledAndUpdated { get; }
        public bool? FineFocusOk { get; }
        public bool LowerLeftIdNeedsInitialization { get; }
    }
}
