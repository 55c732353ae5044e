using System.Collections.Generic;
using CALBETOR.Core.Geometry;

namespace Calbetor.Data.Injection.Planar
{
    /// <summary>
    /// Groups injections that share one needle tip offset and one set of motion settings. The speed
    /// and acceleration values apply to every injection in the list, and they default to zero until
    /// assigned.
    /// </summary>
    public sealed class PlanarInjectionSet
    {
        /// <summary>
        /// Gets or sets the needle tip offset.
        /// </summary>
        public Point3d NeedleTipOffset { get; set; }

        /// <summary>
        /// Gets or sets the speed of insertion using the default units.
        /// </summary>
        public double InsertSpeed { get; set; }

        /// <summary>
        /// Gets or sets the acceleration of insertion using the default units.
        /// </summary>
        public double InsertAcceleration { get; set; }

        /// <summary>
        /// Gets or sets the acceleration of withdraw using the default units.
        /// </summary>
        public double WithdrawAcceleration { get; set; }

        /// <summary>
        /// Gets or sets the acceleration of injection flow.
        /// </summary>
        public double InjectionAcceleration { get; set; }

        /// <summary>
        /// Gets or sets the collection of injections to be performed.
        /// </summary>
        public List<PlanarInjection> Injections { get; set; } = new List<PlanarInjection>();
    }
}
