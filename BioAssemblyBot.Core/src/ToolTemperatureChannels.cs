/*
 * Binds the general channel-mode overloads to the robot tool's fixed GPIO signals: the
 * identification and temperature-value analog inputs, and the heating/cooling and fan digital
 * outputs. Both methods only forward their arguments, plus these four signals, to overloads of the
 * same name.
 */
using System.Collections.Generic;

internal static partial class ToolTemperatureChannels
{
    /// <summary>
    /// Passes the same four signals, in the same order, as ApplyChannelModes, so both calls address
    /// the same tool hardware.
    /// </summary>
    public static void RefreshChannelModes(
        BioAssemblyBot.Core.Calibration.CalibrationValues calibration,
        BioAssemblyBot.Core.Physical.PhysicalObject po,
        ref List<BioAssemblyBot.Core.Temperature.TemperatureChannelMode> channels)
        => RefreshChannelModes(
            calibration,
            po,
            BioAssemblyBot.Core.Calibration.Gpio.InputAnalogEnum.RobotToolIdentification,
            BioAssemblyBot.Core.Calibration.Gpio.InputAnalogEnum.RobotToolTemperatureValue,
            BioAssemblyBot.Core.Calibration.Gpio.OutputDigitalEnum.RobotToolHeatingCoolingSignal,
            BioAssemblyBot.Core.Calibration.Gpio.OutputDigitalEnum.RobotToolFanSignal,
            ref channels);

    /// <summary>
    /// Channels is forwarded by ref, so the caller gets back whatever list the overload leaves in
    /// it.
    /// </summary>
    public static void ApplyChannelModes(
        BioAssemblyBot.Core.Calibration.CalibrationValues calibration,
        BioAssemblyBot.Core.Physical.PhysicalObject po,
        ref List<BioAssemblyBot.Core.Temperature.TemperatureChannelMode> channels)
        => ApplyChannelModes(
            calibration,
            po,
            BioAssemblyBot.Core.Calibration.Gpio.InputAnalogEnum.RobotToolIdentification,
            BioAssemblyBot.Core.Calibration.Gpio.InputAnalogEnum.RobotToolTemperatureValue,
            BioAssemblyBot.Core.Calibration.Gpio.OutputDigitalEnum.RobotToolHeatingCoolingSignal,
            BioAssemblyBot.Core.Calibration.Gpio.OutputDigitalEnum.RobotToolFanSignal,
            ref channels);
}
