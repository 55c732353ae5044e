using System.Collections.Generic;
using System.Linq;

namespace CALBETOR.Core.Geometry
{

    /// <summary>
    /// The type arguments must support comparison and addition at run time, since those operations
    /// are resolved dynamically.
    /// </summary>
    public static class Cluster<T, U>
    {
        /// <summary>
        /// Clusters databased on a variance. Groups items together that are => variance and seperates all others
        /// </summary>
        /// <param name="oneDimensionalData">incoming data. Each tuple must have same values in for ease of life</param>
        /// <param name="varianceBetweenClusters">variance used to seperate values</param>
        /// <returns>A list of list of clusetered data</returns>
        public static List<List<(T value, U hightPoint)>> Cluster1D(List<(T value, U hightPoint)> oneDimensionalData, T varianceBetweenClusters)
        {
            var clusters = new List<List<(T value, U hightPoint)>>();

            if (oneDimensionalData == null || !oneDimensionalData.Any())
            {
                return clusters;
            }
            // Sorts the caller's list in place, by value first and then by the second element.
            oneDimensionalData.Sort();
            (T value, U hightPoint) previousPoint = oneDimensionalData[0];
            var currentCluster = new List<(T value, U hightPoint)> { previousPoint };

            for (int i = 1; i < oneDimensionalData.Count; i++)
            {
                var currentPoint = oneDimensionalData[i];
                //determine if it is within the variance.

                if (currentPoint.value <= (dynamic)previousPoint.value + (dynamic)varianceBetweenClusters)
                {
                    currentCluster.Add(currentPoint);
                }
                else
                {
                    clusters.Add(currentCluster);
                    currentCluster = new List<(T value, U hightPoint)> { currentPoint };
                }

                previousPoint = currentPoint;
            }
            // The last open cluster is closed here, so non-empty input always yields at least one
            // cluster.
            clusters.Add(currentCluster);

            return clusters;
        }
    }
}
