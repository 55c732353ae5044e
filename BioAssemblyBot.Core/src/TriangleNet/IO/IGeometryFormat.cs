/*
 * Reads input geometry from a file given by its name.
 */
using BioAssemblyBot.Core.TriangleNet.Geometry;

namespace BioAssemblyBot.Core.TriangleNet.IO
{
    public interface IGeometryFormat
    {
        InputGeometry Read(string filename);
    }
}
