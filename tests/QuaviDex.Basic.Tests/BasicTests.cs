/*
 * Drives the QuaviDex Basic controller against the simulated board that Rig supplies, checking the
 * exact command lines the board receives and the (operation, percent, message) statuses the
 * controller raises. The tests cover printing a project archive, dry runs and error reports, wear
 * and stage-level tests, manual moves, calibration queries, configuration settings, firmware
 * updates and refusing commands during a print. Asynchronous runs are awaited with WaitIdle before
 * their commands are checked.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BioAssemblyBot.Printing.GCode;
using Xunit;

namespace QuaviDex.Basic.Tests
{
    public class BasicTests
    {
        [Fact]
        public void PrintsAProjectArchiveLayerByLayer()
        {
            using (var rig = new Rig())
            {
                var path = rig.MakeArchive("box");
                rig.Basic.RunAsync(path);
                rig.WaitIdle();

                Assert.Equal("M999", rig.Board.Received[0]);
                Assert.Contains("M6 T0", rig.Sent);
                Assert.Contains("M200 S020", rig.Board.Received);
                // The distinct Z values of G1 moves recover the layer heights: 0.250, then steps
                // of 0.500, giving four layers for the box archive.
                var layerHeights = rig.Board.Received.Where(l => l.StartsWith("G1 ") && l.Contains(" Z")).Select(l => Regex.Match(l, @" Z(\S+)").Groups[1].Value).Distinct();
                Assert.Equal(new[] { "0.250", "0.750", "1.250", "1.750" }, layerHeights);
                Assert.Contains(rig.Board.Received, l => l.StartsWith("G1 X2.000 Y2.000 Z1.750"));
                Assert.Equal("M200", rig.Board.Received.Last());
                // The archive file is gone once the print has finished.
                Assert.False(File.Exists(path));
                Assert.Contains(rig.Statuses, s => s.Item3 == "Command generation complete" && s.Item2 == 100);
            }
        }

        [Fact]
        public void DryRunLeavesOutSensorCommandsAndBadArchivesAreReported()
        {
            using (var rig = new Rig())
            {
                // Passing false gives a dry run: only setup and end commands reach the board, and
                // the whole list is checked in order.
                rig.Basic.RunAsync(rig.MakeArchive("dry"), false);
                rig.WaitIdle();
                Assert.Equal(new[] { "M999", "G21", "G90", "M200 S000", "M17", "M200 S000", "M200" }, rig.Board.Received);

                var bad = Path.Combine(rig.Dir, "bad.zip");
                File.WriteAllText(bad, "not an archive");
                rig.Basic.RunAsync(bad, false);
                rig.WaitIdle();
                Assert.Contains(rig.Statuses, s => s.Item1 == QuaviDexBasicOperation.Error && s.Item3 == "The requested model " + bad + " was corrupted");

                // There is no WaitIdle here, because the missing-file error has already been
                // raised when RunAsync returns.
                rig.Basic.RunAsync(Path.Combine(rig.Dir, "none.zip"));
                Assert.Contains(rig.Statuses, s => s.Item1 == QuaviDexBasicOperation.Error && s.Item3.EndsWith("does not exist"));

                // Without firmware.config on the board's drive, the print is refused as
                // uncalibrated.
                File.Delete(Path.Combine(rig.Board.DriveLetter, "firmware.config"));
                rig.Basic.RunAsync(rig.MakeArchive("uncalibrated"));
                rig.WaitIdle();
                Assert.Contains(rig.Statuses, s => s.Item1 == QuaviDexBasicOperation.Error && s.Item3 == "Your device is not calibrated!");
            }
        }

        [Fact]
        public void RunsWearAndStageLevelTests()
        {
            using (var rig = new Rig())
            {
                // Two tool-change cycles send 18 tool changes, nine a cycle as the last test also
                // shows, and end back on tool 0.
                rig.Basic.RunWearTest((int)WearTestEnum.ToolChange, 2);
                Assert.Equal(18, Regex.Matches(rig.Sent, "M6 T").Count);
                Assert.Equal(0, rig.Board.Tool);

                rig.Basic.SetTipDetectorPositions(10, 0, 0, 10, 5, 2, 1);
                rig.Board.Received.Clear();
                rig.Basic.RunWearTest((int)WearTestEnum.StageLevel, 1);
                Assert.Contains("M8 N1", rig.Board.Received);
                // Received is cleared first, so one stage-level pass is counted: an M8 N1 and 24
                // G0 moves.
                Assert.Equal(24, Regex.Matches(rig.Sent, "G0 ").Count);

                rig.Board.Received.Clear();
                // Running the stage-level test directly on the stage point list sends the same 24
                // moves.
                rig.Basic.RunStageLevelTest(rig.Basic.GetStagePointList(), true);
                Assert.Equal(24, Regex.Matches(rig.Sent, "G0 ").Count);

                rig.Basic.RunWearTest((int)WearTestEnum.MoveHome, 0);
                // MoveHome with 0 cycles reports an Error followed by one more status, so the
                // Error is second from last.
                Assert.Equal(QuaviDexBasicOperation.Error, rig.Statuses.Reverse().Skip(1).First().Item1);

                // Ids 42 and 0 (Unknown) name no wear test: both forms refuse them with an Error status.
                var seen = rig.Statuses.Count;
                rig.Basic.RunWearTest(42, 1);
                rig.Basic.RunWearTestAsync(0, 1);
                Assert.Equal(2, rig.Statuses.Skip(seen).Count(s => s.Item1 == QuaviDexBasicOperation.Error));
            }
        }

        [Fact]
        public void ManualControlDrivesTheBoard()
        {
            using (var rig = new Rig())
            {
                rig.Basic.Home();
                Assert.Contains("G28 T", rig.Board.Received);
                // MoveRelative adds to the current position, (10 + 1.5, 20 - 2, 5 + 3) = (11.5,
                // 18, 8), and ends by sending G90, returning the board to absolute mode.
                rig.Basic.MoveAbsolute(10, 20, 5);
                Assert.Equal(new[] { 10.0, 20, 5 }, new[] { rig.Board.X, rig.Board.Y, rig.Board.Z });
                rig.Basic.MoveRelative(1.5, -2, 3);
                Assert.Equal(new[] { 11.5, 18, 8 }, new[] { rig.Board.X, rig.Board.Y, rig.Board.Z });
                Assert.Equal("G90", rig.Board.Received.Last());
                rig.Basic.HomeZ();
                Assert.Equal(new[] { 11.5, 0 }, new[] { rig.Board.X, rig.Board.Z });
                // This call selects tool 2 and leaves the turret disengaged.
                rig.Basic.ToolChange(2, false, true);
                Assert.Equal(2, rig.Board.Tool);
                Assert.False(rig.Board.TurretEngaged);
                rig.Basic.LoadMaterials(1);
                Assert.Equal(1, rig.Board.LoadedTool);
                // Reset runs asynchronously and ends by sending M999, hence the WaitIdle before
                // the check.
                rig.Basic.Reset();
                rig.WaitIdle();
                Assert.Equal("M999", rig.Board.Received.Last());
                rig.Basic.Reboot();
                Assert.Equal(1, rig.Board.ResetCount);
                // The measured radius travel arrives as JSON in a RAxisLengthMeasured status,
                // after which the last status is Waiting.
                rig.Basic.HomeWhileMeasuringRAxisLength();
                Assert.Contains(rig.Statuses, s => s.Item1 == QuaviDexBasicOperation.RAxisLengthMeasured && s.Item3.Contains("\"RadiusTravelDistance\":150"));
                Assert.Equal(QuaviDexBasicOperation.Waiting, rig.Statuses.Last().Item1);
            }
        }

        [Fact]
        public void CalibratesAndAnswersQueries()
        {
            using (var rig = new Rig())
            {
                rig.Basic.SetTipDetectorPositions(10, 0, 0, 10, 5, 2, 1);
                rig.Basic.SetStageCenter(1.5f, -2f);
                Assert.Equal(1.5, rig.Board.StageCenterX);
                rig.Basic.MeasureTipForStageLeveling();
                // Measuring the tip moves the board to (10, 0, 5), taken from the detector
                // positions set above.
                Assert.Equal(new[] { 10.0, 0, 5 }, new[] { rig.Board.X, rig.Board.Y, rig.Board.Z });
                rig.Basic.SetToolBarrelAngle(2, 12.5f);
                Assert.Contains("M805 C12.5", rig.Board.Received);
                rig.Basic.UpdateTipDetectorOffset(8, 1, 2, 3);
                Assert.Equal(new[] { 1.0, 2, 3 }, rig.Basic.ReadTipDetectorOffset()[8]);

                rig.Basic.GetTipDetectorStates();
                Assert.Contains(rig.Statuses, s => s.Item1 == QuaviDexBasicOperation.TipDetectorStatesRetrieved && s.Item3.Contains("\"R\":true,\"T\":false"));
                rig.Basic.GetTurretState();
                Assert.Contains(rig.Statuses, s => s.Item1 == QuaviDexBasicOperation.TurretStateRetrieved && s.Item3.Contains("\"Tool\":0,\"Engaged\":true"));
                rig.Basic.Home();
                rig.Basic.GetEndstopStates();
                Assert.Contains(rig.Statuses, s => s.Item1 == QuaviDexBasicOperation.EndstopStatesRetrieved && s.Item3.Contains("\"X\":1,\"Y\":1,\"Z\":1"));

                rig.Basic.MoveToStageEdgeCalibrationPosition();
                Assert.Equal(new[] { -150.0, 150, 190 }, new[] { rig.Board.X, rig.Board.Y, rig.Board.Z });
            }
        }

        [Fact]
        public void ReadsAndWritesConfigurationSettings()
        {
            using (var rig = new Rig())
            {
                Assert.True(rig.Basic.SetConfigurationSetting("CustomO", 150.5, false));
                // Setting the key twice leaves a single CustomO entry in configuration.mrlnc, and
                // the board's expected R axis length ends as 151.25.
                Assert.True(rig.Basic.SetConfigurationSetting("CustomO", 151.25));
                Assert.True(rig.Basic.GetConfigurationSetting("CustomO", out double value));
                Assert.Equal(151.25, value);
                Assert.Single(Regex.Matches(File.ReadAllText(Path.Combine(rig.Board.DriveLetter, "configuration.mrlnc")), "CustomO"));
                Assert.Equal(151.25, rig.Board.ExpectedRAxisLength);
                Assert.True(rig.Basic.SetConfigurationSetting("Lights", "[1,2]", false));
                Assert.True(rig.Basic.SetConfigurationSetting("Lights", "[3]", false));
                Assert.True(rig.Basic.GetConfigurationSetting("Lights", out string lights));
                Assert.Equal("[3]", lights);
                // An entry written with a space before the colon is still found, but its value
                // reads as 0, not 7.
                File.AppendAllText(Path.Combine(rig.Board.DriveLetter, "configuration.mrlnc"), "DefaultY :7;\r\n");
                Assert.True(rig.Basic.GetConfigurationSetting("DefaultY", out int defaultY));
                Assert.Equal(0, defaultY);
            }
        }

        [Fact]
        public void UpdatesFirmwareFromAFolderOnlyWhenNewer()
        {
            using (var rig = new Rig())
            {
                var drive = rig.Board.DriveLetter;
                File.WriteAllText(Path.Combine(drive, "Marlin.hex"), "old");
                File.WriteAllText(Path.Combine(drive, "lights.json"), "{}");
                var folder = Directory.CreateDirectory(Path.Combine(rig.Dir, "fw")).FullName;
                // An empty folder is refused, and the status names the missing Marlin.hex.
                Assert.False(rig.Basic.Update(folder));
                Assert.Contains("Marlin.hex", rig.Statuses.Last().Item3);

                File.WriteAllText(Path.Combine(folder, "Marlin.hex"), "new");
                File.WriteAllText(Path.Combine(folder, "version.txt"), "2021-06-01");
                File.WriteAllText(Path.Combine(folder, "lights.json"), "{\"on\":1}");
                // With a hex, a version file and lights.json, the update succeeds: the new hex
                // replaces the old one, the old one is kept under Backup in a timestamped folder,
                // and the board is reset once.
                Assert.True(rig.Basic.Update(folder));
                Assert.Equal("new", File.ReadAllText(Path.Combine(drive, "Marlin.hex")));
                Assert.Equal("old", File.ReadAllText(Path.Combine(drive, "Backup", "2020_01_01_00_00_00", "Marlin.hex")));
                Assert.Equal(1, rig.Board.ResetCount);

                // A board build date equal to the folder's version is not older, so the update is
                // refused.
                rig.Board.BuildDate = new DateTime(2021, 6, 1);
                Assert.False(rig.Basic.Update(folder));
            }
        }

        [Fact]
        public void SimulatedPrinterReportsProgressAndCancels()
        {
            // The simulated printer needs no rig; the handler keeps only the latest status.
            var printer = new QuaviDexBasicTest();
            var last = (QuaviDexBasicOperation.Unavailable, 0, "");
            printer.StatusChanged += (o, p, m) => last = (o, p, m);
            printer.Run("any");
            SpinWait.SpinUntil(() => last.Item3.StartsWith("Progress: "), 10000);
            Assert.Equal(QuaviDexBasicOperation.Running, last.Item1);
            Assert.StartsWith("Progress: ", last.Item3);
            // Cancel has already reported Waiting, 0, "Process Cancelled" by the time it returns.
            printer.Cancel();
            Assert.Equal((QuaviDexBasicOperation.Waiting, 0, "Process Cancelled"), last);
        }

        [Fact]
        public void RefusesACommandWhilePrinting()
        {
            using (var rig = new Rig())
            using (var inPrint = new ManualResetEventSlim())
            using (var release = new ManualResetEventSlim())
            {
                // The handler blocks the print thread on its first message, holding the controller
                // mid-print so the move below arrives during the print.
                rig.Basic.NewMessageEvent += m => { inPrint.Set(); release.Wait(); };
                rig.Basic.RunWearTestAsync((int)WearTestEnum.ToolChange, 1);
                Assert.True(inPrint.Wait(5000));
                // On a thread of its own: the print holds a pool thread, and under load the pool may be slow to add one.
                var move = Task.Factory.StartNew(() => rig.Basic.MoveAbsolute(1, 2, 3), TaskCreationOptions.LongRunning);
                SpinWait.SpinUntil(() => rig.Statuses.Any(s => s.Item1 == QuaviDexBasicOperation.Error), 5000);
                release.Set();
                Assert.True(move.Wait(10000));
                rig.WaitIdle();
                Assert.Contains(rig.Statuses, s => s.Item1 == QuaviDexBasicOperation.Error);
                // The refused move sends nothing, while the tool-change cycle still completes all
                // 9 of its tool changes.
                Assert.DoesNotContain("G1 X1.000 Y2.000 Z3.000", rig.Sent);
                Assert.Equal(9, Regex.Matches(rig.Sent, "M6 T").Count);
            }
        }
    }
}
