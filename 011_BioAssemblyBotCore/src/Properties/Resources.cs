using System;

namespace BioAssemblyBot.Core.Properties
{
    /// <summary>
    /// The named texts of the project's resources, one plain text per key used.
    /// </summary>
    internal static class Resources
    {
        private static readonly string NL = Environment.NewLine;

        // Calibration sanity checks (PhysicalProvider)
        internal static string MissingInputsFound => "The calibration is missing these digital inputs:";
        internal static string InputError => "  Digital input: {0}" + NL;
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
        internal static string MissingTemperatureValue => "The calibration has no stage temperature value channel." + NL;
        internal static string MissingAnalogChannel => "  {0}: channel {1}" + NL;
        internal static string MissingLastAnalogChannel => "  {0}: channel {1}" + NL;
        internal static string ForMoreInformation => "See the calibration file for more information.";
        internal static string MultipleStageSignalsFound => "The calibration sets both the stage mode signals and the stage heating/cooling signals; set only one of them.";
        internal static string MissingStageSignalsFound => "The calibration is missing stage temperature signals:";
        internal static string StageChannelCode => "  {0}: channel {1}{2}";
        internal static string MissingToolHeatingBayInput => "The calibration is missing heating bay tool inputs:";
        internal static string MissingToolHeatingBayOutput => "The calibration is missing heating bay tool outputs:" + NL;
        internal static string MissingToolCoolingBayInput => "The calibration is missing cooling bay tool inputs:";
        internal static string MissingToolCoolingBayOutput => "The calibration is missing cooling bay tool outputs:" + NL;
        internal static string ModularStagePowerSignalNotFound => "The modular stage power signal was not found. ";
        internal static string ModularStagePowerSignalRequired => "A modular stage needs the output {0}.";
        internal static string MissingToolPowerSignal => "Model series {0} needs a robot tool power signal:" + NL;

        // Orchestration factory
        internal static string OrchestrationFactory_CreateRetrieveToolOrchestration_Bio_Link_Not_Supported => "Retrieving a tool is not supported on this model series";
        internal static string OrchestrationFactory_CreateRetrieveOrchestration_Not_Implemented => "Retrieving a tool is not implemented for this model series.";
        internal static string OrchestrationFactory_CreateRetrievedOrchestration_Not_Supported => "Returning a tool is not supported on this model series";
    }
}
