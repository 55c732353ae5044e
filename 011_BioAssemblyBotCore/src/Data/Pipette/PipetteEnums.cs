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
    }

    /// <summary>
    /// The robot speed preset used to reach a way point; SlowTip takes the way point's own speed and acceleration.
    /// </summary>
    public enum PipetteToolSpeed
    {
        Normal,
        Slow,
        Fast,
        SlowTip,
    }
}
