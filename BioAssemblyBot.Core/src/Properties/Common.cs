namespace BioAssemblyBot.Core
{
    /// <summary>
    /// Named message texts shared by the temperature set-up.
    /// </summary>
    internal static class Common
    {
        internal static string MessagesInvalidTemperatureControllerSpecification => "Storage bay {0} has no temperature controller lines for its slot.";
    }
}
