/*
 * Checks how a height map is built from a stage scan file: heights come out relative to the stage,
 * and the offset file is written and then read back. The constructor copies the default
 * calibration beside the core assembly and commits a point-on-stage Z of 3 through the writable
 * lock. Each test writes scan files at the paths `Paths.CreateFilename` gives for a fake stage,
 * then reads them back through `HeightMap.Load` or `ScannedStage`. The class is in the
 * "Calibration file" collection because it rewrites the shared calibration file. `Dispose` deletes
 * the scan and offset files for the class's own stage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Scanning;
using CALBETOR.Core.Geometry;
using Newtonsoft.Json;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>Height map from a stage scan file: heights above the stage, offset file written and reused.</summary>
    [Collection("Calibration file")]
    public sealed class HeightMapTests : IDisposable
    {
        /// <summary>
        /// The core assembly's folder, where the calibration file `calibration_.xml` is read from.
        /// </summary>
        private static readonly string BinFolder = Path.GetDirectoryName(typeof(CalibrationValues).Assembly.Location);
        /// <summary>
        /// A new name for each test instance, so this instance's scan and offset files do not
        /// collide with files from another test.
        /// </summary>
        private readonly IStage _stage = new Fake<IStage>(new Dictionary<string, object> { ["Name"] = "T" + Guid.NewGuid().ToString("N") }).Object;

        public HeightMapTests()
        {
            // Overwrites the calibration beside the core assembly with the default copied to the
            // test output, so every test starts from the same values.
            File.WriteAllText(Path.Combine(BinFolder, "calibration_.xml"), File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "calibration_Default.xml")));
            // The lock is released in `finally`, so a failing commit cannot leave the calibration
            // locked for later tests.
            var writable = CalibrationValues.GetWritableLock();
            try
            {
                writable.TipToStageOffset.PointOnStage = new Point3d(0, 0, 3);
                CalibrationValues.CommitWritableLock(writable);
            }
            finally { CalibrationValues.ReleaseWritableLock(); }
            // The scan files are written under `Paths.Root`, so it must exist before any test
            // writes to it.
            Directory.CreateDirectory(Paths.Root);
        }

        public void Dispose()
        {
            // Both files are deleted, because loading a scan writes an offset file beside it.
            File.Delete(Paths.CreateFilename(Paths.ScanHeightmap, _stage));
            File.Delete(Paths.CreateFilename(Paths.ScanHeightmapOffset, _stage));
        }

        [Fact]
        public void ScanRelativeToThePointOnStageBecomesHeightsAboveTheStage()
        {
            // Three samples 0.5 apart; the third has a NaN scan height and should be dropped from
            // the map.
            var scan = new ScanData
            {
                Spacing = 0.5, Width = 1, Depth = 0.5, ScanReference = ScanReferenceEnum.PointOnStageOffset,
                PointOnStageWorld = new Point3d(0, 0, 2), // the stage level model takes its Z from the scan
                Values = new List<ScanValue>
                {
                    new ScanValue { X = 0, Y = 0, ScanHeight = 12, Distance = 1.5 },
                    new ScanValue { X = 0.5, Y = 0, ScanHeight = 12, Distance = 1.0 },
                    new ScanValue { X = 1, Y = 0, ScanHeight = double.NaN, Distance = 1.0 },
                },
            };
            // The scan file is written where `HeightMap` looks for this stage's scan.
            File.WriteAllText(Paths.CreateFilename(Paths.ScanHeightmap, _stage), JsonConvert.SerializeObject(scan));
            // The only stage in the provider, so it must be the one reported as most recently
            // scanned.
            var physical = new Fake<IPhysicalProvider>(new Dictionary<string, object> { ["Stages"] = new List<IStage> { _stage } }).Object;
            Assert.Same(_stage, HeightMap.DetermineMostRecentlyScannedStage(physical));

            HeightMap map;
            // `Load` gives a stream of the map's JSON.
            using (var reader = new StreamReader(HeightMap.Load(_stage)))
                map = JsonConvert.DeserializeObject<HeightMap>(reader.ReadToEnd());

            var calibration = CalibrationValues.GetReadOnly();
            // `stage` is the Z of `PointOnStageWorld`; `offset` is the calibration's scan-data
            // offset, or 0 when none is set.
            double stage = 2, offset = calibration.Displacement.ScanDataOffset?.Z ?? 0;
            // Two points, not three: the NaN sample is left out.
            Assert.Equal(2, map.Points.Length);
            // Worked: 12 - 1.5 - 2 = 8.5, plus the calibration offset.
            Assert.Equal(12 - 1.5 - stage + offset, map.Points[0].Z, 4);
            Assert.Equal(12 - 1.0 - stage + offset, map.Points[1].Z, 4);
            Assert.Equal(0.5, map.Spacing);
            // The loaded scan now has a size above zero.
            Assert.True(HeightMap.Size(_stage) > 0);
        }

        [Fact]
        public void StageScanAtAnOrdinaryHeightGivesTheStagePlane()
        {
            // A 10 by 10 stage at Z 0 with its centre at (5, 5).
            var stage = new Fake<IStage>(new Dictionary<string, object>
            {
                ["Name"] = "T" + Guid.NewGuid().ToString("N"),
                ["Bounds"] = new CalibrationBoundary(new Point3d(0, 0, 0), new Point3d(10, 10, 0)),
                ["Center"] = new Point3d(5, 5, 0),
            }).Object;
            // A 6 by 6 grid every 2 units, each point at 20 - 0.5 = 19.5, so the stage plane is
            // flat at 19.5.
            var values = new List<ScanValue>();
            for (int x = 0; x <= 10; x += 2)
                for (int y = 0; y <= 10; y += 2)
                    values.Add(new ScanValue { X = x, Y = y, ScanHeight = 20, Distance = 0.5 });
            var file = Paths.CreateFilename(Paths.StageHeightmap, stage);
            // The stage plane file, which `ScannedStage` reads.
            File.WriteAllText(file, JsonConvert.SerializeObject(new ScanData { Values = values }));
            // a stage scan written without the point on the stage is measured from that plane
            var scan = Paths.CreateFilename(Paths.ScanHeightmap, stage);
            // One sample at (3, 7), measured at 22 - 0.5 = 21.5 and marked as taken relative to
            // the stage scan.
            File.WriteAllText(scan, JsonConvert.SerializeObject(new ScanData { ScanReference = ScanReferenceEnum.StageScan, Values = new List<ScanValue> { new ScanValue { X = 3, Y = 7, ScanHeight = 22, Distance = 0.5 } } }));
            try
            {
                // The stage height under (3, 7) comes from the flat plane: 20 - 0.5 = 19.5.
                Assert.Equal(19.5, new ScannedStage(stage).GetHeight(3, 7), 4);
                // Worked: the map point sits 21.5 - 19.5 = 2 above the plane, plus the calibration
                // offset.
                using (var reader = new StreamReader(HeightMap.Load(stage)))
                    Assert.Equal(2 + (CalibrationValues.GetReadOnly().Displacement.ScanDataOffset?.Z ?? 0), JsonConvert.DeserializeObject<HeightMap>(reader.ReadToEnd()).Points[0].Z, 4);
            }
            finally { File.Delete(file); File.Delete(scan); File.Delete(Paths.CreateFilename(Paths.ScanHeightmapOffset, stage)); }
        }
    }
}
