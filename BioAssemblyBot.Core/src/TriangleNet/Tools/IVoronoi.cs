/*
 * Exposes a Voronoi diagram's points as an array and its regions as a list, both through get-only
 * properties.
 */
using BioAssemblyBot.Core.TriangleNet.Geometry;
using System.Collections.Generic;

namespace BioAssemblyBot.Core.TriangleNet.Tools
{
    public interface IVoronoi
    {
        TriangleNetPoint[] TriangleNetPoints { get; }

        List<VoronoiRegion> Regions { get; }
    }
}
