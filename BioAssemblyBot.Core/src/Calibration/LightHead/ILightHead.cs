using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration.LightController;
using BioAssemblyBot.Core.LightController;
using System.Collections.Generic;

namespace BioAssemblyBot.Core.Calibration.LightHead
{
    /// <summary>
    /// Calibration of one ultraviolet light head, holding its wavelength, lenses, arm offset and
    /// beam distances.
    /// </summary>
    public interface ILightHead
    {
        /// <summary>
        /// Indicates the wavelength of the ultraviolet light transmitted by this light head.
        /// </summary>
        LightIrradianceOperationMode Wavelength { get; set; }

        /// <summary>
        /// Indicates the quadratic variation of irradiance with respect to wavelengths.
        /// </summary>
        float WavelengthVariation { get; set; }

        /// <summary>
        /// Lenses available on this head; getLens picks from these by diameter.
        /// </summary>
        List<Lens> Lenses { get; set; }

        /// <summary>
        /// Number that tells this head apart from the other light heads.
        /// </summary>
        int Identifier { get; set; }

        /// <summary>
        /// Offset to be added to the robot arm position when the tool is focused downward.
        /// </summary>
        SixAxisPoint FocusedDownwardOffset { get; set; }

        /// <summary>
        /// Acceleration in mm/sec^2 used during the cure.
        /// </summary>
        double CureAccelerationMmPerSec2 { get; set; }

        /// <summary>
        /// The distance from the nozzle to the laser beam when the light is focused downward.
        /// </summary>
        float BeamDistanceFocusedDownward { get; set; }

        /// <summary>
        /// The distance from the nozzle to the laser beam when the light is focused on the nozzle.
        /// </summary>
        float BeamDistanceFocusedOnNozzle { get; set; }

        /// <summary>
        /// Returns the lens for a given diameter.
        /// </summary>
        /// <param name="diameterMm">Diameter of the lens</param>
        /// <returns>The lens with diameter diameterMm or the next smaller diameter</returns>
        Lens getLens(float diameterMm);
    }
}
