/*
 * Irradiance operating modes, numbered one to four after Unknown at zero.
 */
namespace BioAssemblyBot.Core.LightController
{
    public enum LightIrradianceOperationMode
    {
        Unknown = 0,
        Irradiance278 = 1,
        Irradiance365 = 2,
        Irradiance385 = 3,
        Irradiance400 = 4
    }
}
