namespace BioAssemblyBot.Core.Physical
{
    /// <summary>
    /// A HEPA filter fan unit of the cage.
    /// </summary>
    public interface IHepaFilter
    {
    }
}
