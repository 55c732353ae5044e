/*
 * Light sensor contract; nullable irradiance lets no reading differ from zero.
 */
namespace BioAssemblyBot.Core.LightSensor
{
    public interface ILightSensor
    {
        float? GetIrradiance();

        LightSensorParameters GetParameters();
    }
}
