namespace BioAssemblyBot.Core.Temperature
{
    /// <summary>
    /// Marks a controller that the web API lite exposes. No member is used.
    /// </summary>
    public interface IWebApiLiteController
    {
    }
}
