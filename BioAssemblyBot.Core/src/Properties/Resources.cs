/*
 * Fixed texts returned by static properties, grouped by what reads them: calibration checks, the
 * orchestration factory and the ring light controller. Heading texts introduce a list, and the
 * per-item texts end with NL, so appending formatted items under a heading gives one item per
 * line. Texts with {0}, {1} or {2} are composite formats to fill before showing; the rest are used
 * as they are. Each getter rebuilds its string when read; only NL is stored.
 */
using System;

namespace BioAssemblyBot.Core.Properties
{
    /// <summary>
    /// The named texts of the project's resources, one plain text per key used.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// Environment.NewLine, so the per-item texts end with the platform's line ending, for
        /// example a carriage return and line feed on Windows.
        /// </summary>
        private static readonly string NL = Environment.NewLine;

        // Calibration sanity checks (PhysicalProvider)
        internal static string MissingInputsFound => "The calibration is missing these digital inputs:";
        /// <summary>
        /// Two-space indent, the input, then a newline: formatting with DI_3 gives "  Digital
        /// input: DI_3" and a line break.
        /// </summary>
        internal static string InputError => "  Digital input: {0}" + NL;
        /// <summary>
        /// Ends with a space, so joining EnsureEStopInputPresent straight after it keeps the two
        /// sentences apart.
        /// </summary>
        internal static string MissingEStopInput => "The calibration has no emergency stop input. ";
        internal static string EnsureEStopInputPresent => "Make sure the emergency stop input is set for model series {0}.";
        internal static string MissingAnalogInputs => "The calibration is missing these analog inputs:";
        internal static string AnalogInputError => "  Analog input: {0}" + NL;
        internal static string MissingOutputsFound => "The calibration is missing these digital outputs:";
        internal static string OutputError => "  Digital output: {0}" + NL;
        internal static string MissingLightsInput => "The calibration has no lights input.";
        internal static string MissingLightsOutput => "The calibration has no lights output.";
        internal static string MissingHEPAFilterOutput => "The calibration has no HEPA filter output.";
        internal static string MissingRobotToolOutput => "The calibration has no robot tool output.";
        /// <summary>
        /// Ends with NL, as do the heating and cooling bay output headings; the other headings here
        /// do not.
        /// </summary>
        internal static string MissingTemperatureValue => "The calibration has no stage temperature value channel." + NL;
        /// <summary>
        /// Same text as MissingLastAnalogChannel; formatting with Stage and 2 gives "  Stage:
        /// channel 2" and a line break.
        /// </summary>
        internal static string MissingAnalogChannel => "  {0}: channel {1}" + NL;
        internal static string MissingLastAnalogChannel => "  {0}: channel {1}" + NL;
        internal static string ForMoreInformation => "See the calibration file for more information.";
        /// <summary>
        /// Reports the case where both kinds of stage signals are set at once; the text asks for
        /// only one kind.
        /// </summary>
        internal static string MultipleStageSignalsFound => "The calibration sets both the stage mode signals and the stage heating/cooling signals; set only one of them.";
        internal static string MissingStageSignalsFound => "The calibration is missing stage temperature signals:";
        /// <summary>
        /// No trailing NL, and {2} follows the channel number with no separator: Stage, 2 and A
        /// give "  Stage: channel 2A".
        /// </summary>
        internal static string StageChannelCode => "  {0}: channel {1}{2}";
        internal static string MissingToolHeatingBayInput => "The calibration is missing heating bay tool inputs:";
        internal static string MissingToolHeatingBayOutput => "The calibration is missing heating bay tool outputs:" + NL;
        internal static string MissingToolCoolingBayInput => "The calibration is missing cooling bay tool inputs:";
        internal static string MissingToolCoolingBayOutput => "The calibration is missing cooling bay tool outputs:" + NL;
        /// <summary>
        /// Ends with a space so ModularStagePowerSignalRequired can follow directly.
        /// </summary>
        internal static string ModularStagePowerSignalNotFound => "The modular stage power signal was not found. ";
        internal static string ModularStagePowerSignalRequired => "A modular stage needs the output {0}.";
        /// <summary>
        /// {0} is the model series; ends with NL so the signals listed after it start on a new
        /// line.
        /// </summary>
        internal static string MissingToolPowerSignal => "Model series {0} needs a robot tool power signal:" + NL;

        // Orchestration factory
        internal static string OrchestrationFactory_CreateRetrieveToolOrchestration_Bio_Link_Not_Supported => "Retrieving a tool is not supported on this model series";
        internal static string OrchestrationFactory_CreateRetrieveOrchestration_Not_Implemented => "Retrieving a tool is not implemented for this model series.";
        internal static string OrchestrationFactory_CreateRetrievedOrchestration_Not_Supported => "Returning a tool is not supported on this model series";

        // Ring light controller (CalbetorDigitalLightController, RingLightIrradianceValues)
        internal static string Light_Digital_Initialized => "Ring light controller initialized.";
        internal static string Error_Null_Tool_Identifier => "No tool identifier was given.";
        internal static string Error_Null_Tool_Type => "No tool type was given.";
        internal static string Error_Light_Digital_Calibration_System_Expired => "The ring light calibration has expired.";
        internal static string Error_Shilding_Not_Adequate => "The cage shielding is not adequate for the ring light irradiance.";
        internal static string Light_Digital_On_In_Progress => "Ring light power on in progress.";
        internal static string LightController_Turning_Off_Light => "Turning off the light.";
        internal static string Light_Digital_Off_Power_Off_In_Progress => "Ring light power off in progress.";
        internal static string Error_Turn_Lights_On_But_No_Irradiance => "The light cannot be turned on: no irradiance is set.";
        /// <summary>
        /// A fragment ending in "on " with no placeholder; the next text holds only ": ".
        /// </summary>
        internal static string Error_Light_Digital_Turn_On_On_Failed => "Turning on the light failed on ";
        internal static string Error_Light_Digital_Turn_On_Failed_Exception => ": ";
        internal static string Error_Light_Digital_Turn_Off_Off_Failed => "Turning off the light failed on ";
        internal static string Error_Light_Digital_Turn_Off_Failed_Exception => ": ";
        /// <summary>
        /// Starts with a space so it can be added after a finished sentence.
        /// </summary>
        internal static string AddonLogRead => " See the log for details.";
        internal static string Lights_Off => "Lights off.";
        /// <summary>
        /// {0} is the tool type that is not supported.
        /// </summary>
        internal static string Error_Not_Supporteed_Tool_Type => "Tool type {0} is not supported by the ring light controller.";
        internal static string Error_Light_Digital_Retrieving_Irradiance_Values_Failed => "Retrieving the ring light irradiance values failed.";
        internal static string Error_Light_Digital_Retrieving_Irradiance_Values_Failed_User_Message => "The ring light irradiance values could not be read. Check the irradiance calibration file.";
        internal static string Error_Invalid_Light_Head_Usage => "No light head usage is set for this tool.";
        internal static string Light_Digital_Warning_Multiple_Light_Head_Usages => "More than one light head usage is set for this tool; the first is used.";
        internal static string Error_Light_Digital_Calibration_Not_Supported => "Calibration is not supported by the ring light controller.";
        internal static string ApplicationCalbetorCompany => "CALBETOR";
        internal static string ApplicationName => "Ascent";
        internal static string RingLightIrradianceValuesFilename => "RingLightIrradianceValues.json";
        internal static string Error_Light_Ring_Irradiance_Values_Empty => "No ring light irradiance values for tool {0}.";
        /// <summary>
        /// Two placeholders, filled in order.
        /// </summary>
        internal static string Error_Invaid_Tool_Not_Found => "Tool {0} was not found in the ring light irradiance values (tool {1}).";
        internal static string RingLightBeamProfileDirectoryName => "RingLightBeamProfiles";
        /// <summary>
        /// {0} fills the part after Z: 10 gives RingLightBeamProfile_Z10.json.
        /// </summary>
        internal static string RingLightBeamProfileZFilename => "RingLightBeamProfile_Z{0}.json";
    }
}
