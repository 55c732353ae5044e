namespace BioAssemblyBot.Core.Calibration.LightHead
{
    using CALBETOR.Core.Geometry;

    using BioAssemblyBot.Core.Calibration.LightController;
    using BioAssemblyBot.Core.LightController;

    using log4net;

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Serialization;

    /// <summary>
    /// Light head hardware calibration object
    /// </summary>
    [Serializable]
    public sealed class LightHead : ILightHead
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LightHead"/> class.
        /// </summary>
        public LightHead()
        {
            // Initialize FocusedDownwardOffset for Serialization of older calibration files, since that field is not present in them.
            // For more details on how this is set please see SetLightHeadFocusedDownwardOffsetTask documentation.
            this.FocusedDownwardOffset = new SixAxisPoint(new Point3d(0, 53, 24.051), new Point3d(0, 0, 0));
            // Used as the default when an older file has no value for this setting. A value
            // present in the file replaces it.
            this.CureAccelerationMmPerSec2 = 650;
        }

        /// <summary>
        /// Leaves CureAccelerationMmPerSec2 at 0, unlike the parameterless constructor.
        /// </summary>
        public LightHead(int identifier, LightIrradianceOperationMode wavelength, float wavelengthVariation, List<Lens> lens, float distanceDownward, float distanceNozzle, SixAxisPoint focusedDownwardOffset)
        {
            this.Identifier = identifier;
            this.Wavelength = wavelength;
            this.WavelengthVariation = wavelengthVariation;
            this.Lenses = lens;
            this.BeamDistanceFocusedDownward = distanceDownward;
            this.BeamDistanceFocusedOnNozzle = distanceNozzle;
            this.FocusedDownwardOffset = focusedDownwardOffset;
        }

        [XmlAttribute]
        public LightIrradianceOperationMode Wavelength { get; set; }

        [XmlAttribute]
        public float WavelengthVariation { get; set; }

        [XmlAttribute]
        public float BeamDistanceFocusedDownward { get; set; }

        [XmlAttribute]
        public float BeamDistanceFocusedOnNozzle { get; set; }

        public List<Lens> Lenses { get; set; }

        public int Identifier { get; set; }

        /// <summary>
        /// Gets or sets the vector offset added to the origin when calculating the FocusedDownward position.
        /// Will be reference <see cref="PhysicalPointNames.Origin01"/>.
        /// </summary>
        public SixAxisPoint FocusedDownwardOffset { get; set; }

        /// <summary>
        /// Gets or sets the cure acceleration of the light head during the cure operation.
        /// This value is used in "in process cure", and not for "curing between groups" style commands.
        /// A lower value allows the system to slice more evenly through the clusters.
        /// </summary>
        public double CureAccelerationMmPerSec2 { get; set; }

        /// <summary>
        /// Gets lens object by diameter id
        /// </summary>
        /// <param name="diameterMm">Diameter id of lens
        /// </param>
        /// <returns>Lens object</returns>
        public Lens getLens(float diameterMm)
        {
            // Returns the lens with the nearest diameter, never requiring an exact match. Throws
            // when Lenses is empty or null.
            return this.Lenses.OrderBy(l => Math.Abs(l.FocusingLensDiameter - diameterMm)).First();
        }
    }
}
