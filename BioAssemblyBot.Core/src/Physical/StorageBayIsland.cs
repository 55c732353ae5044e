/*
 * Builds one bounding box that encloses every calibrated storage bay, but only on Series500
 * machines. The box runs from the smallest bay X and Y minimums and the cage floor Z up to the
 * largest bay X, Y and Z maximums.
 */
using System.Linq;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration;

namespace BioAssemblyBot.Core.Physical
{
    public class StorageBayIsland : PhysicalObject
    {
        public StorageBayIsland(IPhysicalProvider physical, CalibrationValues calibrationValues)
            : base(physical)
        {
            // Any other series, or calibration values whose bay list is null or empty, leaves
            // BoundingBox null.
            if (PhysicalProvider.ModelSeries == ModelSeries.Series500 && calibrationValues?.StorageBays?.Bays.Length > 0)
                BoundingBox = new BoundingBox(calibrationValues.StorageBays.Bays.Min(o => o.Min.X),
                                              calibrationValues.StorageBays.Bays.Min(o => o.Min.Y),
                                              PhysicalProvider.Cage.Min.Z,
                                              calibrationValues.StorageBays.Bays.Max(o => o.Max.X),
                                              calibrationValues.StorageBays.Bays.Max(o => o.Max.Y),
                                              calibrationValues.StorageBays.Bays.Max(o => o.Max.Z));
            else
                BoundingBox = null;
        }
    }
}
