/*
 * Internal contract for a temperature controller: a caller starts it with an operation mode and
 * target, checks IsActive, pauses and unpauses, switches mode, and stops it with a return
 * location. Readings, the measurement hardware and the allowed limits are nullable, so callers
 * must handle missing values; SetAnalogInputValue takes a raw ushort input.
 */
using BioAssemblyBot.Core.Calibration.Temperature;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Temperature;
using System.Collections.Generic;

namespace BioAssemblyBot.Core
{
    internal interface IHeat
    {
        TemperatureMeasurementHardware? MeasurementHardware { get; }
        float? CurrentTemperature { get; }

        float? AverageTemperature { get; }
        float TargetTemperature { get; }
        float? TemperatureMaximumAllowed { get; }
        float? TemperatureMinimumAllowed { get; }

        TemperatureStartResult Start(TemperatureOperationMode mode, float targetTemperature);

        bool IsActive();

        bool Stop(PhysicalObject returnLocation);

        void Pause();

        void Unpause();

        void SetAnalogInputValue(ushort analogInputValue);

        bool IsWithinTemperatureRange(float temperature, bool enableLog);
        TemperatureStartResult SetTemperatureOperationMode(TemperatureOperationMode temperatureMode);
        ICollection<TemperatureChannelMode> ChannelModes { get; }
        TemperatureOperationMode CurrentTemperatureOperationMode { get; }
    }
}
