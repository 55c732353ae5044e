namespace BioAssemblyBot.Core.Orchestration.Pipette
{
    /// <summary>
    /// The named texts the pipette path reads (exception messages and the multilingual system
    /// texts), one plain text per key used.
    /// </summary>
    internal static class ExceptionMessages
    {
        internal static string PipetteService => " Check that the pipette service is running and the pipette is connected.";
        internal static string unable_to_handle_case_for_x_tool_ => "Unable to handle the case for the {0} tool.";
    }

    internal static class Resources
    {
        internal static class SystemMultilingual
        {
            internal static string This_is_not_a_valid_path_For_specified_path_to_follow => "This is not a valid path. For specified path to follow: ";
            internal static string Configuring_pipette => "Configuring pipette...";
            internal static string No_tool_is_currently_loaded_Please_verify_tool_is_loaded_Then_re_try => "No tool is currently loaded. Please verify the tool is loaded, then re-try.";
        }
    }
}
