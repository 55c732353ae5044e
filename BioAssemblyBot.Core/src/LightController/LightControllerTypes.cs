using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.LightHead;
using BioAssemblyBot.Core.Calibration.LightController;

namespace BioAssemblyBot.Core.LightController
{
    /// <summary>
    /// Event args class for triggering the light was turned on event.
    /// </summary>
    public struct LightControllerPowerEventArgs
    {
        /// <summary>
        /// Success is passed by the caller. The power-off event always reports true.
        /// </summary>
        public LightControllerPowerEventArgs(bool success)
        {
            Success = success;
        }

        #region Instance Properties

        /// <summary>
        /// Gets a value indicating whether the action succeeded.
        /// </summary>
        public bool Success { get; }

        #endregion Instance Properties
    }

    /// <summary>
    /// Specific individual light head usage
    /// </summary>
    public class LightHeadUsage
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="LightHeadUsage"/> class.
        /// </summary>
        /// <param name="usage">The usage.</param>
        /// <param name="lens">The lens.</param>
        /// <param name="distanceFromLensToTarget">The distance from lens to target.</param>
        /// <param name="irradiance">The irradiance.</param>
        public LightHeadUsage(LightHeadArmPositionEnum usage, Lens lens, float distanceFromLensToTarget, float irradiance)
        {
            // The irradiance given here is the value SetIrradiance stores for the ring light.
            Usage = usage;
            Lens = lens;
            DistanceFromLensToTarget = distanceFromLensToTarget;
            Irradiance = irradiance;
        }

        #endregion Constructors

        #region Instance Properties

        /// <summary>
        /// Gets the usage.
        /// </summary>
        /// <value>
        /// The usage.
        /// </value>
        public LightHeadArmPositionEnum Usage { get; }

        /// <summary>
        /// Gets the lens.
        /// </summary>
        /// <value>
        /// The lens.
        /// </value>
        public Lens Lens { get; }

        /// <summary>
        /// Gets the distance from lens to target.
        /// </summary>
        /// <value>
        /// The distance from lens to target.
        /// </value>
        public float DistanceFromLensToTarget { get; }

        /// <summary>
        /// Gets the irradiance.
        /// </summary>
        /// <value>
        /// The irradiance.
        /// </value>
        public float Irradiance { get; }

        #endregion Instance Properties
    }
}
