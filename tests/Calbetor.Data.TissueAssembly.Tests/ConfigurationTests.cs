/*
 * Tests saving and loading AutomatedTissueAssemblyConfiguration as JSON with SaveAsync and
 * LoadAsync. One test does a full round trip, one loads a file with a single key and checks that
 * everything else keeps its default, and one checks the errors for bad paths. Each test works on
 * its own temporary file and deletes it afterwards.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Calbetor.Data.TissueAssembly;
using CALBETOR.Core.Geometry;
using Xunit;

public class ConfigurationTests
{
    /// <summary>
    /// A new GUID name in the temp directory keeps each test's file apart from every other.
    /// </summary>
    private static string TempFile() => Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");

    [Fact]
    public async Task SaveThenLoadRoundTrips()
    {
        var path = TempFile();
        var cfg = new AutomatedTissueAssemblyConfiguration
        {
            WorkingAreaMinPoint = new Point3d(-100, -50, 0),
            WorkingAreaMaxPoint = new Point3d(100, 50, 80),
            TissueGripperServiceBaseUri = "http://127.0.0.1:5000",
            TissueGripperPickSpeed = 2.5,
            StorageBayTissueGripperPlacement = new SixAxisPoint(1, 2, 3, 4, 5, 6),
        };
        cfg.ComponentSources.Add(new TissueComponentSource { Name = "src1", ApproachPathName = "in", LowerToDetectDistance = 1.5, ToolPlacementBeforePicking = new SixAxisPoint(7, 8, 9, 0, 0, 180) });
        cfg.AssemblySites.Add(new TissueAssemblySite { Name = "site1", DepartPathName = "out", LowerToPlaceDistance = 0.75 });
        // File.Delete does nothing when the file is absent, so the cleanup is harmless even if
        // saving failed.
        try
        {
            await cfg.SaveAsync(path);
            var back = await AutomatedTissueAssemblyConfiguration.LoadAsync(path);

            Assert.Equal(cfg.WorkingAreaMaxPoint, back.WorkingAreaMaxPoint);
            Assert.Equal("http://127.0.0.1:5000", back.TissueGripperServiceBaseUri);
            Assert.Equal(2.5, back.TissueGripperPickSpeed);
            // The angle part of a SixAxisPoint must survive, not just its position.
            Assert.Equal(new PointUVW(4, 5, 6), back.StorageBayTissueGripperPlacement.UVW);
            var src = Assert.Single(back.ComponentSources);
            Assert.Equal(("src1", "in", 1.5), (src.Name, src.ApproachPathName, src.LowerToDetectDistance));
            Assert.Equal(new Point3d(7, 8, 9), src.ToolPlacementBeforePicking.XYZ);
            var site = Assert.Single(back.AssemblySites);
            Assert.Equal(("site1", "out", 0.75), (site.Name, site.DepartPathName, site.LowerToPlaceDistance));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task MissingKeysKeepDefaults()
    {
        var path = TempFile();
        // Only one key is written, so every other setting must come from the type's defaults.
        File.WriteAllText(path, "{\"TissueGripperCarrySpeed\": 7}");
        try
        {
            var back = await AutomatedTissueAssemblyConfiguration.LoadAsync(path);
            Assert.Equal(7, back.TissueGripperCarrySpeed);
            // The pump PWM frequency keeps its default of 10,000.
            Assert.Equal(10_000, back.TissueGripperPumpPwmFrequency);
            // The lists exist and are empty rather than null.
            Assert.NotNull(back.AssemblySites);
            Assert.Empty(back.ComponentSources);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task BadPathsAreRejected()
    {
        // A blank or empty path is refused with ArgumentException for both load and save.
        await Assert.ThrowsAsync<ArgumentException>(() => AutomatedTissueAssemblyConfiguration.LoadAsync(" "));
        await Assert.ThrowsAsync<ArgumentException>(() => new AutomatedTissueAssemblyConfiguration().SaveAsync(""));
        // A fresh temp name that was never written must fail with FileNotFoundException, not
        // return a default configuration.
        await Assert.ThrowsAsync<FileNotFoundException>(() => AutomatedTissueAssemblyConfiguration.LoadAsync(TempFile()));
    }
}
