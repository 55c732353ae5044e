/*
 * Represents a path of pressure points that can be nested under a parent polyline, caches its XY
 * bounding box, and resamples itself into evenly spaced points. Setting Path recomputes
 * BoundingBox2D, and setting Parent keeps the old and new parents' Children lists in step.
 * GetChildrenToParentPaths walks each polyline with a nonempty TopLevelParentId up to its rootmost
 * ancestor. It then builds a PrintPolyline from the shortest XY segment between the two point
 * sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALBETOR.Core.Geometry;

namespace BioAssemblyBot.Printing;

[Serializable]
public class PrintPressurePolyline : IPrintFeature
{
    public const float LineWidthBias = 0.37f;

    public readonly List<PrintPressurePolyline> Children = new();

    private PrintPressurePolyline _parent;

    private List<PressurePoint> _path;

    /// <summary>
    /// Leaves Path null and TopLevelParentId empty, so HasParent is false until a parent Guid is
    /// assigned.
    /// </summary>
    public PrintPressurePolyline()
    {
        Id = Guid.NewGuid();
        TopLevelParentId = Guid.Empty;
    }

    public PrintPressurePolyline(IEnumerable<PressurePoint> points)
    {
        Id = Guid.NewGuid();
        TopLevelParentId = Guid.Empty;

        // Goes through the Path setter so BoundingBox2D is computed from the copied list.
        Path = points.ToList();
    }

    public Guid Id { get; set; }
    public Guid TopLevelParentId { get; set; }

    /// <summary>
    /// Depends only on the Guid, not on Parent; the two are set independently.
    /// </summary>
    public bool HasParent => TopLevelParentId != Guid.Empty;

    public PrintPressurePolyline Parent
    {
        get => _parent;
        set
        {
            // Returning early on the same parent keeps this instance from being added to Children
            // twice.
            if (_parent == value) return;
            _parent?.Children.Remove(this);
            _parent = value;
            _parent?.Children.Add(this);
        }
    }

    public List<PressurePoint> Path
    {
        get => _path;
        set
        {
            _path = value;
            var minX = float.MaxValue;
            var maxX = float.MinValue;
            var minY = float.MaxValue;
            var maxY = float.MinValue;
            // An empty list leaves the box inverted, with minimums at float.MaxValue and maximums
            // at float.MinValue; both Z bounds are fixed at 0.
            foreach (var p in _path)
            {
                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;

                if (p.Y < minY) minY = p.Y;
                if (p.Y > maxY) maxY = p.Y;
            }

            BoundingBox2D = new BoundingBox(minX, minY, 0, maxX, maxY, 0);
        }
    }

    public BoundingBox BoundingBox2D { get; set; }

    public float PrintAtZ
    {
        get
        {
            // Recomputed on every read as the highest point Z; an empty path yields
            // float.MinValue.
            var z = float.MinValue;
            foreach (var p in Path)
            {
                if (p.Z > z) z = p.Z;
            }

            return z;
        }
    }

    public static List<PrintPolyline> GetChildrenToParentPaths(List<PrintPressurePolyline> printPolylines)
    {
        // Despite its name this list holds the children, selected by a nonempty TopLevelParentId.
        var parentPolylines = printPolylines.Where(p => p.HasParent).ToList();

        var childToParentPaths = new List<PrintPolyline>();

        foreach (var childPrintPolyline in parentPolylines)
        {
            var parentPolyline = childPrintPolyline;

            // Climbs until it reaches an ancestor whose Parent is null, so the segment joins the
            // child to its rootmost ancestor rather than its direct parent.
            do
            {
                parentPolyline = parentPolyline.Parent;
            } while (parentPolyline.Parent != null);

            // The result is the shortest segment between the two paths, not the longest.
            var longestLine = parentPolyline.GetMinDistanceLine(childPrintPolyline);

            childToParentPaths.Add(new PrintPolyline(longestLine));
        }

        return childToParentPaths;
    }

    /// <summary>
    /// Compares every child point with every parent point, so cost grows with the product of the
    /// two path lengths. The strict comparison keeps the first pair found at the minimum, and null
    /// comes back if either path is empty. The segment runs from the child point to the parent
    /// point.
    /// </summary>
    private LineSegment GetMinDistanceLine(PrintPressurePolyline anotherPrintPolyline)
    {
        LineSegment minLineSegment = null;
        var minDistanceSquared = double.MaxValue;

        foreach (var tForChild in anotherPrintPolyline.Path)
        foreach (var tForParent in Path)
        {
            var distanceSquared = tForChild.ToPoint().DistanceSqr2d(tForParent.ToPoint());
            if (distanceSquared >= minDistanceSquared) continue;

            minDistanceSquared = distanceSquared;
            minLineSegment = new LineSegment(tForChild.ToPoint(), tForParent.ToPoint());
        }

        return minLineSegment;
    }

    public Point3d[] BuildEvenlySpacedPaths(double spacing, double z = 0.0)
    {
        // Path needs at least one point, because its first entry seeds the output.
        var newDenseSplinePts = new List<Point3d> { _path[0].ToPoint() };

        var i = 1;
        // Comparing squared distances skips the square root for segments short enough to keep
        // unchanged.
        var intervalsSquared = spacing * spacing;
        for (; i < Path.Count(); i++)
        {
            var distancen1n = _path[i - 1].ToPoint().DistanceSqr2d(_path[i].ToPoint());

            //If the distance between two points is greater than spacing, divide into even segments.
            if (distancen1n <= intervalsSquared)
            {
                newDenseSplinePts.Add(_path[i].ToPoint());
                continue;
            }

            distancen1n = Math.Sqrt(distancen1n);

            var directionVector = _path[i].ToPoint() - _path[i - 1].ToPoint();
            var phi = Math.Atan2(directionVector.Y, directionVector.X); //Find the angle to the next point.
            var cosPhi = Math.Cos(phi); //Find the cos component in X
            var sinPhi = Math.Sin(phi); //Find the sin component in Y

            // Subdivided points are offset from the start vertex's X and Y along the unit
            // direction given by cos and sin of phi.
            var xn1 = _path[i - 1].X;
            var yn1 = _path[i - 1].Y;

            //n1-n2-n3
            //i-1 - i - i+1
            //this moves from n1->n2 then starts on n2->n3.
            var currentDistanceAlongLine = 0.0;
            // Rounding up keeps each step at most spacing; for example a 2.5 segment with spacing
            // 1 gives 3 steps of about 0.833.
            var subs = Math.Ceiling(distancen1n / spacing);

            var currentDistanceSpace = distancen1n / subs;
            // Reserves room for the points this segment will add.
            newDenseSplinePts.Capacity = (int)(newDenseSplinePts.Count + subs);
            // The walk starts at distance 0, so the segment's start vertex is emitted again. With
            // the example steps it places points near 0, 0.833, 1.667 and, rounding permitting,
            // 2.5, each at the first point's Z.
            while (currentDistanceAlongLine <= distancen1n)
            {
                var newPt = new Point3d(xn1 + currentDistanceAlongLine * cosPhi,
                    yn1 + currentDistanceAlongLine * sinPhi, _path[0].Z);
                newDenseSplinePts.Add(newPt);
                // After the point at 2.5 the counter reaches about 3.33, past 2.5 plus half a step
                // (about 2.92). The end vertex is then added below only on the last segment. If
                // rounding instead stops the loop with the counter just above 2.5, the vertex is
                // added there.
                currentDistanceAlongLine += currentDistanceSpace;
            }

            // The first condition always holds after the loop. The end vertex is appended on the
            // last segment, or where rounding stopped the loop a step short of it.
            if (currentDistanceAlongLine > distancen1n && (i == Path.Count - 1 || currentDistanceAlongLine < distancen1n + currentDistanceSpace / 2)) newDenseSplinePts.Add(_path[i].ToPoint());
        }

        return newDenseSplinePts.ToArray();
    }
}
