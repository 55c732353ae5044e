/*
 * Works out which temperature channels a calibration's digital outputs support and appends them to
 * the caller's list, with one method for the stage and one for the media container. Each method
 * gets a voltage range from _CalculateTemperatureRange. It takes PID modes from the calibration
 * settings for the given type, or uses built-in defaults. It then picks an output layout from
 * which outputs are configured, sets the ref output-type argument and adds the matching channel
 * modes. When no layout matches, it throws NotSupportedException before touching either ref
 * argument.
 */
using System.Linq;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Calibration.Temperature;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Temperature;

internal static partial class BayGpioCalibration
{
    public static void AddStageChannels(
        CalibrationValues calibration,
        PhysicalObject toolOwner,
        StageType stageType,
        ref System.Collections.Generic.List<TemperatureChannelMode> channelModes,
        ref TemperatureStageOutputType stageTemperatureOutputType)
    {

        // The resulting minVoltage and maxVoltage pair is passed unchanged to every channel mode
        // added below.
        BioAssemblyBot.Core._TemporaryCodeToReorganize._CalculateTemperatureRange(calibration, stageType, out var minVoltage, out var maxVoltage);
        // The first settings entry whose StageType matches supplies the PID modes. The defaults
        // are used when no entry matches or that entry's TemperaturePidModes is null. The same
        // list instance is handed to every channel mode added here.
        var pidModes = calibration.TemperatureSettings.TemperatureStageTypeSettings.FirstOrDefault(tool => tool.StageType == stageType)?.TemperaturePidModes ?? new System.Collections.Generic.List<TemperaturePidMode>
        {
            new TemperaturePidMode(TemperatureOperationMode.Heating, 100, 0.5, 1, new TemperatureThrottle(new TemperatureThrottleSetting[0])),
            new TemperaturePidMode(TemperatureOperationMode.Cooling, 100, 0, 0, new TemperatureThrottle(new TemperatureThrottleSetting[0])),
        };
        // This layout is checked first, so a calibration that configures all five stage outputs is
        // treated as Modal rather than MultiplePowerSignals; each lookup passes true and only
        // HasValue is tested.
        if (calibration.Channels.OutputDigital(OutputDigitalEnum.StageCoolingMode, true).HasValue && calibration.Channels.OutputDigital(OutputDigitalEnum.StageHeatingCoolingSignal, true).HasValue && calibration.Channels.OutputDigital(OutputDigitalEnum.StageHeatingMode, true).HasValue)
        {
            // Heating mode: when StageHeatingMode = 1 and StageHeatingCoolingSignal is PWM
            // Cooling mode: when StageHeatingMode = 0 and StageHeatingCoolingSignal is PWM
            stageTemperatureOutputType = TemperatureStageOutputType.Modal;
            // Both modes read the same analog input and share the same PWM signal and fan output;
            // only the mode output differs, StageHeatingMode for heating and StageCoolingMode for
            // cooling.
            channelModes.Add(new TemperatureChannelMode(TemperatureOperationMode.Heating, toolOwner, TemperatureMeasurementHardware.Stage, InputAnalogEnum.StageTemperatureValue, OutputDigitalEnum.StageHeatingMode, OutputDigitalEnum.StageHeatingCoolingSignal, OutputDigitalEnum.StageFanSignal, minVoltage, maxVoltage, pidModes));
            channelModes.Add(new TemperatureChannelMode(TemperatureOperationMode.Cooling, toolOwner, TemperatureMeasurementHardware.Stage, InputAnalogEnum.StageTemperatureValue, OutputDigitalEnum.StageCoolingMode, OutputDigitalEnum.StageHeatingCoolingSignal, OutputDigitalEnum.StageFanSignal, minVoltage, maxVoltage, pidModes));
        }
        else if (calibration.Channels.OutputDigital(OutputDigitalEnum.StageHeatingSignal, true).HasValue && calibration.Channels.OutputDigital(OutputDigitalEnum.StageCoolingSignal, true).HasValue)
        {
            // Heating mode: when StageHeatingSignal is PWM
            // Cooling mode: when StageCoolingSignal is PWM
            stageTemperatureOutputType = TemperatureStageOutputType.MultiplePowerSignals;
            // Separate power signals need no mode output, so null goes in that position and each
            // mode drives its own signal.
            channelModes.Add(new TemperatureChannelMode(TemperatureOperationMode.Heating, toolOwner, TemperatureMeasurementHardware.Stage, InputAnalogEnum.StageTemperatureValue, null, OutputDigitalEnum.StageHeatingSignal, OutputDigitalEnum.StageFanSignal, minVoltage, maxVoltage, pidModes));
            channelModes.Add(new TemperatureChannelMode(TemperatureOperationMode.Cooling, toolOwner, TemperatureMeasurementHardware.Stage, InputAnalogEnum.StageTemperatureValue, null, OutputDigitalEnum.StageCoolingSignal, OutputDigitalEnum.StageFanSignal, minVoltage, maxVoltage, pidModes));
        }
        else
        {
            // Reached when neither layout has all its outputs configured; no channel has been
            // added and stageTemperatureOutputType keeps the caller's value.
            throw new System.NotSupportedException();
        }
    }

    public static void AddMediaContainerChannels(
        CalibrationValues calibration,
        PhysicalObject toolOwner,
        MediaContainerType mediaContainerType,
        ref System.Collections.Generic.List<TemperatureChannelMode> channelModes,
        ref TemperatureMediaContainerOutputType mediaContainerTemperatureOutputType)
    {
        BioAssemblyBot.Core._TemporaryCodeToReorganize._CalculateTemperatureRange(calibration, mediaContainerType, out var minVoltage, out var maxVoltage);
        // Same lookup as for the stage, keyed on MediaContainerType; the fallback defines only a
        // cooling PID mode, matching the single cooling channel added below.
        var pidModes = calibration.TemperatureSettings.TemperatureMediaContainerTypeSettings.FirstOrDefault(tool => tool.MediaContainerType == mediaContainerType)?.TemperaturePidModes ?? new System.Collections.Generic.List<TemperaturePidMode>
        {
            new TemperaturePidMode(TemperatureOperationMode.Cooling, 100, 0, 0, new TemperatureThrottle(new TemperatureThrottleSetting[0])),
        };
        if (calibration.Channels.OutputDigital(OutputDigitalEnum.MediaContainerCoolingSignal1, true).HasValue)
        {
            // Cooling mode: when MediaContainerCoolingSignal1 is PWM
            mediaContainerTemperatureOutputType = TemperatureMediaContainerOutputType.SinglePowerSignal;
            // The mode output and fan signal are both passed as null, so only
            // MediaContainerCoolingSignal1 is driven.
            channelModes.Add(new TemperatureChannelMode(TemperatureOperationMode.Cooling, toolOwner, TemperatureMeasurementHardware.MediaContainer, InputAnalogEnum.MediaContainerTemperatureValue, null, OutputDigitalEnum.MediaContainerCoolingSignal1, null, minVoltage, maxVoltage, pidModes));
        }
        else
        {
            // Without MediaContainerCoolingSignal1 no channel is added and the output type keeps
            // the caller's value.
            throw new System.NotSupportedException();
        }
    }
}
