/*
 * Builds the user-facing sentence for a failed temperature start: it names the hardware by its
 * runtime type, picks heater or heatsink from the mode, and chooses a sentence for each start
 * result.
 */
using BioAssemblyBot.Core.Calibration.Temperature;
using BioAssemblyBot.Core.Physical;

namespace BioAssemblyBot.Core.Temperature
{
    public static class TemperatureStartResultUserErrorMessage
    {
        public static string CreateMessage(PhysicalObject hardware, TemperatureStartResult result, TemperatureOperationMode? mode, float? requestedTemperature, float? maxTemperature, float? minTemperature)
        {
            string toolholder;
            string controllingObject = "hardware";
            if (hardware is TemperatureStage)
                toolholder = "stage";
            else if (hardware is TemperatureMediaContainer)
                toolholder = "media container";
            else if (hardware is TemperatureToolHolder)
            {
                //Specify what the target is.
                var th = hardware as TemperatureToolHolder;
                // For a tool holder, the owning object decides the location word: a storage bay
                // gives its type followed by bay, a robot gives gripper, and anything else gives
                // unknown item.
                var controlling = th.ControllingPhysicalObject;
                switch (controlling)
                {
                    case StorageBay bay:
                        controllingObject = $"{bay.Type} bay";
                        break;
                    case Robot robot:
                        controllingObject = "gripper";
                        break;
                    default:
                        controllingObject = "unknown item";
                        break;
                }
                var tool = th.CurrentTool();
                // With no tool present, this message is returned whatever the result.
                if (tool == null)
                    return "No tip is present.";

                // The tool's friendly name leads the holder text that the result sentences begin
                // with.
                toolholder = $"{tool.FriendlyName()} in the ";
            }
            else
                toolholder = "unknown holder";

            var operation = string.Empty;
            // A null mode leaves the operation word empty; Cooling gives heatsink, and every other
            // mode gives heater.
            if (mode != null)
                operation = mode == TemperatureOperationMode.Cooling ? "heatsink" : "heater";

            switch (result)
            {
                case TemperatureStartResult.FailureIsInUse:
                    return $"{toolholder} is already in use. Wait until the task is complete. If it does not stop, try pressing the stop button again to stop the {operation}.";
                case TemperatureStartResult.FailureTemperatureTooLow:
                case TemperatureStartResult.FailureTemperatureTooHigh:
                    // Too low and too high share one sentence. For example, a stage asked for 120
                    // with limits 4 and 95 reads: The stage temperature of 120°C is too high or to
                    // low. Must be between 4 and 95°C. A null value prints as empty text.
                    return $"The {toolholder} temperature of {requestedTemperature}°C is too high or to low. Must be between {minTemperature} and {maxTemperature}°C.";
                case TemperatureStartResult.FailureUnknownOperationalMode:
                    return $"{toolholder} is unable to enter a heating / cooling mode.";
                case TemperatureStartResult.FailureUnknownTemperatureHardware:
                    return $"{toolholder} error: The connected calibration could not be found.";
                case TemperatureStartResult.FailureUnsupportedOperationalMode:
                    return $"{toolholder} {operation} is unsupported by the hardware. Make sure the tool is installed in the {controllingObject}.";
                case TemperatureStartResult.Unknown:
                    return $"{toolholder} encountered an unknown error.";
                case TemperatureStartResult.FailureUnknownPIDMode:
                    return $"{toolholder} encountered an unknown PID mode value error.";
                default:
                    // Results without their own sentence show the enum member name.
                    return $"The {toolholder} error: {result}";
            }
        }
    }
}
