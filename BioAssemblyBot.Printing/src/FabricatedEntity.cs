using System.Xml.Serialization;

namespace BioAssemblyBot.Printing
{
    using CALBETOR.Core.Geometry;

    /// <summary>
    /// Describes one entity to fabricate, including its material, source file and orientation and
    /// slicing overrides.
    /// </summary>
    public class FabricatedEntity
    {
        #region Public Properties

        public string Id { get; set; }

        public string MaterialId { get; set; }

        public string FilePath { get; set; }

        public string Name { get; set; }

        public bool IsTube { get; set; }

        /// <summary>
        /// Printing parameters for UV cured entities
        /// </summary>
        public CuringParams CureParameters { get; set; }

        /// <summary>
        /// Indicates if this entity is cured by UV light
        /// </summary>
        public bool IsUvEntity
        {
            get { return this.CureParameters != null; }
        }

        /// <summary>
        /// use a non-default print orientation vector
        /// </summary>
        public bool IsUsingAlternateToolOrientation { get; set; }

        /// <summary>
        /// orientation vector
        /// </summary>
        public Point3d AlternateToolOrientation { get; set; } = new Point3d(0f, 0f, -1.0f);

        /// <summary>
        /// Indicates if this entity has overwitten the default slicing plane
        /// </summary>
        public bool IsUsingAlternateSlicingPlane { get; set; }

        /// <summary>
        /// The origin of an alternate slicing plane
        /// </summary>
        public Point3d AlternateSlicingPlaneOrigin { get; set; } = new Point3d(0f,0f,0f);

        /// <summary>
        /// The normal of the alternate slicing plane
        /// </summary>
        public Point3d AlternateSlicingPlaneNormal { get; set; } = new Point3d(0f,0f,1.0f); // use +Z as default

        public string WellPlateWellLabel { get; set; } = string.Empty;

        #endregion
    }
}
