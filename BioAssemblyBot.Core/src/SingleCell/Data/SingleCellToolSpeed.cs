/*
 * Lists the named robot speeds of the single-cell tool paths; the provider keeps the chosen one,
 * or null, through SetRobotSpeed.
 */
namespace Calbetor.Data.SingleCell.ToolPath
{
    /// <summary>
    /// The named robot speeds of the single-cell tool paths.
    /// </summary>
    public enum SingleCellToolSpeed
    {
        /// <summary>
        /// Normal is the first member, so default(SingleCellToolSpeed) is Normal, not an unset
        /// speed.
        /// </summary>
        Normal,
        Safe,
        Move,
        Shuffling,
        SlowMotion,
        ZFast,
        P06,
        P75,
        Level2,
        Level3,
        Level10,
        Level11,
        ApproachMediumSpeed,
        RetractFastSpeed,
        BetweenPumpChanges,
        PumpWithTipInWater,
        DispenseIntoWell,
        DispenseIntoWasteStation,
        WasteNozzleApproachSpeed,
        WasteNozzleRetractSpeedToMip,
    }
}
