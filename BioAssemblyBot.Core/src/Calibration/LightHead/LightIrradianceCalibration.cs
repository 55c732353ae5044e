namespace BioAssemblyBot.Core.Calibration.LightHead
{
    using System.Collections.Generic;
    using System.Xml.Serialization;

    /// <summary>
    /// Irradiance calibration of a light head at one working distance: per wavelength, the
    /// intensity formulars and their polynomial coefficients.
    /// </summary>
    public class LightIrradianceCalibration
    {
        [XmlAttribute]
        public double Distance { get; set; }

        public List<IrradianceFormular> IrradianceFormulars { get; set; }
    }

    public class IrradianceFormular
    {
        [XmlAttribute]
        public double Wavelength { get; set; }

        public List<IntensityFormular> IntensityFormulars { get; set; }
    }

    public class IntensityFormular
    {
        [XmlAttribute]
        public double Intensity { get; set; }

        public List<double> Coefficients { get; set; }
    }
}
