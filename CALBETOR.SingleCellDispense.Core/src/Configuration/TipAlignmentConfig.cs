namespace CALBETOR.SingleCellDispense.Core.Configuration
{
    // JSON deserialization creates/sets the properties
    #pragma warning disable CS8618
    public sealed class TipAlignmentConfig
    {
        /// <summary>
        /// No default, so it is 0 if the JSON omits it. The units and meaning come from the
        /// alignment code that reads it.
        /// </summary>
        public int TipAlignmentLocalizationGridSize { get; set; }
        
        /// <summary>
        /// Confidence that tip alignment passed on the half of the tip correction marking line
        /// </summary>
        public float TipXAlignmentTolerance {get; set;}
        
        /// <summary>
        /// Confidence that the tip alignment passes on length of the tip correction marking line
        /// </summary>
        public float TipZAlignmentTolerance {get; set;}
        
        /// <summary>
        /// The total tip aligment regardless registration of X or Z to localized positions. Percentage ratio whether or not bounds should be rejected if too much
        /// black appears in the view, in localization, or in the tip correction markings, where the expected region should contain a gradient with minimal black outside of extremity chunks of the left,right,or bottom localized regions
        /// </summary>
        public float TipAlignmentTotalInViewBlackTolerance {get; set;}
        
        /// <summary>
        /// Example - if the tip align data checks for inner channel - it is expected to find a bounding square, streak, or a shape that is minimum value x - If these limits are breached
        /// the tip alignment will fail because of detection region segementation or timing issues. Example - the whole corrective line object marking after transition aperature of strong confidence and line upward 20% of center is the whole object detected, this can be rejected.  Conversely the opposite can exist if the tip is off
        /// where no bounding objects are found or reliably found.
        /// </summary>
        public int TipInnerChannelBoundingRectMinHeight {get; set;}
        
        /// <summary>
        /// Example - if the tip align data checks for inner channel - it is expected to find a bounding square, streak, or a shape that is maximum value x - If these limits are breached
        /// the tip alignment will fail because of detection region segementation or timing issues.
        /// </summary>
        public int TipInnerChannelBoundingRectMaxHeight {get; set;}
        
        /// <summary>
        /// Minimum pixel distance in the middle of the image represents the black line presence at the bottom of the image for tip transtion region to
        /// require corrections using swim fluid to center the transition region to reference model configuration
        /// </summary>
        public int TipExtensionAlignmentReferenceMarkingsBottomPixelDistance {get; set;}
    }
    #pragma warning restore CS8618
}
