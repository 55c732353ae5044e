/*
 * Fills a caller's list of temperature channel modes for a bay, a stage or a media container by
 * passing the list by reference to calibration helpers. Stage and media container requests go
 * straight to BayGpioCalibration, which may also set the output type. The eight bay entry points
 * all take one path through AddBayChannelModes, so the purpose named by an entry point does not
 * change what is added.
 */
using System.Collections.Generic;
using System.Linq;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Physical;

namespace BioAssemblyBot.Core.Temperature
{
    /// <summary>
    /// Builds the temperature channel modes of bays, stages and media containers from the
    /// calibration. A bay's modes come from its wired tool lines (TemperatureCommon.SeqModes); the
    /// per-purpose entry points of a bay type each make sure those modes are in the list once.
    /// </summary>
    internal static class CalibrationValuesExtensions
    {
        /// <summary>
        /// The list and the output type are passed on by reference, so if the callee replaces the
        /// list or changes the output type, the caller sees the change.
        /// </summary>
        public static void AddThermalChannelModesMediaContainerSpecific(CalibrationValues calibrationValues, PhysicalObject owner, StageType stageType, ref List<TemperatureChannelMode> channelModes, ref TemperatureStageOutputType outputType)
        {
            BayGpioCalibration.AddStageChannels(calibrationValues, owner, stageType, ref channelModes, ref outputType);
        }

        /// <summary>
        /// Forwards the same way as the stage overload, but for a media container type and its own
        /// output enum.
        /// </summary>
        public static void AddThermalChannelModesMediaContainerSpecific(CalibrationValues calibrationValues, PhysicalObject owner, MediaContainerType mediaContainerType, ref List<TemperatureChannelMode> channelModes, ref TemperatureMediaContainerOutputType outputType)
        {
            BayGpioCalibration.AddMediaContainerChannels(calibrationValues, owner, mediaContainerType, ref channelModes, ref outputType);
        }

        /// <summary>
        /// Every bay entry point here forwards to the same method with the same arguments.
        /// </summary>
        public static void AddStartupTemperatureChannelModes(CalibrationValues calibrationValues, TemperatureStorageBay bay, ref List<TemperatureChannelMode> channelModes) => AddBayChannelModes(calibrationValues, bay, ref channelModes);

        public static void AddMaintenanceTemperatureChannelModes(CalibrationValues calibrationValues, TemperatureStorageBay bay, ref List<TemperatureChannelMode> channelModes) => AddBayChannelModes(calibrationValues, bay, ref channelModes);

        public static void AddHumidityTemperatureChannelModes(CalibrationValues calibrationValues, TemperatureStorageBay bay, ref List<TemperatureChannelMode> channelModes) => AddBayChannelModes(calibrationValues, bay, ref channelModes);

        public static void AddWarmingTemperatureChannelModes(CalibrationValues calibrationValues, TemperatureStorageBay bay, ref List<TemperatureChannelMode> channelModes) => AddBayChannelModes(calibrationValues, bay, ref channelModes);

        public static void AddShakerTemperatureChannelModes(CalibrationValues calibrationValues, TemperatureStorageBay bay, ref List<TemperatureChannelMode> channelModes) => AddBayChannelModes(calibrationValues, bay, ref channelModes);

        public static void AddCo2TemperatureChannelModes(CalibrationValues calibrationValues, TemperatureStorageBay bay, ref List<TemperatureChannelMode> channelModes) => AddBayChannelModes(calibrationValues, bay, ref channelModes);

        public static void AddAuxiliaryTemperatureChannelModes(CalibrationValues calibrationValues, TemperatureStorageBay bay, ref List<TemperatureChannelMode> channelModes) => AddBayChannelModes(calibrationValues, bay, ref channelModes);

        public static void AddShakerIncubatorTemperatureChannelModes(CalibrationValues calibrationValues, TemperatureStorageBay bay, ref List<TemperatureChannelMode> channelModes) => AddBayChannelModes(calibrationValues, bay, ref channelModes);

        /// <summary>
        /// Skips the calibration lookup when any mode already in the list is controlled by this
        /// same bay object. The check uses reference equality, so a separate bay object with equal
        /// values does not count. A null list throws from Any before anything is added.
        /// </summary>
        private static void AddBayChannelModes(CalibrationValues calibrationValues, TemperatureStorageBay bay, ref List<TemperatureChannelMode> channelModes)
        {
            if (channelModes.Any(mode => ReferenceEquals(mode.ControllingPhysicalObject, bay)))
            {
                return;
            }

            TemperatureCommon.SeqModes(calibrationValues, bay, ref channelModes);
        }
    }
}
