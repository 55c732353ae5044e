/*
 * Exercises SingleCellStageProvider's snapshot, focus-score and light-tower calls, and
 * SingleCellProvider's autofocus, against a local StageServer that serves frames from a
 * per-instance temp folder. The constructor picks a free loopback port and starts StageServer on
 * it. It then writes that address into the shared calibration's camera and detection entries, so
 * every provider created afterwards talks to that server. WriteFrame places the PNG the server
 * returns, and the autofocus test records the moves of a scripted IRobotProvider. Dispose disposes
 * the server and deletes the folder. The class sits in the "Calibration file" collection because
 * the calibration it edits is process-wide.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.SingleCellStageProvider;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.SingleCell;
using BioAssemblyBot.Core.SingleCellStageProvider;
using BioAssemblyBot.Core.Tests.Tools;
using Calbetor.Data.SingleCell.ToolPath;
using CALBETOR.Core.Geometry;
using CALBETOR.SingleCellDispense.Core.Models;
using CALBETOR.SingleCellDispense.Core.Models.Requests.Color;
using SingleCellStage;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>
    /// Stage camera snapshot, focus scores and light tower through SingleCellStageProvider, with the
    /// camera and detection addresses in the calibration, against the stage stand-in on 127.0.0.1.
    /// </summary>
    [Collection("Calibration file")]
    public sealed class SingleCellStageTests : IDisposable
    {
        /// <summary>
        /// A unique folder for each instance, so the frames of one test cannot reach another;
        /// Dispose deletes it with all its contents.
        /// </summary>
        private readonly string _images = Path.Combine(Path.GetTempPath(), "scstage-" + Guid.NewGuid().ToString("N"));
        private readonly StageServer _server;

        public SingleCellStageTests()
        {
            Directory.CreateDirectory(_images);
            // Binding to port 0 lets the operating system choose a free port; the listener is
            // stopped at once so StageServer can bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = new StageServer($"http://127.0.0.1:{port}/", _images);

            // The edits below follow the writable-lock sequence: take it, change the values,
            // commit, and release in finally so an exception cannot leave the lock held.
            CoreCalibrationFile.Ensure();
            var calibration = CalibrationValues.GetWritableLock();
            try
            {
                // Camera and detection point at the same server, with no scheme in the address;
                // CameraNumberRetries = 2 is what the "after 2 attempts" message in
                // CameraWithoutFramesFailsAfterItsRetries reports.
                calibration.SingleCellStageProvider.Camera = new Camera { ServiceAddress = $"127.0.0.1:{port}/", SendTimeout = 5000, CameraNumberRetries = 2 };
                calibration.SingleCellStageProvider.Detection = new Detection { ServiceAddress = $"127.0.0.1:{port}/", CaptureSnapshotTimeout = 5000 };
                // These RGB values come back as the first colour range after
                // SetDefaultLightTowerColorAndIntensityAsync in SnapshotFocusAndLightTower.
                calibration.SingleCellStageProvider.LightColor = new LightColor { R = 10, G = 20, B = 30 };
                // Y = 200 matches the autofocus test's Y moves, which try 200.5 and 199.5, half a
                // millimetre either side.
                calibration.SingleCellStageProvider.SamplingPoint = new SixAxisPoint(100, 200, 50, 0, 0, 0);
                calibration.SingleCell.ServiceAddress = calibration.SingleCell.ServiceAddress ?? "127.0.0.1:9/";
                CalibrationValues.CommitWritableLock(calibration);
            }
            finally
            {
                CalibrationValues.ReleaseWritableLock();
            }
        }

        /// <summary>A white 40 x 30 frame with a dark tip, by default 8 px right of and 5 px above its centre.</summary>
        private string WriteFrame(int tipLeft = 27, int tipTop = 9)
        {
            // Each call rewrites the same frame0.png, so a later call replaces the earlier frame.
            var file = Path.Combine(_images, "frame0.png");
            using (var bitmap = new Bitmap(40, 30))
            {
                // The background stays light (red 200..239 along x, blue 150..237 along y, since
                // 150 + 29 * 3 = 237) so the black tip is the darkest area.
                for (int y = 0; y < 30; y++)
                    for (int x = 0; x < 40; x++)
                        bitmap.SetPixel(x, y, Color.FromArgb(200 + x, 220, 150 + y * 3));
                // A 3 x 3 black square with its top-left at (tipLeft, tipTop). The defaults 27, 9
                // put its centre at (28, 10), which is 8 px right of and 5 px above the frame
                // centre (20, 15). Those are the XPixel 8 and ZPixel -5 asserted below; (19, 14)
                // centres it exactly.
                for (int y = tipTop; y < tipTop + 3; y++)
                    for (int x = tipLeft; x < tipLeft + 3; x++)
                        bitmap.SetPixel(x, y, Color.Black);
                bitmap.Save(file, ImageFormat.Png);
            }
            return file;
        }

        [Fact]
        public void SnapshotFocusAndLightTower()
        {
            var frame = WriteFrame();
            var stage = new SingleCellStageProvider.SingleCellStageProvider();
            var ct = CancellationToken.None;

            // Blocking on .Result wraps any failure in an AggregateException, which
            // CameraWithoutFramesFailsAfterItsRetries relies on.
            var snapshot = stage.CaptureSnapshotAsync(ct).Result;
            // The snapshot carries the file's bytes unchanged, but Width is 480 rather than the
            // frame's 40 px, so Width is not read from the image.
            Assert.Equal(File.ReadAllBytes(frame), snapshot.MemoryStream.ToArray());
            Assert.Equal(480, snapshot.Width);

            // Only a positive Y score is required here; the X/Z result is checked exactly against
            // the drawn tip.
            Assert.True(stage.CaptureFocusYScoreFilteredAsync(ct, 2).Result.YFocus > 0);
            var xz = stage.CaptureFocusXZScoreFilteredAsync(ct, 3).Result;
            Assert.Equal(TipAlignmentConfidence.HIGH, xz.Confidence);
            Assert.Equal(8, xz.XPixel);
            Assert.Equal(-5, xz.ZPixel);

            Assert.True(stage.TurnLightTowerOnAsync(ct).Result);
            Assert.True(_server.LightOn);
            Assert.True(stage.TurnLightTowerOnAsync(ct).Result); // already on: no toggle
            Assert.True(_server.LightOn);
            // After the default is set, the first colour range holds the calibration's 10, 20, 30
            // and spans 0 to 15.
            Assert.True(stage.SetDefaultLightTowerColorAndIntensityAsync(ct).Result);
            var color = stage.GetLightTowerColorAndIntensityAsync(ct).Result._colorRanges;
            Assert.Equal(new[] { 10, 20, 30, 0, 15 }, new[] { color[0].Red, color[0].Green, color[0].Blue, color[0].Start, color[0].End });
            // A red of 300 cannot be set; the call reports false instead of throwing.
            Assert.False(stage.SetLightTowerColorAndIntensityAsync(ct, new ColorRange(300, 0, 0, 0, 4)).Result);
            Assert.True(stage.TurnLightTowerOffAsync(ct).Result);
            Assert.False(_server.LightOn);
        }

        [Fact]
        public void ToolTipAutofocusAgainstTheStageCamera()
        {
            WriteFrame(19, 14); // tip at the centre
            // IsNear and WaitForStop always succeed, and MoveToPoint records each target, so the
            // test sees every move the autofocus makes.
            var robot = new InterfaceFake<IRobotProvider>();
            var moves = new System.Collections.Generic.List<SixAxisPoint>();
            robot.On["IsNear"] = a => true;
            // A copy is stored so that later changes to the passed SixAxisPoint cannot alter the
            // recorded move.
            robot.On["MoveToPoint"] = a => { moves.Add(new SixAxisPoint((SixAxisPoint)a[0])); return true; };
            robot.On["WaitForStop"] = a => true;
            var stage = new SingleCellStageProvider.SingleCellStageProvider();
            // The GPIO manager is an unscripted InterfaceFake, while the stage provider is real,
            // so the autofocus reads the centred frame from StageServer.
            var tool = new SingleCellProvider(robot.Object, new InterfaceFake<IGpioManager>().Object, stage);

            var (found, message, delta) = tool.TryMoveToStageCameraAndAutofocusAsync(CancellationToken.None).Result;
            Assert.True(found, message);
            // With the tip at the frame centre, X and Z need no correction and the returned delta
            // stays zero.
            Assert.Equal(new double[] { 0, 0, 0 }, new double[] { delta.X, delta.Y, delta.Z });
            // X and Z are centred at once; Y is tried half a millimetre up and down, then halfway to the
            // best (all equal here: the search stops) and left at that point plus 0.445.
            Assert.Equal(new[] { 200.5, 199.5, 200.25, 200.695 }, moves.Select(m => Math.Round((double)m.XYZ.Y, 3)).Skip(moves.Count - 4));
            // The autofocus speed is put back to the one it started with.
            Assert.Equal(SingleCellToolSpeed.P75, tool.GetRobotSpeed);
        }

        [Fact]
        public void CameraWithoutFramesFailsAfterItsRetries()
        {
            // No WriteFrame here, so the server has no frame to return.
            var stage = new SingleCellStageProvider.SingleCellStageProvider();
            var snapshot = Assert.Throws<AggregateException>(() => stage.CaptureSnapshotAsync(CancellationToken.None).Result);
            Assert.Contains("after 2 attempts", snapshot.InnerException.Message);
            // The detection service answers -1 (invalid) without a frame.
            Assert.Throws<AggregateException>(() => stage.CaptureFocusYScoreAsync(CancellationToken.None).Result);
        }

        [Fact]
        public void SimulatedStageNeedsNoService()
        {
            // The server is disposed first so no service is reachable; the simulated provider must
            // answer without it, and Dispose then disposes the server a second time.
            _server.Dispose();
            var stage = new SingleCellStageProvider.SingleCellStageProvider();
            // In simulation the snapshot has no bytes but a height of 2028, and the Y focus is
            // fixed at 10.13.
            stage.SetHardwareSimulated(true);
            var ct = CancellationToken.None;

            var snapshot = stage.CaptureSnapshotAsync(ct).Result;
            Assert.Null(snapshot.MemoryStream);
            Assert.Equal(2028, snapshot.Height);
            Assert.Equal(10.13, stage.CaptureFocusYScoreAsync(ct).Result.YFocus);
            // The mock's first two XZ presets are confident: (-28, 157) and (-11, 131).
            var xz = new SingleCellStageProvider.Mock.SingleCellStageProviderMock().CaptureFocusXZScoreFilteredAsync(ct, 2).Result;
            // The first two presets average to (-28 + -11) / 2 = -19.5 and (157 + 131) / 2 = 144;
            // the X value of -19 matches integer division truncating toward zero.
            Assert.Equal(new int?[] { -19, 144 }, new[] { xz.XPixel, xz.ZPixel });
            Assert.Equal(TipAlignmentConfidence.HIGH, xz.Confidence);
            Assert.True(stage.TurnLightTowerOnAsync(ct).Result);
            Assert.True(stage.GetLightTowerStatusAsync(ct).Result);

            stage.SetHardwareSimulated(false);
            // With simulation off and no server, the status is null rather than false.
            Assert.Null(stage.GetLightTowerStatusAsync(ct).Result);
        }

        [Fact]
        public void SanityCheckListsEveryCalibrationError()
        {
            var stage = new SingleCellStageProvider.SingleCellStageProvider();
            // A fresh CalibrationValues, not the shared file. R = 256 and B = -1 are out of range
            // and Detection stays null, which makes the three errors counted below.
            var values = new CalibrationValues();
            values.SingleCellStageProvider.LightColor = new LightColor { R = 256, B = -1 };
            values.SingleCellStageProvider.Camera = new Camera { ServiceAddress = "127.0.0.1:1/" };
            var error = Assert.Throws<InvalidProgramException>(() => stage.SanityCheckSingleCellStageProviderCalibrationData(values));
            // All errors are collected into one exception whose message starts with their count,
            // rather than stopping at the first.
            Assert.StartsWith("3 SingleCellStageProvider Calibration error(s)", error.Message);
            Assert.Contains("LightColor.R", error.Message);
            Assert.Contains("LightColor.B", error.Message);
            Assert.Contains("Detection calibration data is null", error.Message);
        }

        public void Dispose()
        {
            // The server is disposed before the folder it serves is deleted.
            _server.Dispose();
            Directory.Delete(_images, true);
        }
    }
}
