namespace BioAssemblyBot.Core.Physical
{
    /// <summary>
    /// What a storage bay stores, as its calibration entry names it (StorageBay.ContainerType).
    /// </summary>
    public enum StorageContainerType
    {
        Undefined, // = 0

        Tool, // = 1
    }
}
