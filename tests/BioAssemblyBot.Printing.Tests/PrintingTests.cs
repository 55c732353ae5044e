/*
 * Exercises the print-path model and the G-code helpers. Each feature shape is turned into evenly
 * spaced points. A layer is cut into segments and tube segments and read back equal from
 * XmlSerializer. Nested polyline contours are linked and opened into one continuous path. The
 * StringBuilder G-code extensions and the wear-test and stage-level generators are checked against
 * exact command text, so any change to number formatting or line breaks breaks these tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using BioAssemblyBot.Printing;
using BioAssemblyBot.Printing.GCode;
using CALBETOR.Core.Geometry;
using CALBETOR.Core.Geometry.Polyline;
using Xunit;

public class PrintPathTests
{
    // Consecutive repeats dropped, then every step must be the same length.
    static void AssertEvenSteps(Point3d[] points, double step)
    {
        var distinct = points.Where((p, i) => i == 0 || p != points[i - 1]).ToList();
        // Distances are compared to three decimal places because the spacing is computed in
        // floating point.
        for (var i = 1; i < distinct.Count; i++) Assert.Equal(step, distinct[i].Distance(distinct[i - 1]), 3);
    }

    [Fact]
    public void EachShapeGivesEvenlySpacedPoints()
    {
        // A dot yields a single point at its own X and Y, but with Z taken from the 7 passed in
        // rather than its own 3.
        Assert.Equal(new[] { new Point3d(1, 2, 7) }, new PrintDot(1, 2, 3).BuildEvenlySpacedPaths(0.5, 7));

        // The line is 10 long and the step is 3. Rounding 10 / 3 up gives 4 steps of 2.5, hence 5
        // points, and every Z becomes the 4 passed in.
        var line = new PrintLine(new Point3d(0, 0, 1), new Point3d(10, 0, 1)).BuildEvenlySpacedPaths(3, 4);
        Assert.Equal(5, line.Length);
        Assert.All(line, p => Assert.Equal(4f, p.Z));
        AssertEvenSteps(line, 2.5);

        // A quarter arc of radius 10 is about 15.71 long, so a step of 1 cannot fit exactly. Only
        // the exact ends, the radius and a bound on each chord are checked.
        var arc = new PrintArc(new Point3d(0, 0, 0), 10, 0, Math.PI / 2).BuildEvenlySpacedPaths(1);
        Assert.Equal(new Point3d(10, 0, 0), arc.First());
        Assert.Equal(new Point3d(0, 10, 0), arc.Last());
        Assert.All(arc, p => Assert.Equal(10, p.Length2D, 3));
        Assert.All(arc.Skip(1).Zip(arc, (a, b) => a.Distance(b)), d => Assert.InRange(d, 0.1, 1.0));

        // The circumference is about 62.83, so rounding up gives 63 steps and 64 points, the last
        // repeating the first to close the loop.
        var circle = new PrintCircle(new Point3d(0, 0, 0), 10).BuildEvenlySpacedPaths(1);
        Assert.Equal(64, circle.Length);
        Assert.Equal(circle.First(), circle.Last());

        var corners = new[] { new Point3d(0, 0, 1), new Point3d(10, 0, 1), new Point3d(10, 4, 1) };
        var polyline = new PrintPolyline(corners).BuildEvenlySpacedPaths(3);
        Assert.Equal(corners.Last(), polyline.Last());
        Assert.Contains(corners[1], polyline);
        // The spacing check stops at seven points, so the 4-long second leg is not held to the 2.5
        // step of the 10-long first leg.
        AssertEvenSteps(polyline.Take(7).ToArray(), 2.5);

        // Same corners with a pressure of 50 each, so pressure must not change where the points
        // fall.
        var pressure = new PrintPressurePolyline(corners.Select(p => new PressurePoint(0, p.X, p.Y, p.Z, 50)));
        Assert.Equal(polyline, pressure.BuildEvenlySpacedPaths(3));
    }

    [Fact]
    public void DensePathsKeepACornerWhoseStepsAddUpPastIt()
    {
        // 6.5 in seven equal steps sums to just over 6.5, and a short segment follows the corner.
        var corners = new[] { new Point3d(0, 0, 1), new Point3d(6.5, 0, 1), new Point3d(6.5, 0.5, 1) };
        Assert.Contains(corners[1], new PrintPolyline(corners).BuildEvenlySpacedPaths(1));
        // The pressure polyline must keep the corner under the same overshoot.
        Assert.Contains(corners[1], new PrintPressurePolyline(corners.Select(p => new PressurePoint(0, p.X, p.Y, p.Z, 50))).BuildEvenlySpacedPaths(1));
    }

    [Fact]
    public void LayerCutsIntoSegmentsAndReadsBackEqualFromXml()
    {
        var layer = new PrintLayer { Z = 1.5f };
        layer.Features.Add(new PrintLine(new Point3d(0, 0, 1), new Point3d(3, 0, 1)));
        layer.Features.Add(new PrintPolyline(new[] { new Point3d(3.1, 0, 1), new Point3d(3.1, 2, 1) }));
        layer.Features.Add(new PrintPressurePolyline(new[] { new PressurePoint(0, 9, 0, 1, 20), new PressurePoint(0, 9, 3, 1, 40) }));
        layer.Features.Add(new PrintCircle(new Point3d(20, 0, 1), 2));

        layer.GenerateSegments(1, 1, 0.2, out var segments);
        Assert.Equal(4, segments.Count);
        // The line's end (3,0) lies 0.1 from the polyline's start, so it is dropped.
        Assert.Equal(new[] { new Point3d(0, 0, 1), new Point3d(1, 0, 1), new Point3d(2, 0, 1) }, segments[0].Points);
        // Each segment carries the Id of the feature it was cut from.
        Assert.Equal(layer.Features[0].Id, segments[0].Id);

        layer.GenerateTubeSegments(out var tubes);
        Assert.Equal(3, tubes.Count); // a circle has no tube segment
        // Feature order is kept and the circle yields no tube segment, so the third tube comes
        // from the pressure polyline. Its 20 and 40 are the pressures of its two points.
        Assert.Equal(new[] { 20.0, 40.0 }, tubes[2].PressurePercentages);

        var serializer = new XmlSerializer(typeof(PrintLayer));
        var xml = new StringWriter();
        serializer.Serialize(xml, layer);
        var back = (PrintLayer)serializer.Deserialize(new StringReader(xml.ToString()));

        Assert.Equal(1.5f, back.Z);
        // Matching types mean the serializer restores each feature subclass, not just the base
        // type.
        Assert.Equal(layer.Features.Select(f => f.GetType()), back.Features.Select(f => f.GetType()));
        Assert.Equal(layer.Features.Select(f => f.Id), back.Features.Select(f => f.Id));
        back.GenerateSegments(1, 1, 0.2, out var backSegments);
        // Rebuilding segments from the copy checks the stored geometry as a whole rather than
        // field by field.
        Assert.Equal(segments.Select(s => s.Points), backSegments.Select(s => s.Points));
        back.GenerateTubeSegments(out var backTubes);
        Assert.Equal(tubes.Select(s => s.PressurePercentages), backTubes.Select(s => s.PressurePercentages));
    }

    /// <summary>
    /// A square of side 2 × half centred on the origin, listed counter-clockwise without repeating
    /// the first corner.
    /// </summary>
    static PrintPolyline Square(double half) => new PrintPolyline(new[] {
        new Point3d(-half, -half, 0), new Point3d(half, -half, 0), new Point3d(half, half, 0), new Point3d(-half, half, 0) });

    [Fact]
    public void NestedContoursJoinIntoOneContinuousPrint()
    {
        var outer = Square(10);
        var inner = Square(4);
        // Only the outer square is marked with a top-level parent id, and the inner one is passed
        // first so the reordering can be seen.
        outer.TopLevelParentId = Guid.NewGuid();
        var linked = PrintPolyline.CreateChildrenToParentPaths(new List<PrintPolyline> { inner, outer }, new List<Polyline>(), 0.4, true);
        Assert.Equal(new[] { outer, inner }, linked); // largest first
        // The squares are 6 apart on every side, so many links are equally short. The test pins
        // the chosen one, stored on the child: from (4, -10) on the outer bottom edge straight up
        // to the inner corner (4, -4).
        var link = inner.ShortestDistance;
        Assert.Equal(new Point3d(4, -10, 0), link.a);
        Assert.Equal(new Point3d(4, -4, 0), link.b);

        // The outer polyline is replaced by a new opened one, while the inner object is kept and
        // its Path rewritten in place.
        var joined = PrintPolyline.ModifyParentLinesForContinuousPrint(linked);
        Assert.DoesNotContain(outer, joined);
        var openOuter = joined.Single(p => p != inner);
        // The tolerance scales with the 0.4 passed to CreateChildrenToParentPaths, plus a small
        // allowance for rounding.
        var margin = 0.185 * 0.4 + 1e-3;
        // The outer loop is opened at the link: it runs from beside the link round every corner back to beside it,
        // and the inner loop is opened at the other end of the link.
        Assert.InRange(openOuter.Path.First().Distance(link.a), 0, margin);
        Assert.InRange(openOuter.Path.Last().Distance(link.a), 0, margin);
        Assert.All(outer.Path, corner => Assert.Contains(corner, openOuter.Path));
        Assert.InRange(inner.Path.First().Distance(link.b), 0, margin);
        Assert.InRange(inner.Path.Last().Distance(link.b), 0, margin);
    }
}

public class GCodeTests
{
    [Fact]
    public void PrimitivesAndEndScript()
    {
        var b = new StringBuilder();
        // The speed 2.5 is written as F150, 60 times larger, and the coordinates are written to
        // three decimals.
        b.GoQuickly(1, 2, 3, 2.5);
        // GoQuickly ends its command without a line break, unlike the commands after it, so one is
        // added by hand.
        b.Append('\n');
        // Only the axes passed as true, X and Z, are named after G28.
        b.Home(true, false, true);
        // The pressure is written as three digits with leading zeros.
        b.SetPressure(5);
        b.SetCoordinateMode(CoordinateMode.Relative);
        // ToolChange begins with G90, so the relative mode set just before does not apply to its
        // own move.
        b.ToolChange(2, engageTurret: false);
        b.DisableMotor(Motor.ToolChange);
        Assert.Equal("G0 X1.000 Y2.000 Z3.000 F150\nG28 XZ\nM200 S005\nG91\nG90\nG1 X-75.000 Y75.000 F1980\nM6 T102\nM Motor Name: A Off\n", b.ToString());

        // The end script first sets the pressure to zero, then sends M200.
        Assert.Equal(new[] { "M200 S000", "M200" }, GCodeGeneratorBase.GenerateEnd());
    }

    [Fact]
    public void WearTestRepeatsItsBodyBetweenBeginAndEnd()
    {
        // The begin block itself ends in G28 T, and a count of 2 repeats a body of one G28 T, so
        // three appear before the three end commands.
        var commands = WearTestGCodeGenerator.Generate(WearTestEnum.MoveHome, 2, 10, 50, new List<SixAxisPoint>());
        Assert.Equal(new[] { "M999", "G21", "G90", "M200 S000", "M17", "G28 T", "G28 T", "G28 T", "M200 S000", "G28 Z", "M200" }, commands);
    }

    /// <summary>
    /// Places count points 60° apart on a radius-50 circle at height z, each with its sixth value
    /// set to its angle in radians. Six points make a full ring.
    /// </summary>
    static List<SixAxisPoint> FlatStage(int count, double z) => Enumerable.Range(0, count)
        .Select(i => new SixAxisPoint(50 * Math.Cos(i * Math.PI / 3), 50 * Math.Sin(i * Math.PI / 3), z, 0, 0, (float)(i * Math.PI / 3))).ToList();

    [Fact]
    public void StageLevelTestVisitsTwelvePointsAboveTheStage()
    {
        // The first moves are 30 from the centre at 90° and 60° (15 and 25.981 are 30·cos 60° and
        // 30·sin 60°). The 12 visits run 30° apart from 90° round to 120°, each at Z 2 and then Z
        // 8.
        var commands = StageLevelTestGCodeGenerator.Generate(10, 50, FlatStage(6, 2));
        Assert.Equal(new[] { "M999", "G21", "G90", "M200 S000", "M17", "G28 T", "M8 N1" }, commands.Take(7));
        // Moves carry no newline of their own, so the 24 moves share the line of the next command.
        Assert.StartsWith("G0 X0.000 Y30.000 Z2.000 F300G0 X0.000 Y30.000 Z8.000 F300G0 X15.000 Y25.981 Z2.000 F300", commands[7]);
        Assert.EndsWith("G0 X-15.000 Y25.981 Z8.000 F300M200 S000", commands[7]);
        Assert.Equal(new[] { "G28 Z", "M200" }, commands.Skip(8));
        // The wear test hands its stage-level member to the same generator.
        Assert.Equal(commands, WearTestGCodeGenerator.Generate(WearTestEnum.StageLevel, 1, 10, 50, FlatStage(6, 2)));
    }

    [Fact]
    public void MistakesAreRefused()
    {
        // Six stage points are accepted above, and five are refused.
        Assert.Throws<NotSupportedException>(() => StageLevelTestGCodeGenerator.Generate(10, 50, FlatStage(5, 2)));
        // The points are null here, so the refusal depends only on the Unknown member.
        Assert.Throws<NotSupportedException>(() => WearTestGCodeGenerator.Generate(WearTestEnum.Unknown, 1, 10, 50, null));
        Assert.Throws<NotSupportedException>(() => new StringBuilder().DisableMotor(Motor.Unknown));
        Assert.Throws<NotSupportedException>(() => new StringBuilder().SetCoordinateUnits(CoordinateUnitMode.Unknown));
    }
}
