/*
 * Extends PrintPolyline with a serializable list of normals; the parameterless constructor leaves
 * Normals null.
 */
using CALBETOR.Core.Geometry;
using System.Collections.Generic;

namespace BioAssemblyBot.Printing;

[System.Serializable]
public class PrintPolylineNormals : PrintPolyline
{
    public PrintPolylineNormals()
    {
        
    }
    public List<Point3d> Normals { get; set; }
}
