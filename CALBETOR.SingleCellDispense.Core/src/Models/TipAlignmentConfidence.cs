namespace CALBETOR.SingleCellDispense.Core.Models
{
    /// <summary>
    /// A set of qualatative outcomes for determining the confidence of an object that
    /// was detected a certain way
    /// </summary>
    public enum TipAlignmentConfidence
    {
        /// <summary>
        /// There is 0 confidence alignment can be determined 
        /// in the absence of material
        /// </summary>
        NONE = 0,
        
        /// <summary>
        /// There is low confidence that alignment is determined. This
        /// will typically indicate significant garbage in the best case or actually
        /// the image data is poor vice data issues with tip alignment tolerance thresholds
        /// </summary>
        LOW = 1,
        
        /// <summary>
        /// There is very high confidence for tip alignment that 
        /// alignment is good
        /// </summary>
        HIGH = 2
    }
}
