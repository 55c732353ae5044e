using CALBETOR.Core.Geometry;
using Xunit;
public class Smoke { [Fact] public void T() { Assert.Equal(5.0, new Point3d(3,4,0).Distance(new Point3d(0,0,0)), 6); } }
