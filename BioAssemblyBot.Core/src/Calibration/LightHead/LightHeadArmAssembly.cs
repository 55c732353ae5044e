/*
 * Pairs a tool type with the light head it carries, plus an operation mode and per-distance
 * irradiance calibrations. LightEmitterHardwareCalibration searches these assemblies by ToolType
 * and by the head's Wavelength.
 */
namespace BioAssemblyBot.Core.Calibration.LightHead
{
    using BioAssemblyBot.Core.Calibration.LightController;
    using BioAssemblyBot.Core.Physical;

    using System;
    using System.Xml.Serialization;

    [Serializable]
    public class LightHeadArmAssembly : ILightHeadArmAssembly
    {
        public LightHeadArmAssembly()
        {
        }

        public LightHeadArmAssembly(ToolType tooltype, LightHead lightHead)
        {
            this.ToolType = tooltype;
            this.LightHead = lightHead;
        }

        [XmlAttribute]
        public ToolType ToolType { get; set; }

        /// <summary>
        /// The lookup by wavelength reads Wavelength from this head, so an assembly whose head is
        /// null makes that search throw.
        /// </summary>
        public LightHead LightHead { get; set; }

        /// <summary>
        /// The irradiance mode (wavelength) this assembly is calibrated for.
        /// </summary>
        [XmlAttribute]
        public BioAssemblyBot.Core.LightController.LightIrradianceOperationMode LightControllerOperationMode { get; set; }

        /// <summary>
        /// One entry per calibrated working distance.
        /// </summary>
        public System.Collections.Generic.List<LightIrradianceCalibration> LightIrradianceCalibration { get; set; }
    }
}
