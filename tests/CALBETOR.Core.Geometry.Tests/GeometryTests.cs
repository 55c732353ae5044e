/*
 * Unit tests pinning the geometry library to small hand-worked cases: point and vector arithmetic,
 * tolerant equality, grid interpolation, closest points between segments, triangle and circle
 * meshing, polyline joining, path decimation and tilt damping, coordinate frames, stage warping
 * and 1D clustering. Each test builds its inputs inline and shares no state with the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALBETOR.Core.Geometry;
using CALBETOR.Core.Geometry.Polyline;
using MathNet.Spatial.Euclidean;
using Xunit;

public class PointMathsTests
{
    [Fact]
    public void PointAndVectorMaths()
    {
        // (1,2,3) + (2,2,1) - (0,4,0) = (3,0,4), a 3-4-5 triangle, which is why the distance from
        // the origin below is exactly 5.
        var p = new Point3d(1, 2, 3) + new Point3d(2, 2, 1) - new Point3d(0, 4, 0);
        Assert.True(p.NearEqual(3f, 0f, 4f));
        Assert.Equal(5.0, p.Distance(Point3d.Origin), 5);
        Assert.True(new Vector(1, 0, 0).Cross(new Vector(0, 1, 0)).Values.NearEqual(0f, 0f, 1f));
        Assert.Equal(Math.PI / 2, new Vector(1, 0, 0).Angle(new Vector(0, 3, 0)), 5);
        Assert.Equal(0.0, new Vector(2, 3, 0).Angle(new Vector(4, 6, 0)), 3);
    }

    [Fact]
    public void EqualityIsWithinEpsilon()
    {
        // A 0.0005 difference in one coordinate compares equal and a 0.01 difference does not, so
        // the == tolerance lies between the two.
        Assert.True(new Point3d(1, 1, 1) == new Point3d(1.0005, 1, 1));
        Assert.False(new Point3d(1, 1, 1) == new Point3d(1.01, 1, 1));
        Assert.False(Point3d.IsValid(Point3d.InvalidPoint));
    }
}

public class GridInterpolationTests
{
    [Fact]
    public void PointOnLineSpacesCellsFromFirstToLast()
    {
        // With 3 cells the step is (last - first) / (3 - 1) = (5, 0, 2.5), so index 1 lands there;
        // with 5 cells, index 4 reaches last exactly.
        Assert.True(Point3d.PointOnLine(new Point3d(0, 0, 0), new Point3d(10, 0, 5), 3, 1).NearEqual(5f, 0f, 2.5f));
        Assert.True(Point3d.PointOnLine(new Point3d(0, 0, 0), new Point3d(10, 0, 0), 5, 4).NearEqual(10f, 0f, 0f));
        // One cell has no spacing: every index maps to first.
        Assert.True(Point3d.PointOnLine(new Point3d(1, 2, 3), new Point3d(10, 0, 0), 1, 7).NearEqual(1f, 2f, 3f));
    }

    [Fact]
    public void PointOnPlaneWalksFirstRowThenRows()
    {
        var first = new Point3d(0, 0, 0);
        var firstRowLast = new Point3d(90, 0, 0);
        var last = new Point3d(90, 60, 0);
        // The steps are 60 / (3 - 1) = 30 across rows and 90 / (4 - 1) = 30 along the row, so
        // indices 1 and 2 give (60, 30, 0), and indices 2 and 3 reach last.
        Assert.True(Point3d.PointOnPlane(first, firstRowLast, last, 3, 4, 1, 2).NearEqual(60f, 30f, 0f));
        Assert.True(Point3d.PointOnPlane(first, firstRowLast, last, 3, 4, 2, 3).NearEqual(90f, 60f, 0f));
    }
}

public class SegmentAndMeshTests
{
    [Fact]
    public void DistanceBetweenLinesGivesClosestPoints()
    {
        var l1 = new LineSegment(new Point3d(0, 0, 0), new Point3d(0, 10, 0));
        var l2 = new LineSegment(new Point3d(-5, 0, 1), new Point3d(5, 10, 1));
        // l2 reaches x 0 at y 5, one unit above l1, so the closest pair is (0,5,0) on l1 and
        // (0,5,1) on l2.
        var d = LineSegment.DistanceBetweenLines(l1, l2);
        Assert.True(d.a.NearEqual(0f, 5f, 0f), d.ToString());
        Assert.True(d.b.NearEqual(0f, 5f, 1f), d.ToString());

        var d2 = LineSegment.DistanceBetweenLines2D(new LineSegment(new Point3d(0, 0, 0), new Point3d(0, 10, 0)),
            new LineSegment(new Point3d(-5, -1, 0), new Point3d(5, 9, 0)));
        Assert.True(d2.a.NearEqual(0f, 4f) && d2.b.NearEqual(0f, 4f), d2.ToString());
    }

    [Fact]
    public void ClosestCircleIntersectionIsTheOneNearestTheStart()
    {
        // the segment enters the circle at x 1 and leaves it at x 5
        var segment = new LineSegment(new Point3d(0, 0, 0), new Point3d(10, 0, 0));
        Assert.True(segment.FindClosest2DCircleIntersections(new Point3d(3, 0, 0), 2).NearEqual(1f, 0f, 0f));
    }

    [Fact]
    public void DistanceBetweenLinesIsNullForParallelOrZeroLength()
    {
        var l1 = new LineSegment(new Point3d(0, 0, 0), new Point3d(0, 10, 0));
        Assert.Null(LineSegment.DistanceBetweenLines(l1, new LineSegment(new Point3d(1, 0, 0), new Point3d(1, 10, 0))));
        Assert.Null(LineSegment.DistanceBetweenLines(l1, new LineSegment(new Point3d(1, 1, 1), new Point3d(1, 1, 1))));
    }

    [Fact]
    public void TriangleIntersectPlaneCutsOrMisses()
    {
        // At z 5 the two edges rising to (0,10,10) are cut halfway, at (0,5,5) and (5,5,5); the
        // edge lying at z 0 never reaches the plane.
        var t = new Triangle(Point3d.ZAxis, new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(0, 10, 10) });
        var cut = t.IntersectPlane(5);
        Assert.Equal(2, cut.Length);
        Assert.Contains(cut, p => p.NearEqual(5f, 5f, 5f));
        Assert.Contains(cut, p => p.NearEqual(0f, 5f, 5f));
        Assert.Null(t.IntersectPlane(11));
        Assert.Null(t.IntersectPlane(-1));
        // Touching at a single vertex is no cut.
        Assert.Null(t.IntersectPlane(10));
    }

    [Fact]
    public void CircleMeshesTheFullTurnInThirtySixSteps()
    {
        // 36 points make a step of 10 degrees; the last point is the center plus the radius along
        // the first axis, (5 + 10, 5, 2).
        var circle = new Circle(new Point3d(5, 5, 2), 10, new Point3d(1, 0, 0), new Point3d(0, 1, 0));
        Assert.Equal(36, circle.Mesh.Count);
        Assert.Equal(36, circle.CircumferencePoints.Count);
        Assert.True(circle.CircumferencePoints[35].NearEqual(15f, 5f, 2f), circle.CircumferencePoints[35].ToString());
    }

    [Fact]
    public void AggregateJoinsLooseSegmentsIntoOneClosedCcwPolyline()
    {
        var p = new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 10, 0), new Point3d(0, 10, 0) };
        var lines = new List<LineSegment>
        {
            new LineSegment(p[0], p[1]), new LineSegment(p[3], p[2]), new LineSegment(p[1], p[2]), new LineSegment(p[0], p[3]),
        };
        // Aggregate empties the list it is given; the second and fourth segments run against the
        // square's direction, so the chain check below shows they were reversed.
        var result = Polyline.Aggregate(null, new List<Polyline>(), lines);
        Assert.Empty(lines);
        var poly = Assert.Single(result);
        Assert.Equal(4, poly.Lines.Count);
        Assert.True(poly.IsClosed());
        for (var i = 0; i + 1 < poly.Lines.Count; i++) Assert.Equal(poly.Lines[i].b, poly.Lines[i + 1].a);
        // The sum of (x2 - x1)(y2 + y1) is minus twice the signed area: the counter-clockwise
        // square gives 0 + 0 - 10·20 + 0 = -200.
        var area = poly.Lines.Sum(l => (l.b.X - l.a.X) * (l.b.Y + l.a.Y));
        Assert.True(area < 0);
    }

    [Fact]
    public void LinearJoinMergesOnlyCollinearTouchingSegments()
    {
        var lines = new List<LineSegment>
        {
            new LineSegment(new Point3d(0, 0, 0), new Point3d(5, 0, 0)),
            new LineSegment(new Point3d(5, 0, 0), new Point3d(9, 0, 0)),
            new LineSegment(new Point3d(9, 0, 0), new Point3d(9, 4, 0)),
        };
        // The first two segments share (5,0,0) on one line and merge into one ending at (9,0,0);
        // the third turns 90 degrees and stays apart.
        LineSegment.LinearJoin(ref lines);
        Assert.Equal(2, lines.Count);
        Assert.True(lines[0].b.NearEqual(9f, 0f, 0f));
        // The joint sits 0.1 off the axis, yet the pair still counts as collinear, and the join
        // moves left's end to the far point.
        var left = new LineSegment(new Point3d(0, 0, 0), new Point3d(-5, 0.1f, 0));
        Assert.True(left.LinearJoin(new LineSegment(new Point3d(-5, 0.1f, 0), new Point3d(-9, 0, 0))));
        Assert.True(left.b.NearEqual(-9f, 0f, 0f));
    }
}

public class PathTests
{
    [Fact]
    public void DecimateKeepsOnlyPointsOffTheChord()
    {
        var pts = new List<SixAxisPoint>
        {
            new SixAxisPoint(0, 0, 0, 0, 0, 0), new SixAxisPoint(1, 0.01, 0, 0, 0, 0), new SixAxisPoint(2, 0, 0, 0, 0, 0),
            new SixAxisPoint(3, 2, 0, 0, 0, 0), new SixAxisPoint(4, 0, 0, 0, 0, 0),
        };
        // x 1 lies 0.01 off the chord from x 0 to x 2, which is under 0.1, so it is dropped; x 2
        // stays because the chord to the peak at x 3 passes it at y ≈ 1.33.
        var result = CurveDecimation.Decimate(pts, 0.1);
        Assert.Equal(new[] { 0f, 2f, 3f, 4f }, result.Select(p => p.XYZ.X));
    }

    [Fact]
    public void DampenTiltChangesLimitsTurnPerDistance()
    {
        var normals = new[] { new Point3d(0, 0, 1), new Point3d(1, 0, 0) };
        // A 90 degree turn over a distance of 1 with a limit of 20 is held to 20 degrees, and no
        // point is added.
        Maths.DampenTiltChanges(new[] { new Point3d(0, 0, 0), new Point3d(1, 0, 0) }, normals, out var pts, out var ns, 20);
        Assert.Equal(2, pts.Count);
        Assert.Equal(20.0, new Vector3D(0, 0, 1).AngleTo(new Vector3D(ns[1].X, ns[1].Y, ns[1].Z)).Degrees, 3);

        // Far apart, the turn is allowed but split at unit distances into steps of at most the limit.
        Maths.DampenTiltChanges(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0) }, normals, out pts, out ns, 20);
        // Over 10 units, points are added at x 1 to 4, and the turn is shared evenly: 90 / 5 = 18
        // degrees a step.
        Assert.Equal(6, pts.Count);
        Assert.True(pts[1].NearEqual(1f, 0f, 0f) && pts[4].NearEqual(4f, 0f, 0f) && pts[5].NearEqual(10f, 0f, 0f));
        for (var i = 0; i < 5; i++)
            Assert.Equal(18.0, new Vector3D(ns[i].X, ns[i].Y, ns[i].Z).AngleTo(new Vector3D(ns[i + 1].X, ns[i + 1].Y, ns[i + 1].Z)).Degrees, 2);

        // A turn damped to exactly the limit per unit over a whole distance gets one step per unit, no point twice.
        foreach (var d in new[] { 2, 3, 5 })
        {
            Maths.DampenTiltChanges(new[] { new Point3d(0, 0, 0), new Point3d(d, 0, 0) }, normals, out pts, out ns, 10);
            Assert.Equal(d + 1, pts.Count);
        }
    }

    [Fact]
    public void CalculateOrientationClampsTilt()
    {
        // A vertical normal passes the angles through untilted as (30, 0, 180); the normal (1,0,1)
        // leans 45 degrees, and its tilt is clamped to magnitude 10.
        var level = Maths.CalculateOrientation(new Point3d(0, 0, 1), 30, 10, 10, 0, 180);
        Assert.True(level.NearEqual(30.0, 0.0, 180.0));
        Assert.False(Maths.IsTilted(level));
        var steep = Maths.CalculateOrientation(new Point3d(1, 0, 1), 0, 10, 10, 0, 180);
        Assert.Equal(10.0, Math.Abs(steep.V), 3);
        Assert.True(Maths.IsTilted(steep));
    }
}

public class FrameTests
{
    [Fact]
    public void LocalFrameRoundTripsToWorld()
    {
        // The frame sits at (100, 50, 10), turned 90 degrees, so world +10 in y reads as local +10
        // in x; a full six-axis point must round-trip within 0.01.
        var lcs = new RobotLocalCoordinateSystem(new SixAxisPoint(100, 50, 10, 90, 0, 0));
        Assert.True(lcs.FromWorld(new Point3d(100, 50, 10)).NearEqual(0f, 0f, 0f));
        var local = lcs.FromWorld(new Point3d(100, 60, 10));
        Assert.True(local.NearEqual(10f, 0f, 0f), local.ToString());
        var world = new SixAxisPoint(120, 40, 0, 30, 5, 170);
        var back = lcs.ToWorld(lcs.FromWorld(world));
        Assert.True(back.XYZ.NearEqual(world.XYZ, 0.01), back.ToString());
        Assert.True(back.UVW.NearEqual(world.UVW, 0.01), back.ToString());
    }

    [Fact]
    public void StageWarpMapsCornersAndRoundTrips()
    {
        // The four points are where the nominal corners at ±50, ±30 of a 100 by 60 stage really
        // sit, so (50, 30) maps exactly to (51, 32); an inner point round-trips to one decimal,
        // and a zero width throws.
        var warp = new RectangularStageWarp(100, 60, new Point2D(-49, 31), new Point2D(51, 32), new Point2D(-51, -29), new Point2D(49, -28));
        var corner = warp.Warp(new Point2D(50, 30));
        Assert.Equal(51, corner.X, 6);
        Assert.Equal(32, corner.Y, 6);
        var p = new Point2D(12, -7);
        var w = warp.Warp(p);
        var u = warp.Unwarp(w.X, w.Y);
        Assert.Equal(p.X, u.X, 1);
        Assert.Equal(p.Y, u.Y, 1);
        Assert.Throws<ArgumentOutOfRangeException>(() => new RectangularStageWarp(0, 60, corner, corner, corner, corner));
    }
}

public class ClusterTests
{
    [Fact]
    public void Cluster1DSplitsWhereTheGapExceedsVariance()
    {
        var data = new List<(double value, int hightPoint)> { (5.0, 3), (1.0, 1), (1.4, 2), (5.3, 4), (9.0, 5) };
        // Sorted, the values are 1.0, 1.4, 5.0, 5.3, 9.0; the gaps of 0.4 and 0.3 stay within 0.5
        // and join, while the gaps of 3.6 and 3.7 split, giving [1,2], [3,4], [5].
        var clusters = Cluster<double, int>.Cluster1D(data, 0.5);
        Assert.Equal(new[] { new[] { 1, 2 }, new[] { 3, 4 }, new[] { 5 } }, clusters.Select(c => c.Select(x => x.hightPoint).ToArray()));
        Assert.Empty(Cluster<double, int>.Cluster1D(null, 0.5));
    }
}
