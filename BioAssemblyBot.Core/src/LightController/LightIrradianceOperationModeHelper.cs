/*
 * Rounds a wavelength to a whole number and matches it to one of four irradiance modes, or else
 * Unknown.
 */
namespace BioAssemblyBot.Core.LightController
{
    /// <summary>
    /// Maps a wavelength in nm to the irradiance mode named after it.
    /// </summary>
    public static class LightIrradianceOperationModeHelper
    {
        public static LightIrradianceOperationMode Parse(double wavelength)
        {
            // Math.Round rounds halves to even by default: 364.6 becomes 365 and gives
            // Irradiance365, but 364.5 becomes 364 and gives Unknown.
            switch ((int)System.Math.Round(wavelength))
            {
                case 278: return LightIrradianceOperationMode.Irradiance278;
                case 365: return LightIrradianceOperationMode.Irradiance365;
                case 385: return LightIrradianceOperationMode.Irradiance385;
                case 400: return LightIrradianceOperationMode.Irradiance400;
                default: return LightIrradianceOperationMode.Unknown;
            }
        }
    }
}
