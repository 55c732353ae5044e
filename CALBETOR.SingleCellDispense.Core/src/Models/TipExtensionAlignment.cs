namespace CALBETOR.SingleCellDispense.Core.Models
{
    /// <summary>
    /// Inputs, model outputs and the resulting offsets from a single tip-extension alignment run.
    /// </summary>
    public class TipExtensionAlignment
    {
        /// <summary>
        /// Every property stays null or default until the alignment fills it in.
        /// </summary>
        public TipExtensionAlignment() { }
        /// <summary>
        /// B/W png of raw image input to YOLOv4 TiPe network.
        /// </summary>
        public byte[] RawInput { get; set; }

        /// <summary>
        /// Full results of YOLOv4 TiPe inference - includes detection bounding boxes, but not localizations.
        /// </summary>
        public byte[] DetectionResults { get; set; }

        /// <summary>
        /// Full results of DRN-D-54 TiPe inference - resolves likely not tip-extension alignment artifacts.
        /// </summary>
        public byte[] BroadLocalizationResults { get; set; }

        /// <summary>
        /// Full results of U-Net TiPe inference - resolves precise points of the tip.
        /// </summary>
        public byte[] SegmentationResults { get; set; }

        /// <summary>
        /// If the alignment failed, a human readable error message.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// X-axis confidence score.
        /// </summary>
        public TipAlignmentConfidence XAxisConfidence { get; set; }

        /// <summary>
        /// Z-axis confidence score.
        /// </summary>
        public TipAlignmentConfidence ZAxisConfidence { get; set; }

        /// <summary>
        /// Alignment offset in pixels to the X position of the optimal location. 0 indicates the optimal position.
        /// Negative numbers indicate the tip should be moved to the right, positive numbers indicate left.
        /// </summary>
        public int? XOffset { get; set; }

        /// <summary>
        /// Alignment offset in pixels to the Z position of optimal location. 0 indicates the optimal position.
        /// Negative numbers indicate the tip should be moved down, positive numbers indicate up.
        /// </summary>
        public int? ZOffset { get; set; }

        /// <summary>
        /// If not null, this is the maximum amount in pixels that the client can move the X to align properly.
        /// </summary>
        public int? MaxXOffset { get; set; }
    
        /// <summary>
        /// If not null, this is the maximum amount in pixels that the client can move the Z to align properly.
        /// </summary>
        public int? MaxZOffset { get; set; }
    }
}
