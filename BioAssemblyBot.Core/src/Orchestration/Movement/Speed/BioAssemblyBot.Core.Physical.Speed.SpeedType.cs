/*
 * Twelve speed categories: Unknown is 0 and Default is 1, followed by named operations from
 * Displacement to ArmFlip.
 */
namespace BioAssemblyBot.Core.Orchestration.Movement.Speed
{
    public enum SpeedType
    {
        Unknown,
        Default,
        Displacement,
        TipDetect,
        MaterialChange,
        StorageBay,
        Leveling,
        MeasureStageLevel,
        TipMeasurement,
        LightHeadMeasurement,
        HotUvLightMeasurement,
        ArmFlip,
    }
}
