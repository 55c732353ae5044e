/*
 * Declares a delegate that returns an optional double, and a contract that turns a millivolt
 * reading into an optional temperature using offsets picked by type and an optional identifier.
 */
using System;

using BioAssemblyBot.Core.Calibration.Temperature;

namespace BioAssemblyBot.Core.Temperature
{
    public delegate double? GetNullableDouble();

    public interface ITemperatureMeasurement
    {
        float? TemperatureMaximum { get; }
        float? TemperatureMinimum { get; }
        TemperatureOffsets Offsets { get; set; }
        Guid ToolIdentifier { get; set; }

        float? GetTemperature(float voltageMV, TemperatureOffsetType offsetType, Guid? offsetIdentifier);
        float GetHardwareErrorRate();
    }
}
