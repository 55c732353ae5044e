namespace Calbetor.Hardware.TissueGripper.Core.Models
{
    /// <summary>
    /// Alignment context property to inform inference which analysis phase is enabled.
    /// </summary>
    public enum BoreAlignmentContext
    {
        /// <summary>
        /// Serialized as a number unless a string enum converter is set, so reordering these
        /// members changes the wire value.
        /// </summary>
        PICKUP,
        DROPOFF
    }

    /// <summary>
    /// The non-success values say which of the two contexts failed; Error goes with ErrorMessage.
    /// </summary>
    public enum BoreAlignmentResponseType
    {
        Success,          // The analysis completed sucessfully withing imagery.
        NoRingDetected,   // The operation was for a ring pickup, but no ring was detected.
        NoMandrelDetected, // The operation was for a ring drop-off, but no mandrel was detected.
        Error             // An error occured during analysis.
    }

    /// <summary>
    /// XOffset and YOffset only carry meaning when ResponseType is Success.
    /// </summary>
    public class BoreAlignmentResults
    {
        public BoreAlignmentContext Context { get; set; }

        /// <summary>
        /// The type of response marked after analyzing a provided bore image.
        /// Useful for detecting if there was a ring in the pickup area or no mandrel in the drop-off area.
        /// </summary>
        public BoreAlignmentResponseType ResponseType { get; set; }

        /// <summary>
        /// The horizontal offset that the mandrel is in relation to the reference mandrel coordinates.
        /// Negative implies left, positive implies right.
        /// </summary>
        public float XOffset { get; set; }

        /// <summary>
        /// The vertical offset that the mandrel is in relation to the reference mandrel coordinates.
        /// Negative implies up, positive implies down.
        /// </summary>
        public float YOffset { get; set; }

        /// <summary>
        /// The error message produced by the analysis.
        /// </summary>
        public string ErrorMessage { get; set; } = string.Empty;
    }
}
