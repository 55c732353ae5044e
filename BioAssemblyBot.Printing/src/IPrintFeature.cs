/*
 * Defines a printable feature with Guid identity, parent link, print height and evenly spaced
 * resampling.
 */
using System;
using CALBETOR.Core.Geometry;

namespace BioAssemblyBot.Printing;

public interface IPrintFeature
{
    Guid Id { get; set; }
    Guid TopLevelParentId { get; set; }
    bool HasParent { get; }
    float PrintAtZ { get; }

    Point3d[] BuildEvenlySpacedPaths(double spacing, double z = 0.0);
}
