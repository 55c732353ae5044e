/*
 * Round-trips the planar injection files through Newtonsoft JSON. One file is an injection set
 * with its needle-tip offset, motion settings and injections. The other is a cradle configuration
 * with approach and depart paths of SixAxisPoint. The tests also pin the defaults a file keeps
 * when keys are missing: unset points stay invalid, the crossing-distance range falls back to 15
 * and 70, and the approach path list exists even when absent.
 */
using Calbetor.Data.Injection.Planar;
using CALBETOR.Core.Geometry;
using Newtonsoft.Json;
using Xunit;

// The program reads and writes these files with JsonConvert (011 PlanarInjectionData).
public class PlanarInjectionDataTests
{
    [Fact]
    public void InjectionSetRoundTripsThroughJson()
    {
        var set = new PlanarInjectionSet { NeedleTipOffset = new Point3d(1.5, -2, 30), InsertSpeed = 4, InsertAcceleration = 5, WithdrawAcceleration = 6, InjectionAcceleration = 7 };
        set.Injections.Add(new PlanarInjection { InsertionPoint = new PointXZ(12.5, -3), InsertionAngleDegrees = 35, InsertionDepth = 2.25, InjectionVolume = 10, InjectionRate = 0.5 });
        // The second injection sets only its point and angle, and only the angle is checked after
        // reading back.
        set.Injections.Add(new PlanarInjection { InsertionPoint = new PointXZ(14, -3), InsertionAngleDegrees = -20 });

        var back = JsonConvert.DeserializeObject<PlanarInjectionSet>(JsonConvert.SerializeObject(set));

        Assert.Equal(set.NeedleTipOffset, back.NeedleTipOffset);
        // The 4.0 makes the array one of doubles, so it compares against the double properties.
        Assert.Equal(new[] { 4.0, 5, 6, 7 }, new[] { back.InsertSpeed, back.InsertAcceleration, back.WithdrawAcceleration, back.InjectionAcceleration });
        Assert.Equal(2, back.Injections.Count);
        var i = back.Injections[0];
        Assert.Equal((12.5, -3.0, 35.0, 2.25, 10.0, 0.5), (i.InsertionPoint.X, i.InsertionPoint.Z, i.InsertionAngleDegrees, i.InsertionDepth, i.InjectionVolume, i.InjectionRate));
        Assert.Equal(-20, back.Injections[1].InsertionAngleDegrees);
    }

    [Fact]
    public void CradleConfigurationRoundTripsAndKeepsUnsetPointsInvalid()
    {
        var cfg = new PlanarInjectionCradleConfiguration { InjectionPortStartPoint = new Point3d(10, 20, 30), MaximumPortCrossingDistanceFromStart = 55 };
        cfg.CradleApproachPath.Add(new SixAxisPoint(1, 2, 3, 90, 0, 180, RobotPartArm.Lefty));

        var back = JsonConvert.DeserializeObject<PlanarInjectionCradleConfiguration>(JsonConvert.SerializeObject(cfg));

        Assert.Equal(cfg.InjectionPortStartPoint, back.InjectionPortStartPoint);
        // Whatever marks a point or orientation as unset must survive writing and reading as JSON.
        Assert.False(Point3d.IsValid(back.InjectionPortEndPoint));
        Assert.False(PointUVW.IsValid(back.ToolOrientation));
        // Only the maximum was set, so the minimum keeps its default of 15.
        Assert.Equal((15.0, 55.0), (back.MinimumPortCrossingDistanceFromStart, back.MaximumPortCrossingDistanceFromStart));
        var p = Assert.Single(back.CradleApproachPath);
        Assert.Equal(new Point3d(1, 2, 3), p.XYZ);
        Assert.Equal(new PointUVW(90, 0, 180), p.UVW);
        Assert.Equal(RobotPartArm.Lefty, p.Arm);
        Assert.Empty(back.CradleDepartPath);
    }

    [Fact]
    public void CradleFileWithoutOptionalKeysKeepsDefaults()
    {
        // The file gives only the start point, with no crossing distances and no paths.
        var back = JsonConvert.DeserializeObject<PlanarInjectionCradleConfiguration>("{\"InjectionPortStartPoint\":{\"X\":1,\"Y\":2,\"Z\":3}}");
        Assert.Equal(new Point3d(1, 2, 3), back.InjectionPortStartPoint);
        // Missing keys leave both crossing distances at their defaults, 15 and 70.
        Assert.Equal((15.0, 70.0), (back.MinimumPortCrossingDistanceFromStart, back.MaximumPortCrossingDistanceFromStart));
        Assert.NotNull(back.CradleApproachPath);
    }
}
