using System.ComponentModel;

namespace Calbetor.Data.Pipette
{
    /// <summary>
    /// The pipette tool a way point is carried out with.
    /// </summary>
    public enum PipetteToolType
    {
        [Description("Pipette")]
        AmbientPipette,

        [Description("8-Channel Pipette")]
        AmbientPipette8Channel,
    }

    /// <summary>
    /// What the robot does at a way point of a pipette path.
    /// </summary>
    public enum PipetteAction
    {
        NoAction,
        Move,
        Aspirate,
        Dispense,
        DispenseAndWaitForIdle,
        AspirateAllInPipette,
        DispenseAllInPipette,
        MoveLeft,
        MoveLevel,
        MoveRight,
        Rock,
        PipetteDetachTip,
        WaitForTipIdle,
        FollowPipettePath,
        MicroplateAspirate,
        MicroplateDispense,
        MicroplateMix,
        PipetteInspectTipPickUp,
        PipetteInspectTipPickUpMonitor,
        PipetteInspectTipPickUpNegativeMonitor,
        PipetteInspectTipPickUpConditional,
        PipetteInspectTipPickUpConditionalTipFixing,
        PipetteDiscardTip,

        // Tissue-assembly path steps.
        PathTo,
        Call,
        CallExternal,
        AdvanceWayPoint,
        SlowDown,
        Stop,
        Dump,
        Mix,
        SetStock,
        AspirateFromStock,
        SetTipWell,
        PickTip,
        PlaceTip,
        SingleCellPickUp,
        SingleCellDropOff,
        SingleCellPickUpFromWetwareCard,
        SingleCellDropOffFromWetwareCard,
        SingleCellDropOffFromWetwareWell,
    }

    /// <summary>
    /// The robot speed preset used to reach a way point; SlowTip and Custom take the way point's own speed.
    /// </summary>
    public enum PipetteToolSpeed
    {
        Normal,
        Slow,
        Fast,
        SlowTip,
        Custom,
    }
}
