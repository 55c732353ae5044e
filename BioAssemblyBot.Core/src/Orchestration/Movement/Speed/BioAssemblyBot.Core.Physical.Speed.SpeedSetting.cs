/*
 * Speed levels: Unknown at 0, then Default, Low, Medium and High.
 */
namespace BioAssemblyBot.Core.Orchestration.Movement.Speed
{
    public enum SpeedSetting
    {
        Unknown            ,
        Default            ,
        Low                ,
        Medium             ,
        High               ,
    }

}
