/*
 * Defines a slicer over one fabricated entity. It reports progress through SlicingProgressChanged
 * with a string, a float and a SliceState. It also exposes the entity's bounds, center, material
 * and slice count, and returns a slice's Z by index. Slice contents near a given Z come back
 * through two out lists, with a bool result.
 */
using System;
using System.Collections.Generic;
using CALBETOR.Core.Geometry.Polyline;
using BioAssemblyBot.Core;

namespace BioAssemblyBot.Printing;

public interface IEntitySlicer
{
    event EventHandler<Tuple<string, float, SliceState>> SlicingProgressChanged;
    float GenerationProgress { get; }
    SliceState GenerationSliceState { get; }

    bool IsComplete { get; set; }
    string RequestName { get; }

    bool GetSliceNearZ(double z, out List<PrintPolyline> polylines, out List<Polyline> geometry);
    int NumSlices { get; }
    double MaxZ { get; }
    double MinZ { get; }
    double MaxY { get; }
    double MinY { get; }
    double MaxX { get; }
    double MinX { get; }

    double CenterX { get; }
    double CenterY { get; }
    double CenterZ { get; }

    MaterialProperty Material { get; }
    int FabricatedEntityIndex { get; }

    double GetSliceZ(int slicerIdx);
}
