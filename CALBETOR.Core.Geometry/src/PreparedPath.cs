/*
 * Collects a sequence of path steps into an array and rejects a null sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALBETOR.Core.Geometry
{
    public class PreparedPath
    {
        public IPreparedPathStep[] Steps { get; }

        public PreparedPath(IEnumerable<IPreparedPathStep> steps)
        {
            if (steps == null)
            {
                throw new ArgumentNullException(nameof(steps));
            }

            // ToArray enumerates the sequence once, so later changes to the source collection do
            // not reach Steps.
            Steps = steps.ToArray();
        }
    }
}
