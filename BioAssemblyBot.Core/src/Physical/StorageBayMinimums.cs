using System;
using System.Collections.Generic;
using System.Linq;
using CALBETOR.Core.Geometry;

namespace BioAssemblyBot.Core.Physical
{
    /// <summary>
    /// A storage bay's minimum points from its calibration entry. The series-400 moves order the
    /// bays by the total distance from the robot to these points.
    /// </summary>
    [Serializable]
    public class StorageBayMinimums
    {
        public List<Point3d> Points { get; set; } = new List<Point3d>();

        public double GetTotalDistanceMm(Point3d position)
        {
            return Points.Sum(p => p.Distance(position));
        }
    }
}
