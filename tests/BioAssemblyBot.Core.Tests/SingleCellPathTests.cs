/*
 * Runs the single-cell path job through the Conductor against HTTP tool and stage servers on free
 * loopback ports, with robot motion and GPIO answered by InterfaceFake handlers. The constructor
 * saves the path, plate and tip-station files, points the calibration at both servers, and makes
 * every MoveToPoint or continuous-path move update one shared position and append it to _moves. It
 * also stores a single tip station and a one-row plate of two wells. Each test writes its path as
 * JSON, runs it, and checks the result, failure reasons, well states and logged moves. Dispose
 * puts the three files back, or deletes them if they were absent, and stops both servers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.SingleCellStageProvider;
using BioAssemblyBot.Core.Containers;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Orchestration;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.SingleCell;
using BioAssemblyBot.Core.Orchestration.SingleCell.EventArgs;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.SingleCell;
using BioAssemblyBot.Core.Tests.Tools;
using Calbetor.Data.SingleCell.ToolPath;
using CALBETOR.Core.Geometry;
using Newtonsoft.Json;
using SingleCellStage;
using SingleCellTool;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>
    /// The single-cell path from the OrchestrationFactory through the Conductor, with the
    /// single-cell tool mounted, against the tool and stage stand-ins on 127.0.0.1; the path, plate
    /// and tip station files are put back afterwards.
    /// </summary>
    [Collection("Calibration file")]
    public sealed class SingleCellPathTests : IDisposable
    {
        /// <summary>
        /// The path, plate and tip-station files the tests overwrite.
        /// </summary>
        private static readonly string[] Files = { Paths.SingleCellPathData, Paths.MicroplateData, Paths.TipStationData };
        /// <summary>
        /// A missing file is saved as null, which tells Dispose to delete it rather than write it
        /// back.
        /// </summary>
        private readonly Dictionary<string, string> _saved = Files.ToDictionary(f => f, f => File.Exists(f) ? File.ReadAllText(f) : null);
        /// <summary>
        /// A per-instance temporary folder, unique through a GUID, handed to the stage server for
        /// its images.
        /// </summary>
        private readonly string _images = Path.Combine(Path.GetTempPath(), "scpath-" + Guid.NewGuid().ToString("N"));
        private readonly ToolServer _tool;
        private readonly StageServer _stage;
        private readonly InterfaceFake<IGpioManager> _gpio = new InterfaceFake<IGpioManager>();
        private readonly ToolRig _rig = new ToolRig(ToolType.AmbientSingleCell);
        private readonly List<SixAxisPoint> _moves = new List<SixAxisPoint>();

        /// <summary>
        /// Binding to port 0 makes the system pick a free port, which is read back and released
        /// before the server is created on it.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public SingleCellPathTests()
        {
            int toolPort = FreePort(), stagePort = FreePort();
            Directory.CreateDirectory(_images);
            Directory.CreateDirectory(Paths.Root); // the machine's data folder: the plate and tip station files are stored there
            _tool = new ToolServer($"http://127.0.0.1:{toolPort}/");
            _stage = new StageServer($"http://127.0.0.1:{stagePort}/", _images);
            // Tool power runs through GPIO: reading a digital output returns the tool server's
            // Powered flag, and setting one stores a[1] into it.
            _gpio.On["GetDigitalOutput"] = a => (bool?)_tool.Powered;
            _gpio.On["SetDigitalOutput"] = a => { _tool.Powered = (bool)a[1]; return true; };

            // Ensure runs before the writable lock is taken.
            CoreCalibrationFile.Ensure();
            var calibration = CalibrationValues.GetWritableLock();
            try
            {
                // The tool address carries no scheme: host, port and trailing slash.
                calibration.SingleCell.ServiceAddress = $"127.0.0.1:{toolPort}/";
                calibration.SingleCell.Timeout = 5000;
                // Camera and detection both point at the stage server's port.
                calibration.SingleCellStageProvider.Camera = new Camera { ServiceAddress = $"127.0.0.1:{stagePort}/", SendTimeout = 5000, CameraNumberRetries = 2 };
                calibration.SingleCellStageProvider.Detection = new Detection { ServiceAddress = $"127.0.0.1:{stagePort}/", CaptureSnapshotTimeout = 5000 };
                calibration.SingleCellStageProvider.LightColor = new LightColor { R = 10, G = 20, B = 30 };
                calibration.SingleCellStageProvider.SamplingPoint = new SixAxisPoint(100, 200, 50, 0, 0, 0);
                CalibrationValues.CommitWritableLock(calibration);
            }
            finally
            {
                CalibrationValues.ReleaseWritableLock();
            }

            // The arm starts at Z 80 with U, V, W of 90, 0, 180, above the safety height of 60.
            var position = new SixAxisPoint(new Point3d(0, 0, 80), new PointUVW(90, 0, 180));
            // Returns a new point built from the current position on every call.
            _rig.Provider.On["GetFullPositionAsSixAxisPoint"] = a => new SixAxisPoint(position);
            _rig.Provider.On["GetSafety"] = a => new SixAxisPoint(new Point3d(0, 0, 60), new PointUVW(90, 0, 180));
            // Both move kinds share one handler: it makes the target the current position, records
            // it and always reports success.
            _rig.Provider.On["MoveToPoint"] = _rig.Provider.On["MoveToPointContinuousPath"] = a =>
            {
                position = new SixAxisPoint((SixAxisPoint)a[0]);
                _moves.Add(position);
                return true;
            };
            _rig.Provider.On["WaitForStop"] = a => true;
            // No storage bays, and a separate new CalibrationValues for the physical provider.
            _rig.Physical.Set("StorageBays", new List<StorageBay>()).Set("CalibrationValues", new CalibrationValues());

            // A tip station away from the (empty) bays, and a plate of two wells in a row.
            var corner = new SixAxisPoint(new Point3d(-300, 0, 10), new PointUVW(90, 0, 180));
            // One tip, at X -300, well away from the plate.
            TipStationData.StoreTipStations(new List<TipStation> { new TipStation { Name = "tips", RowCount = 1, ColumnCount = 1, FirstTipLocation = corner, FirstRowLastTipLocation = corner, LastTipLocation = corner, Tips = new List<int> { 0 } } });
            var first = new SixAxisPoint(new Point3d(100, 0, 10), new PointUVW(90, 0, 180));
            var last = new SixAxisPoint(new Point3d(109, 0, 10), new PointUVW(90, 0, 180));
            // One row of two wells at X 100 and X 109, with an approach distance of 5, so each
            // approach is at Z 15 above the well's Z of 10.
            MicroplateData.StoreMicroplates(new List<Microplate> { new Microplate { Name = "plate", RowCount = 1, ColumnCount = 2, SingleCellApproachDistance = 5,
                FirstWellLocation = first, FirstRowLastWellLocation = last, LastWellLocation = last, Wells = new List<int> { 0, 1 } } });
        }

        public void Dispose()
        {
            foreach (var file in Files)
            {
                // Restores each file to its saved text, or deletes it if it did not exist before.
                if (_saved[file] == null) File.Delete(file);
                else File.WriteAllText(file, _saved[file]);
            }
            _tool.Dispose();
            _stage.Dispose();
        }

        /// <summary>
        /// Builds the job with the robot and physical fakes, six nulls, the given tool, a new stage
        /// provider, a new TipStationData, the path name "wells", false and "barcode".
        /// </summary>
        private OrchestratalToken Follow(ISingleCellProvider tool) =>
            OrchestrationFactory.CreateFollowSingleCellPathOrchestration(_rig.Provider.Object, _rig.Physical.Object, null, null, null, null, null, null, tool,
                new SingleCellStageProvider.SingleCellStageProvider(), new TipStationData(), new InterfaceFake<IEventSender>().Object, "wells", false, "barcode");

        [Fact]
        public void PathWithoutItsFileIsRefusedBeforeTheRobotMoves()
        {
            // With the path file gone, the job must fault with "does not exist" before any move is
            // logged.
            File.Delete(Paths.SingleCellPathData);
            var tool = new SingleCellProvider(_rig.Provider.Object, _gpio.Object, null);

            var token = Follow(tool);
            new Conductor().Process(token);

            Assert.Equal(OrchestratalStatus.Faulted, token.Result);
            Assert.Contains(token.FailureReasons, f => f.Message.Contains("does not exist"));
            Assert.Empty(_moves);
        }

        [Fact]
        public void StartedPathCanBeStartedAgainAndStopsOnTheCallersToken()
        {
            File.WriteAllText(Paths.SingleCellPathData, JsonConvert.SerializeObject(new SingleCellPathData { Name = "wells", Paths = { new SingleCellPath { Name = "wells" } } }));
            // Built directly, so the same instance can be started several times.
            var path = new FollowSingleCellPathOrchestration(_rig.Provider.Object, _rig.Physical.Object, new InterfaceFake<ISingleCellProvider>().Object, null,
                new TipStationData(), new InterfaceFake<IEventSender>().Object, "wells", false, "barcode");
            // Waits for the start to complete and returns the status it leaves.
            OrchestratalStatus Start(CancellationToken token)
            {
                path.StartOrchestration(Guid.NewGuid(), Guid.NewGuid(), null, "wells", null, token).Wait();
                return path.Status;
            }

            // Two runs of the same instance both finish; a token already cancelled then makes the
            // third fault.
            Assert.Equal(OrchestratalStatus.Finished, Start(CancellationToken.None));
            Assert.Equal(OrchestratalStatus.Finished, Start(CancellationToken.None));
            Assert.Equal(OrchestratalStatus.Faulted, Start(new CancellationToken(true)));
        }

        [Fact]
        public void TipExtensionDispensesOneCellEventInEachWellOfThePlate()
        {
            var ct = CancellationToken.None;
            var stage = new SingleCellStageProvider.SingleCellStageProvider();
            var tool = new SingleCellProvider(_rig.Provider.Object, _gpio.Object, stage);
            // Shares the warm-up of the tool tests before power-on and initialisation.
            SingleCellToolTests.WarmUp(_tool, tool, ct);
            // Power on waits the tool's 65 s boot; two events per dispense, four cells drawn up.
            tool.InitializeAsync(_rig.Physical.Object, ct).Wait();
            tool.SetInitializationRequest(ct, 2, 100, 300, true, 15f).Wait();
            Assert.True(tool.TryAspirateAsync(ct, 2.0, true, DateTime.UtcNow).Result.HardwareAspiratedSuccessfully);
            // The light tower is switched on here and must be off once the path ends.
            Assert.True(stage.TurnLightTowerOnAsync(ct).Result);
            File.WriteAllText(Paths.SingleCellPathData, JsonConvert.SerializeObject(new SingleCellPathData
            {
                Name = "wells",
                WayPoints = { new SingleCellWayPoint { Name = "dispense", SequenceNumber = 1, Action = SingleCellAction.DispenseSingleEventInNextWellIndex, MicroplateName = "plate", PressureMbar = 12, NumberOfEvents = 2,
                    // After each well the sub-path takes the tool aside.
                    IsPathFollowedBetweenWells = true, WellCountBetweenFollowingPath = 1, PathToFollow = new SingleCellPath { Name = "aside", WayPoints = {
                        new SingleCellWayPoint { Name = "aside", Action = SingleCellAction.MoveToPosition, Placement = new SingleCellPlacement { X = 0, Y = 50, Z = 70, U = 90, W = 180 } } } } } }
            }));

            var token = Follow(tool);
            var wells = new List<WellStatusEventArgs>();
            // Well states come from the child orchestration's OnUpdate, filtered to
            // WellStatusEventArgs.
            token.Orchestration.Child.OnUpdate += (s, e) => { if (e is WellStatusEventArgs well) wells.Add(well); };
            new Conductor().Process(token);

            // On failure the assertion message shows the token's failure reasons.
            Assert.True(token.Result == OrchestratalStatus.Finished, token.FailureReasonsString);
            // Two wells at two events each use up the four cells drawn up, leaving none in the
            // tip.
            Assert.Equal(0, _tool.CellsInTip);
            Assert.False(_stage.LightOn);
            Assert.Equal(new[] { "Good", "Good" }, wells.Select(w => w.WellState.ToString()));
            // Into each well, back to 5 above it and aside.
            var wellMoves = _moves.Where(m => m.XYZ.X >= 100 && m.XYZ.Y == 0 || m.XYZ.Y == 50).Select(m => $"{m.XYZ.X},{m.XYZ.Y},{m.XYZ.Z}");
            // Per well: approach at Z 15 (10 + 5), down to 10, back up to 15, then aside to (0,
            // 50, 70), first for X 100 and then for X 109.
            Assert.Equal(new[] { "100,0,15", "100,0,10", "100,0,15", "0,50,70", "109,0,15", "109,0,10", "109,0,15", "0,50,70" }, wellMoves);
        }

        [Theory]
        [InlineData(true)] // the move down to the station's spray point is refused
        [InlineData(false)] // the move back to safety after the wash is refused
        public void WashBetweenWellsThatCannotGoDownIntoItsStationOrBackToSafetyFailsThePath(bool refuseStation)
        {
            File.WriteAllText(Paths.SingleCellPathData, JsonConvert.SerializeObject(new SingleCellPathData
            {
                Name = "wells",
                WayPoints = { new SingleCellWayPoint { Name = "dispense", SequenceNumber = 1, Action = SingleCellAction.DispenseSingleEventInNextWellIndex, MicroplateName = "plate",
                    IsPathFollowedBetweenWells = true, WellCountBetweenFollowingPath = 1, PathToFollow = new SingleCellPath { Name = "wash", WayPoints = {
                        new SingleCellWayPoint { Name = "wash", Action = SingleCellAction.AddTipsToTipStation, WashStationName = "wash", WashSequenceType = SingleCellToolWashSequenceType.DipShake, Duration = 1 } } } } }
            }));
            // The wash station's centre is at X -200, which the handlers below use to tell station
            // moves apart.
            _rig.Physical.On["WashStation"] = a => new WashStationPhysical { Station = new WashStation { Name = "wash", CenterAreaLocation = new SixAxisPoint(new Point3d(-200, 100, 40), new PointUVW(90, 0, 180)) } };
            // The constructor's handler is kept so accepted moves still update the position and
            // the log.
            var move = _rig.Provider.On["MoveToPoint"];
            var atStation = false;
            // One refusal when the station move is allowed, none when it is refused.
            var safetyRefusals = refuseStation ? 0 : 1;
            _rig.Provider.On["MoveToPoint"] = a =>
            {
                // Set by any move aimed at X -200, even one that is then refused.
                atStation |= ((SixAxisPoint)a[0]).XYZ.X == -200;
                // A refused move returns false before the kept handler runs, so it is never
                // logged.
                return !(refuseStation && ((SixAxisPoint)a[0]).XYZ.X == -200) && (bool)move(a);
            };
            // The post-decrement refuses exactly one MoveToSafety after the station was reached;
            // every later call and every earlier one succeeds.
            _rig.Provider.On["MoveToSafety"] = a => !(atStation && safetyRefusals-- > 0);
            var tool = new InterfaceFake<ISingleCellProvider>().Set("HasTipExtension", true);
            tool.On["TryPingAsync"] = a => Task.FromResult(true);
            tool.On["TryDispenseMaterialAsync"] = a => Task.FromResult(new WrappedDispenseEventResponse());
            // TryDispenseAsync is the wash itself; a dispense returns an empty response.
            tool.On["TryDispenseAsync"] = a => Task.FromResult(true); // the wash itself

            var token = Follow(tool.Object);
            new Conductor().Process(token);

            Assert.Equal(OrchestratalStatus.Faulted, token.Result);
            // The wash failure must stop the path before any move at X 109.
            Assert.DoesNotContain(_moves, m => m.XYZ.X == 109); // the second well is not dispensed
        }
    }
}
