/*
 * Looks up a light head among the configured arm assemblies, either by wavelength or by tool type.
 * The double overload converts the wavelength and then hands off to the enum overload.
 */
namespace BioAssemblyBot.Core.Calibration
{
    using BioAssemblyBot.Core.Calibration.LightHead;
    using BioAssemblyBot.Core.LightController;
    using BioAssemblyBot.Core.Physical;

    using log4net;

    using System.Collections.Generic;
    using System.Linq;

    public sealed class LightEmitterHardwareCalibration
    {
        public LightEmitterHardwareCalibration()
        {
            this.LightHeadArmAssemblies = new List<LightHeadArmAssembly>();
        }

        public List<LightHeadArmAssembly> LightHeadArmAssemblies { get; set; }

        public ILightHead GetFirstHead(double wavelength)
        {
            if (LightHeadArmAssemblies == null)
            {
                return null;
            }

            var waveLengthEnum = LightIrradianceOperationModeHelper.Parse(wavelength);
            return this.GetFirstHead(waveLengthEnum);
        }

        /// <summary>
        /// Returns null only when the list is null; when no head has the wavelength, First throws.
        /// </summary>
        public ILightHead GetFirstHead(LightIrradianceOperationMode wavelength)
        {
            return this.LightHeadArmAssemblies?.First(assembly => assembly.LightHead.Wavelength == wavelength)
                .LightHead;
        }

        /// <summary>
        /// Returns null when the list is null or when no assembly has the tool type.
        /// </summary>
        public ILightHead GetFirstHead(ToolType toolType)
        {
            return this.LightHeadArmAssemblies?.FirstOrDefault(assembly => assembly.ToolType == toolType)?.LightHead;
        }
    }
}
