namespace BioAssemblyBot.Core.Provider
{
    /// <summary>
    /// Settings the robot provider hands to the orchestrations. Nothing in the suite sets them,
    /// so each keeps its plain default.
    /// </summary>
    public class DataAccessor
    {
        /// <summary>
        /// When set, no move into a bay well is allowed. Default false: moves are allowed.
        /// </summary>
        public bool ForceNoMovementInWell { get; set; }
    }
}
