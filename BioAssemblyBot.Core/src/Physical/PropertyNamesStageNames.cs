namespace BioAssemblyBot.Core.Physical
{
    /// <summary>
    /// Stage names the calibration must use; the member name is the stage name.
    /// </summary>
    public enum PropertyNamesStageNames
    {
        SystemGroundPlane,
    }
}
