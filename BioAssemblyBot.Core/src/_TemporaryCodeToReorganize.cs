/*
 * Works out the allowed minimum and maximum temperatures for a tool, a stage or a media container
 * from the calibration's temperature hardware settings. It also hands the robot tool's temperature
 * pins to the calibration's channel setup. Each range overload returns its result through two
 * nullable out values. It picks one hardware entry by type, or two for tools, and fills any bound
 * that is not set with a fixed default. Combinations that are not supported throw instead of
 * returning a range. The tool overload is the only one that tolerates a missing hardware entry.
 */
#pragma warning disable

using System;
using System.Collections.Generic;
using System.Linq;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Physical;

namespace BioAssemblyBot.Core
{
    static partial class _TemporaryCodeToReorganize
    {
        #region Tool / Stage temperature scaling calculation support

        // Calculate the temperature range based on the calibration values, the gpio input pin provided, and the ToolType requested.

        internal static void _CalculateTemperatureRange(CalibrationValues cal, ToolType toolTypeTarget, Calibration.Gpio.InputAnalogEnum? gpioInput, out float? finalMinimum, out float? finalMaximum)
        {
            // Both outputs start null. Every path that returns assigns both of them, and every
            // other path throws.
            finalMinimum = null;
            finalMaximum = null;

            // HeatingToolType support

            Temperature.ITemperatureMeasurement heatingToolTemperatureSettings = null;

            // Tool types not listed here leave the heating settings null, so later reads fall back
            // to defaults. HeatingCooling is listed in both switches, so it reads the same
            // hardware entry for the heating side and the cooling side.
            switch (toolTypeTarget)
            {
                case ToolType.Heating: heatingToolTemperatureSettings = cal.TemperatureHardware.Get(Calibration.Temperature.TemperatureMeasurementHardware.HeatingTool); break;
                case ToolType.HeatingRingLight365: heatingToolTemperatureSettings = cal.TemperatureHardware.Get(Calibration.Temperature.TemperatureMeasurementHardware.HeatingRingLight365Tool); break;
                case ToolType.HeatingRingLight405: heatingToolTemperatureSettings = cal.TemperatureHardware.Get(Calibration.Temperature.TemperatureMeasurementHardware.HeatingRingLight405Tool); break;
                case ToolType.HeatingCooling: heatingToolTemperatureSettings = cal.TemperatureHardware.Get(Calibration.Temperature.TemperatureMeasurementHardware.HeatingCoolingTool); break;
                case ToolType.HeatingV2: heatingToolTemperatureSettings = cal.TemperatureHardware.Get(Calibration.Temperature.TemperatureMeasurementHardware.HeatingV2Tool); break;
            };

            // CoolingToolType support

            Temperature.ITemperatureMeasurement coolingToolTemperatureSettings = null;

            // Only the Cooling, CoolingV2 and HeatingCooling tools get cooling settings. Every
            // other tool type, including all the purely heating ones, leaves this null.
            switch (toolTypeTarget)
            {
                case ToolType.Cooling: coolingToolTemperatureSettings = cal.TemperatureHardware.Get(Calibration.Temperature.TemperatureMeasurementHardware.CoolingTool); break;
                case ToolType.CoolingV2: coolingToolTemperatureSettings = cal.TemperatureHardware.Get(Calibration.Temperature.TemperatureMeasurementHardware.CoolingV2Tool); break;
                case ToolType.HeatingCooling: coolingToolTemperatureSettings = cal.TemperatureHardware.Get(Calibration.Temperature.TemperatureMeasurementHardware.HeatingCoolingTool); break;
            };

            // In the heating bay both bounds come from the heating settings. The fallback is used
            // when the entry is missing or when the bound itself is unset. For example, a
            // HeatingV2 tool with no configured maximum gets 5 to 200, while any other tool gets 5
            // to 110.
            if (gpioInput == Calibration.Gpio.InputAnalogEnum.HeatingBayToolIdentification)
            {
                finalMinimum = heatingToolTemperatureSettings?.TemperatureMinimum ?? 5;
                if (toolTypeTarget == ToolType.HeatingV2) finalMaximum = heatingToolTemperatureSettings?.TemperatureMaximum ?? 200;
                else finalMaximum = heatingToolTemperatureSettings?.TemperatureMaximum ?? 110;
            }
            else if (gpioInput == Calibration.Gpio.InputAnalogEnum.CoolingBayToolIdentification)
            {
                // The cooling bay reads only the cooling settings. A purely heating tool placed
                // here therefore always ends up with the default range of 5 to 110.
                finalMinimum = coolingToolTemperatureSettings?.TemperatureMinimum ?? 5;
                finalMaximum = coolingToolTemperatureSettings?.TemperatureMaximum ?? 110;
            }
            else if (
                gpioInput == Calibration.Gpio.InputAnalogEnum.RobotToolIdentification ||
                gpioInput == Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification1 ||
                gpioInput == Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification2 ||
                gpioInput == Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification3 ||
                gpioInput == Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification4 ||
                gpioInput == Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification5 ||
                gpioInput == Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification6 ||
                gpioInput == Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification7 ||
                gpioInput == Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification8 ||
                gpioInput == Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification9 ||
                gpioInput == Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification10 ||
                gpioInput == Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification11 ||
                gpioInput == Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification12 ||
                gpioInput == Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification13 ||
                gpioInput == Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification14 ||
                gpioInput == Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification15 ||
                gpioInput == Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification16 ||
                gpioInput == Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification17 ||
                gpioInput == Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification18 ||
                gpioInput == Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification19 ||
                gpioInput == Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification20 ||
                gpioInput == Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification21 ||
                gpioInput == Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification22 ||
                gpioInput == Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification23 ||
                gpioInput == Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification24)
            {
                // Minimum comes from the cooling settings, maximum from the heating settings
                finalMinimum = coolingToolTemperatureSettings?.TemperatureMinimum ?? 5;
                // This branch mixes the two sources. A Heating tool in a universal bay has no
                // cooling settings, so its minimum is 5 whatever its heating calibration says, and
                // its maximum comes from the heating entry. A Cooling tool gets its own minimum
                // and the default maximum of 110, because it has no heating entry.
                if (toolTypeTarget == ToolType.HeatingV2) finalMaximum = heatingToolTemperatureSettings?.TemperatureMaximum ?? 200;
                else finalMaximum = heatingToolTemperatureSettings?.TemperatureMaximum ?? 110;
            }
            else
            {
                // A null input, or any input not listed above, ends here. Both bounds are still
                // null at this point, so the message shows them as empty.
                throw new System.NotSupportedException($"Not supported configuration: {finalMinimum} - {finalMaximum} - {gpioInput}");
            }
        }

        // Calculate the temperature range based on the calibration values and the stage type provided.

        internal static void _CalculateTemperatureRange(CalibrationValues cal, StageType stageType, out float? finalMinimum, out float? finalMaximum)
        {
            finalMinimum = null;
            finalMaximum = null;

            // HeatingCooling and Modular stages share the single Stage hardware entry, so they
            // always get the same range.
            if (stageType == StageType.HeatingCooling || stageType == StageType.Modular)
            {
                var settings = cal.TemperatureHardware.Get(Calibration.Temperature.TemperatureMeasurementHardware.Stage);

                // Unlike the tool overload, a missing hardware entry throws here instead of
                // falling back. Only a bound that is unset inside an existing entry gets a
                // default.
                if (settings == null)
                {
                    throw new System.Exception($"No temperature calibration settings exist for {Calibration.Temperature.TemperatureMeasurementHardware.Stage}.");
                }

                // If the entry exists but neither bound is set, the range becomes 10 to 60.
                finalMinimum = settings.TemperatureMinimum ?? 10;
                finalMaximum = settings.TemperatureMaximum ?? 60;
            }
            else
            {
                throw new System.NotSupportedException($"The requested stage type [{stageType}] is not supported.");
            }
        }

        // Calculate the temperature range based on the calibration values and the media container type provided.

        internal static void _CalculateTemperatureRange(CalibrationValues cal, MediaContainerType mediaContainerType, out float? finalMinimum, out float? finalMaximum)
        {
            finalMinimum = null;
            finalMaximum = null;

            // Cooling is the only container type with a range. Every other type throws below.
            if (mediaContainerType == MediaContainerType.Cooling)
            {
                // Every Cooling container reads the one MediaContainer hardware entry.
                var settings = cal.TemperatureHardware.Get(Calibration.Temperature.TemperatureMeasurementHardware.MediaContainer);

                if (settings == null)
                {
                    // As with the stage, a missing entry is an error rather than a reason to use
                    // defaults.
                    throw new System.Exception($"No temperature calibration settings exist for {Calibration.Temperature.TemperatureMeasurementHardware.MediaContainer}.");
                }

                // The default minimum here is below zero, unlike the other defaults in this file.
                // An entry with no bounds set gives -3 to 60.
                finalMinimum = settings.TemperatureMinimum ?? -3;
                finalMaximum = settings.TemperatureMaximum ?? 60;
            }
            else
            {
                throw new System.NotSupportedException($"The requested stage type [{mediaContainerType}] is not supported.");
            }
        }

        #endregion

        /// <summary>
        /// Passes the robot tool's identification input, temperature value input, heating/cooling
        /// output and fan output to the calibration for the given item. The list is passed by
        /// reference, so the callee may add to it or replace it, and the caller sees the result.
        /// </summary>
        public static void SetupTemperatureChannelMode(CalibrationValues calibration, PhysicalObject item, ref List<Temperature.TemperatureChannelMode> channels)
        {
            calibration.AddTemperatureConfigurations(item,
                Calibration.Gpio.InputAnalogEnum.RobotToolIdentification,
                Calibration.Gpio.InputAnalogEnum.RobotToolTemperatureValue,
                Calibration.Gpio.OutputDigitalEnum.RobotToolHeatingCoolingSignal, Calibration.Gpio.OutputDigitalEnum.RobotToolFanSignal,
                ref channels);
        }
    }
}
