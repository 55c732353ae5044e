namespace Calbetor.Hardware.Caps
{
    /// <summary>
    /// Either bound may be null, which leaves that side of the range open.
    /// </summary>
    public class RangeCaps
    {
        public RangeCaps()
        {
        }

        public RangeCaps(float? minimum, float? maximum)
        {
            this.Minimum = minimum;
            this.Maximum = maximum;
        }

        /// <summary>
        /// The minimum value
        /// </summary>
        public float? Minimum { set; get; }

        /// <summary>
        /// The maximum value
        /// </summary>
        public float? Maximum { set; get; }
    }
}
