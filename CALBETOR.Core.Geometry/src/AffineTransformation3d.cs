namespace CALBETOR.Core.Geometry
{
    /// <summary>
    /// Holds only a translation; no rotation or scale is applied by this type.
    /// </summary>
    public struct AffineTransformation3d
    {
        public Translation3d Translation;

        /// <summary>
        /// Create a new transformation from a translation
        /// </summary>
        /// <param name="translation"></param>
        public AffineTransformation3d(Translation3d translation)
        {

            this.Translation = translation;
        }
    }
}
