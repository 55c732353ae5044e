using System.Collections.Generic;
using System.Linq;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Calibration.Temperature;
using BioAssemblyBot.Core.Temperature;
using BioAssemblyBot.Core.Physical;

namespace BioAssemblyBot.Core.Calibration
{
    internal static partial class ExecuteableValidationCaseExtensions
    {
        /// <summary>
        /// The measuring hardware of each temperature-controlled tool type.
        /// </summary>
        private static readonly Dictionary<ToolType, TemperatureMeasurementHardware> ToolMeasurementHardware = new Dictionary<ToolType, TemperatureMeasurementHardware>
        {
            { ToolType.Heating, TemperatureMeasurementHardware.HeatingTool },
            { ToolType.Cooling, TemperatureMeasurementHardware.CoolingTool },
            { ToolType.HeatingCooling, TemperatureMeasurementHardware.HeatingCoolingTool },
            { ToolType.CoolingV2, TemperatureMeasurementHardware.CoolingV2Tool },
            { ToolType.HeatingRingLight365, TemperatureMeasurementHardware.HeatingRingLight365Tool },
            { ToolType.HeatingRingLight405, TemperatureMeasurementHardware.HeatingRingLight405Tool },
            { ToolType.Voltron, TemperatureMeasurementHardware.VoltronTool },
            { ToolType.HeatingV2, TemperatureMeasurementHardware.HeatingV2Tool },
        };

        /// <summary>
        /// Adds the channel modes of one set of tool lines (identification input, temperature input,
        /// signal output, fan output): for each tool type with temperature settings, one mode per
        /// operation mode of its PID settings, with that tool's temperature range on these lines.
        /// Lines the calibration does not wire (no temperature input or no signal output) add nothing;
        /// an unwired fan output is left out of the modes.
        /// </summary>
        public static void AddTemperatureConfigurations(this CalibrationValues calibration, Physical.PhysicalObject physicalObject, InputAnalogEnum identificationInput, InputAnalogEnum temperatureInput, OutputDigitalEnum signalOutput, OutputDigitalEnum fanOutput, ref List<TemperatureChannelMode> temperatureChannelModes)
        {
            if (calibration.Channels == null
                || !calibration.Channels.InputAnalog(temperatureInput, false).HasValue
                || !calibration.Channels.OutputDigital(signalOutput, false).HasValue)
            {
                return;
            }

            OutputDigitalEnum? fan = calibration.Channels.OutputDigital(fanOutput, false).HasValue ? fanOutput : (OutputDigitalEnum?)null;
            // Voltron bay lines have no range rule; their modes carry no limits.
            bool hasRange = !identificationInput.ToString().StartsWith("VoltronBay");

            foreach (var setting in calibration.TemperatureSettings?.TemperatureToolTypeSettings ?? new List<TemperatureToolTypeSetting>())
            {
                if (!ToolMeasurementHardware.TryGetValue(setting.ToolType, out var hardware) || setting.TemperaturePidModes == null)
                {
                    continue;
                }

                float? minimum = null;
                float? maximum = null;
                if (hasRange)
                {
                    _TemporaryCodeToReorganize._CalculateTemperatureRange(calibration, setting.ToolType, identificationInput, out minimum, out maximum);
                }

                foreach (var operationMode in setting.TemperaturePidModes.Select(p => p.OperationMode).Distinct())
                {
                    temperatureChannelModes.Add(new TemperatureChannelMode(operationMode, physicalObject, hardware, temperatureInput, null, signalOutput, fan, minimum, maximum,
                        setting.TemperaturePidModes.Where(p => p.OperationMode == operationMode).ToList()));
                }
            }
        }
    }
}
