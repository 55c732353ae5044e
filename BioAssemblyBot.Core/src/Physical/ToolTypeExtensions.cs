/*
 * Maps UV wavelengths to the light tool types that emit them, and decides whether a tool can cure
 * a material under a given light source type. ToolTypesFromUvWavelength sorts a wavelength into a
 * band. WillCure requires the tool to fall in that band and to belong to the family that matches
 * the source type. The two family lists back IsAmbientLightHeadTool and IsRingLightTool.
 */
using System.Collections.Generic;

namespace BioAssemblyBot.Core.Physical
{
    public static class ToolTypeExtensions
    {
        public static List<ToolType> ToolTypesFromUvWavelength(double wavelengthNm)
        {
            // Bands are tested from low to high, and each upper bound is exclusive. So 300 nm
            // gives the 278 head, 365 gives the three 365 tools, 392.5 gives the 400 head, and
            // anything from 402.5 upward gives the two 405 ring lights.
            if (wavelengthNm < 321.5) { return new List<ToolType> { ToolType.AmbientLightHead278 }; }
            if (wavelengthNm < 375) { return new List<ToolType> { ToolType.AmbientLightHead365, ToolType.AmbientRingLight365, ToolType.HeatingRingLight365 }; }
            if (wavelengthNm < 392.5) { return new List<ToolType> { ToolType.AmbientLightHead385 }; }
            if (wavelengthNm < 402.5) { return new List<ToolType> { ToolType.AmbientLightHead400 }; }
            return new List<ToolType> { ToolType.AmbientRingLight405, ToolType.HeatingRingLight405 };
        }

        public static bool IsAmbientLightHeadTool(ToolType toolType)
        {
            return AmbientLightHeadToolTypes.Contains(toolType);
        }
        public static bool IsRingLightTool(ToolType toolType)
        {
            return RingLightToolTypes.Contains(toolType);
        }

        /// <summary>
        /// OmniCure pairs only with light heads and RingLight only with ring lights. Any other
        /// source type returns false even when the wavelength band matches.
        /// </summary>
        public static bool WillCure(MaterialProperty.UvLightSourceTypes lightType, double wavelength, ToolType toolType)
        {
            if (!ToolTypesFromUvWavelength(wavelength).Contains(toolType))
                return false;
            if (lightType == MaterialProperty.UvLightSourceTypes.OmniCure
                && IsAmbientLightHeadTool(toolType))
                return true;
            if (lightType == MaterialProperty.UvLightSourceTypes.RingLight
                && IsRingLightTool(toolType))
                return true;
            return false;
        }

        /// <summary>
        /// Each getter builds a new list, so a caller can change the result without affecting later
        /// calls.
        /// </summary>
        public static List<ToolType> AmbientLightHeadToolTypes
        {
            get
            {
                return new List<ToolType>
                {
                    ToolType.AmbientLightHead278,
                    ToolType.AmbientLightHead365,
                    ToolType.AmbientLightHead385,
                    ToolType.AmbientLightHead400
                };
            }
        }
        public static List<ToolType> RingLightToolTypes
        {
            get
            {
                return new List<ToolType>
                {
                    ToolType.HeatingRingLight365,
                    ToolType.HeatingRingLight405,
                    ToolType.AmbientRingLight365,
                    ToolType.AmbientRingLight405
                };
            }
        }
    }
}
