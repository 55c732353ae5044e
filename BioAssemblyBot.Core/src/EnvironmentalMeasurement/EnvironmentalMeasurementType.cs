/*
 * Measured quantities; each value pairs with the unit of the same value in
 * EnvironmentalMeasurementUnit.
 */
namespace BioAssemblyBot.Core.EnvironmentalMeasurement
{
    public enum EnvironmentalMeasurementType
    {
        Temperature = 0,
        RelativeHumidity = 1,
        CarbonDioxideConcentration = 2,
        BarometricPressure = 3
    }
}
