/*
 * Checks the calibration store and the physical model built from it. The constructor copies the
 * shipped default calibration over the working file and commits a writable lock so the cached copy
 * is refreshed. Most tests then read that calibration, edit the object in memory and build a
 * PhysicalProvider over a MicrocontrollerBoard made from its channels; others drive the store
 * itself through lock, commit and release. The microplate and wash-station tests touch data files
 * under Paths instead and put their former content back in finally, and Dispose deletes the
 * version backups an upgrade leaves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Containers;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.Robots;
using BioAssemblyBot.Epson;
using EpsonController;
using MicrocontrollerStandIn;
using System.Net;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    // The calibration is a process-wide file beside BioAssemblyBot.Core.dll (no CalibrationSuffixBot
    // setting here, so calibration_.xml), so these tests share one collection and run in turn.
    [Collection("Calibration file")]
    public class CalibrationAndPhysicalModelTests : IDisposable
    {
        private static readonly string BinFolder = Path.GetDirectoryName(typeof(CalibrationValues).Assembly.Location);
        private static readonly string CalibrationFile = Path.Combine(BinFolder, "calibration_.xml");
        /// <summary>
        /// Read once per process from the test output folder, which need not be BinFolder; every
        /// test begins from this text, and the upgrade tests change only its version attribute.
        /// </summary>
        private static readonly string Shipped = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "calibration_Default.xml"));

        /// <summary>
        /// xUnit builds a new instance for each test, so this reset runs before every test and no
        /// saved speed or upgraded version carries over from the previous one.
        /// </summary>
        public CalibrationAndPhysicalModelTests()
        {
            File.WriteAllText(CalibrationFile, Shipped);
            // A commit stamps the in-process cache, so the next read-only call reads the file again.
            var writable = CalibrationValues.GetWritableLock();
            // The commit sits in try and the release in finally, so the lock is given back even
            // when the commit throws.
            try { CalibrationValues.CommitWritableLock(writable); }
            finally { CalibrationValues.ReleaseWritableLock(); }
        }

        /// <summary>
        /// Only the backups are removed; the working file is left as the test ended it, and the
        /// next constructor overwrites it.
        /// </summary>
        public void Dispose()
        {
            // Matches backups named like calibration__Version-1.0.0.0.xml, so the upgrade test's
            // check for that file cannot be met by one left from an earlier run.
            foreach (var file in Directory.GetFiles(BinFolder, "calibration__Version-*.xml"))
                File.Delete(file);
        }

        [Fact]
        public void ShippedCalibrationBuildsToolsBaysAndStages()
        {
            var calibration = CalibrationValues.GetReadOnly();
            calibration.PhysicalObjects.Robots = new Robot[0]; // the model without its robot (it needs a robot provider)
            // No robot provider and no GPIO manager are given; the board is passed too, and the
            // tool tests raise their readings through it.
            var provider = new PhysicalProvider(null, new MicrocontrollerBoard(calibration.Channels), null, calibration);

            Assert.Equal(ModelSeries.Series400, provider.ModelSeries);
            // Assert.Single also fails when the shipped file holds more than one tool.
            Assert.Equal(ToolType.Ambient, Assert.Single(provider.Tools).ToolType);
            // Sorted before comparing, so the order in which the provider lists its bays does not
            // matter.
            Assert.Equal(new[] { 0, 1 }, provider.StorageBays.Select(b => b.Number).OrderBy(n => n));
            Assert.Equal(StageV2DefaultName, provider.PrimaryStage.Name);
        }

        /// <summary>
        /// A const, so the assertions can use it like a literal.
        /// </summary>
        private const string StageV2DefaultName = BioAssemblyBot.Core.Calibration.PhysicalObject.StageV2.DefaultName;

        [Fact]
        public void ShippedCalibrationWithItsStageOnAnInsertSetBuilds()
        {
            var calibration = CalibrationValues.GetReadOnly();
            calibration.PhysicalObjects.Robots = new Robot[0]; // the model without its robot (it needs a robot provider)
            var stage = Assert.Single(calibration.PhysicalObjects.StagesV2);
            // A fresh Guid is written into the stage and used as the set's id, so stage and set
            // refer to each other and the set lists only this stage.
            stage.ModularStageInsertSetId = Guid.NewGuid();
            calibration.PhysicalObjects.ModularStageInsertSets = new[]
            {
                new BioAssemblyBot.Core.Physical.ModularStage.ModularStageInsertSet(stage.ModularStageInsertSetId, new List<Guid> { stage.Id }, null),
            };

            var provider = new PhysicalProvider(null, new MicrocontrollerBoard(calibration.Channels), null, calibration);

            Assert.Equal(StageV2DefaultName, provider.PrimaryStage.Name);
        }

        [Fact]
        public void ToolReportedOnSecondAmbientInputLandsInBayTwo()
        {
            var calibration = CalibrationValues.GetReadOnly();
            calibration.PhysicalObjects.Robots = new Robot[0]; // the model without its robot (it needs a robot provider)
            var board = new MicrocontrollerBoard(calibration.Channels);
            var provider = new PhysicalProvider(null, board, null, calibration);
            // The event may be raised after SetAnalogInputStateFloat returns, so the handler
            // stores the arguments and signals, and the test waits up to 5 s for it.
            StorageBayToolIdentifiedEventArgs raised = null;
            var done = new ManualResetEventSlim();
            provider.StorageBayToolChanged += (s, e) => { raised = e; done.Set(); };

            // 2 V on the bay-2 identification input (channel 2) is the calibrated ambient tool.
            board.SetAnalogInputStateFloat(2, 200);

            Assert.True(done.Wait(5000));
            // Bay numbers count from zero, so the second bay is number 1.
            var bay = provider.StorageBays.Single(b => b.Number == 1);
            Assert.Equal(ToolType.Ambient, bay.CurrentTool(false).ToolType);
            // The reading on channel 2 must reach only its own bay; number 0 stays empty.
            Assert.Null(provider.StorageBays.Single(b => b.Number == 0).CurrentTool(false));
        }

        [Fact]
        public void ToolReportedOnTheRobotInputLandsOnTheArm()
        {
            var calibration = CalibrationValues.GetReadOnly();
            // The shipped channels get a robot tool identification input on channel 3, which the
            // robot below names as its tool input.
            calibration.Channels.InputAnalogChannels.Add(new InputAnalogChannel { InputAnalogEnum = InputAnalogEnum.RobotToolIdentification, Channel = 3 });
            calibration.PhysicalObjects.Robots = new[]
            {
                new Robot
                {
                    RobotType = RobotType.C4, ToolInputIdentification = InputAnalogEnum.RobotToolIdentification, ToolDigitalOutputChannel1 = OutputDigitalEnum.RobotToolPowerSignal,
                    ToolDigitalOutputChannel2 = OutputDigitalEnum.EngageSchunk, ToolDigitalOutputChannel3 = OutputDigitalEnum.DisengageSchunk,
                },
            };
            using (var controller = new EpsonControllerStandIn("secret"))
            {
                IPEndPoint Local(int port) => new IPEndPoint(IPAddress.Loopback, port);
                var robotProvider = new EpsonParallel(Local(controller.RemotePort), "secret", Local(controller.SpelPort), Local(controller.StatusPort),
                    Local(controller.PointsPort), Local(controller.HealthPort), calibration);
                var board = new MicrocontrollerBoard(calibration.Channels);
                // With a robot provider given, the robot list can stay in the calibration, unlike
                // the tests that empty it.
                var provider = new PhysicalProvider(robotProvider, board, null, calibration);
                var done = new ManualResetEventSlim();
                provider.RobotToolChanged += (s, e) => done.Set();

                // 200 is the same reading that identifies the ambient tool in the bay test, here
                // on the robot's input.
                board.SetAnalogInputStateFloat(3, 200);

                Assert.True(done.Wait(5000));
                Assert.Equal(ToolType.Ambient, provider.Robot.CurrentTool(false).ToolType);
            }
        }

        [Fact]
        public void OlderCalibrationIsUpgradedAndItsBackupKept()
        {
            File.WriteAllText(CalibrationFile, Shipped.Replace("Version=\"1.9.0.0\"", "Version=\"1.0.0.0\""));

            // Taking the lock alone performs the upgrade: the lock is released without a commit,
            // yet the file on disk holds the new version afterwards.
            var writable = CalibrationValues.GetWritableLock();
            CalibrationValues.ReleaseWritableLock();

            // The upgraded object carries the version of the Core assembly.
            Assert.Equal(typeof(CalibrationValues).Assembly.GetName().Version.ToString(), writable.Version);
            Assert.Contains("Version=\"1.9.0.0\"", File.ReadAllText(CalibrationFile));
            // The backup name carries the version the file had before the upgrade.
            Assert.True(File.Exists(Path.Combine(BinFolder, "calibration__Version-1.0.0.0.xml")));
        }

        [Fact]
        public void UpgradeWithoutTheAmbientBayAnalogDeviceStillRunsTheLaterSteps()
        {
            // The shipped Series400 file has no UL_A analog device, so the ambient bay tool identification step is skipped.
            File.WriteAllText(CalibrationFile, Shipped.Replace("Version=\"1.9.0.0\"", "Version=\"1.0.0.0\""));

            // As in the upgrade test, the steps run inside GetWritableLock; no commit is needed to
            // read their result.
            var writable = CalibrationValues.GetWritableLock();
            CalibrationValues.ReleaseWritableLock();

            Assert.Equal(155.0, writable.StorageBays.DistanceOutside); // raised by the 1.6 and 1.7 steps
        }

        [Fact]
        public void SavedValuesSurviveAReload()
        {
            var writable = CalibrationValues.GetWritableLock();
            try
            {
                writable.Default.Speed = 123;
                // A writable object is good for one commit only; committing the same object a
                // second time throws NotSupportedException.
                CalibrationValues.CommitWritableLock(writable);
                Assert.Throws<NotSupportedException>(() => CalibrationValues.CommitWritableLock(writable));
            }
            finally { CalibrationValues.ReleaseWritableLock(); }

            // Read after the lock is released, so the value comes back through the store rather
            // than from the object the test changed.
            Assert.Equal(123.0, CalibrationValues.GetReadOnly().Default.Speed);
        }

        [Fact]
        public void CalibrationWithoutEmergencyStopInputIsRefused()
        {
            var calibration = CalibrationValues.GetReadOnly();
            calibration.PhysicalObjects.Robots = new Robot[0]; // the model without its robot (it needs a robot provider)
            // Every digital input mapped to the emergency push button is removed, leaving the
            // calibration without one.
            calibration.Channels.InputDigitalChannels.RemoveAll(c => c.InputDigitalEnum == InputDigitalEnum.EmergencyPushButton);

            // Assert.Throws<Exception> needs the exact type Exception, not a subclass, and the
            // message must name the emergency stop.
            var error = Assert.Throws<Exception>(() => new PhysicalProvider(null, new MicrocontrollerBoard(calibration.Channels), null, calibration));
            Assert.Contains("emergency stop", error.Message);
        }

        [Fact]
        public void RingLightToolWithoutMeasuringPositionIsRefused()
        {
            var calibration = CalibrationValues.GetReadOnly();
            calibration.PhysicalObjects.Robots = new Robot[0]; // the model without its robot (it needs a robot provider)
            // The shipped tools are kept and a bay ring-light tool is added; the calibration has
            // no RingLightPosition for its type, which the constructor refuses.
            calibration.PhysicalObjects.Tools = calibration.PhysicalObjects.Tools.Concat(new[] { new Tool(null, ToolType.AmbientRingLight365, Guid.NewGuid()) { IsBayTool = true } }).ToArray();

            var error = Assert.Throws<Exception>(() => new PhysicalProvider(null, new MicrocontrollerBoard(calibration.Channels), null, calibration));
            Assert.Contains("RingLightPosition", error.Message);
        }

        [Fact]
        public void StoringMicroplatesLeavesTheStationFileAlone()
        {
            // The backup folder is made first, as the wash-station test does before storing over
            // an existing file.
            Directory.CreateDirectory(Paths.Backups);
            // Null means the file did not exist; Restore then deletes it instead of writing it
            // back.
            var savedPlates = File.Exists(Paths.MicroplateData) ? File.ReadAllText(Paths.MicroplateData) : null;
            var savedStations = File.Exists(Paths.MicroplateStationData) ? File.ReadAllText(Paths.MicroplateStationData) : null;
            try
            {
                // The station file is set to a known text so any write to it during the store
                // shows in the final comparison.
                File.WriteAllText(Paths.MicroplateStationData, "[]");

                // One plate of 8 rows by 12 columns.
                MicroplateData.StoreMicroplates(new List<Microplate> { new Microplate { Name = "Plate96", RowCount = 8, ColumnCount = 12 } });

                Assert.Equal("Plate96", Assert.Single(MicroplateData.GetMicroplates()).Name);
                Assert.Equal("[]", File.ReadAllText(Paths.MicroplateStationData));
            }
            finally
            {
                Restore(Paths.MicroplateData, savedPlates);
                Restore(Paths.MicroplateStationData, savedStations);
            }
        }

        [Fact]
        public void StationsThatAllUpdateInPlaceNeedNoReset()
        {
            // Only the root data folder is needed here: the station file is written and loaded,
            // nothing is stored through the data classes.
            Directory.CreateDirectory(Paths.Root);
            var saved = File.Exists(Paths.MicroplateStationData) ? File.ReadAllText(Paths.MicroplateStationData) : null;
            try
            {
                // A station whose reset count is 2 of at most 4; the plate name is the only thing
                // the two calls below change.
                MicroplateStation Input(string plate) => new MicroplateStation { Name = "Input", ResetMicroplateCount = 2, MaxMicroplateCount = 4, MicroplateName = plate };
                File.WriteAllText(Paths.MicroplateStationData, Newtonsoft.Json.JsonConvert.SerializeObject(new[] { Input("Plate96") }));
                var calibration = CalibrationValues.GetReadOnly();
                calibration.PhysicalObjects.Robots = new Robot[0]; // the model without its robot (it needs a robot provider)
                var provider = new PhysicalProvider(null, new MicrocontrollerBoard(calibration.Channels), null, calibration);
                // A station loaded from the file starts with its reset count, 2, as its microplate
                // count.
                Assert.Equal(2, provider.MicroplateStations.Single().MicroplateCount);

                // The same station with the same plate can be updated in place, and that one
                // station comes back in the returned list.
                var inPlace = provider.CanUpdateMicroplateStationsWithoutReset(new List<MicroplateStation> { Input("Plate96") });
                Assert.True(inPlace.canUpdate);
                Assert.Single(inPlace.microplateStations);
                // other plates on a loaded station need a reset
                Assert.False(provider.CanUpdateMicroplateStationsWithoutReset(new List<MicroplateStation> { Input("Plate384") }).canUpdate);
            }
            finally
            {
                Restore(Paths.MicroplateStationData, saved);
            }
        }

        // An existing file is backed up first; a date such as 12/14/2026 2:12:41 PM must not end up in the backup path.
        [Fact]
        public void StoringWashStationsOverAnExistingFileSavesThemUnderAUsualCulture()
        {
            Directory.CreateDirectory(Paths.Backups);
            var saved = File.Exists(Paths.WashStationData) ? File.ReadAllText(Paths.WashStationData) : null;
            // The thread's culture is saved so it can be put back; the store is called on this
            // thread, so the culture set below applies to it.
            var culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                File.WriteAllText(Paths.WashStationData, "[]");
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

                WashStationData.StoreWashStations(new List<WashStation> { new WashStation { Name = "Wash1" } });

                Assert.Equal("Wash1", Assert.Single(WashStationData.GetWashStations()).Name);
            }
            finally
            {
                // Restored in finally so later tests on this thread keep their culture even when
                // the store throws.
                Thread.CurrentThread.CurrentCulture = culture;
                Restore(Paths.WashStationData, saved);
            }
        }

        /// <summary>
        /// Puts a file back as it was: null content means it did not exist, so it is deleted.
        /// </summary>
        private static void Restore(string path, string content)
        {
            if (content == null) File.Delete(path);
            else File.WriteAllText(path, content);
        }
    }
}
