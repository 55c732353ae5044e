using BioAssemblyBot.Core.Physical;

namespace BioAssemblyBot.Core.Calibration.LightHead
{
    /// <summary>
    /// Pairs a light head with the tool type that carries it on the arm.
    /// </summary>
    public interface ILightHeadArmAssembly
    {
        /// <summary>
        /// Indicates the type of tool for this uv laser head and laser loader assembly.
        /// </summary>
        ToolType ToolType { get; set; }

        /// <summary>
        /// The LightHead associated with this Arm Assembly
        /// </summary>
        LightHead LightHead { get; set; }
    }
}
