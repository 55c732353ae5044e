/*
 * Tests the dual-camera tool sensor's tip finding on synthetic 320 x 240 frames. Frame paints 40
 * px blue markers and an optional white tool on a dark field, and the marker layout decides which
 * camera counts as the X axis. Sensor feeds frames either through a scripted capture device or
 * through DctsCaptureDeviceEscapiUsb reading the PNG files that WriteFrames saves under
 * ESCAPI_IMAGES. Each test learns the background from marker-only frames, and the next capture
 * then shows the tool.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using BioAssemblyBot.ComputerVision.OpenCV;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Calibration.ToolSensor;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.ToolSensor;
using BioAssemblyBot.Core.ToolSensor.CaptureDevices;
using MathNet.Spatial.Euclidean;
using Xunit;

namespace BioAssemblyBot.Core.Tests.Tools
{
    public class ToolSensorTests
    {
        /// <summary>
        /// Frame size; the calibration's frame and region of interest both cover the whole frame.
        /// </summary>
        private const int W = 320, H = 240;

        // Three 40x40 blue markers whose longest spacing runs along x (the X-axis camera) or along y.
        private static readonly int[][] XMarkers = { new[] { 10, 10 }, new[] { 250, 10 }, new[] { 250, 60 } };
        /// <summary>
        /// The longest spacing here runs along y (10 to 180, 170 px) against 240 px along x for
        /// XMarkers, which makes this the Y-axis layout.
        /// </summary>
        private static readonly int[][] YMarkers = { new[] { 10, 10 }, new[] { 10, 180 }, new[] { 60, 180 } };

        /// <summary>A dark frame with the markers and, if given, a white tool 21 pixels wide from the top down to its tip.</summary>
        private static int[] Frame(int[][] markers, Point2D? tip = null)
        {
            // Row-major pixels, index y * W + x, each an 0xRRGGBB value; 0x141414 is the dark
            // background.
            var pixels = new int[W * H];
            for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                int colour = 0x141414;
                // Marker squares span 40 px from their top-left corner; the tool is painted after
                // them and so covers any marker it overlaps.
                foreach (var m in markers) if (x >= m[0] && x < m[0] + 40 && y >= m[1] && y < m[1] + 40) colour = 0x2828DC;
                // The tool covers the 21 columns within 10 px of the tip's X, from row 0 down to
                // and including the tip's Y. For example, the tip (200, 170) fills x 190 to 210
                // and y 0 to 170.
                if (tip is Point2D t && Math.Abs(x - t.X) <= 10 && y <= t.Y) colour = 0xFFFFFF;
                pixels[y * W + x] = colour;
            }
            return pixels;
        }

        /// <summary>The tool sensor on two cameras that deliver the given frames in turn (the last one repeats).</summary>
        private static DualCameraToolSensor Sensor(List<int[]> cameraA, List<int[]> cameraB)
        {
            var device = new InterfaceFake<IDualCameraToolSensorCaptureDevice>();
            // captures counts calls, and each call fills both cameras; Math.Min repeats the last
            // frame, so with three frames the third and every later capture return the tool frame.
            int captures = 0;
            device.On["CaptureAsync"] = a =>
            {
                int i = Math.Min(captures++, cameraA.Count - 1);
                // Only cameraA.Count bounds the index, so cameraB must hold at least as many
                // frames.
                OpenCVFunctions.imdecode(cameraA[i], W, H, (Mat)a[1]);
                OpenCVFunctions.imdecode(cameraB[i], W, H, (Mat)a[3]);
                return Task.CompletedTask;
            };
            return Sensor(device.Object, NewStore());
        }

        /// <summary>
        /// Each store gets its own new temp folder.
        /// </summary>
        private static DctsDiagnosticImageStore NewStore() =>
            new DctsDiagnosticImageStore(Path.Combine(Path.GetTempPath(), "dcts-" + Guid.NewGuid()), false);

        /// <summary>Writes the frames as PNG files camera0/0.png, 1.png, … and camera1/… for the camera stand-ins.</summary>
        private static string WriteFrames(List<int[]> cameraA, List<int[]> cameraB)
        {
            var dir = Path.Combine(Path.GetTempPath(), "escapi-" + Guid.NewGuid());
            var cameras = new[] { cameraA, cameraB };
            for (int c = 0; c < 2; c++)
            {
                Directory.CreateDirectory(Path.Combine(dir, "camera" + c));
                for (int i = 0; i < cameras[c].Count; i++)
                using (var bitmap = new Bitmap(W, H, PixelFormat.Format32bppArgb))
                {
                    var bits = bitmap.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    // The frames carry no alpha, so 0xFF000000 is ORed in to make every pixel
                    // opaque; unchecked is needed because that constant exceeds int.MaxValue.
                    var opaque = Array.ConvertAll(cameras[c][i], p => p | unchecked((int)0xFF000000));
                    // Copied row by row because the bitmap's Stride may be wider than W * 4 bytes.
                    for (int y = 0; y < H; y++) Marshal.Copy(opaque, y * W, bits.Scan0 + y * bits.Stride, W);
                    bitmap.UnlockBits(bits);
                    bitmap.Save(Path.Combine(dir, "camera" + c, i + ".png"), ImageFormat.Png);
                }
            }
            return dir;
        }

        private static DualCameraToolSensor Sensor(IDualCameraToolSensorCaptureDevice device, DctsDiagnosticImageStore store)
        {
            // One capture retry and one identify retry make a failure show after a single attempt,
            // which LearningTheBackgroundFailsWhenEveryAttemptFails depends on.
            var calibration = new ToolSensorCalibration
            {
                FrameWidth = W, FrameHeight = H, ROIWidth = W, ROIHeight = H, HistoryLength = 2, BackgroundSensitivity = 16,
                MinimumToolArea = 500, ToolLength = 50, ExcludeToolBottomHeight = 5, MaxCaptureRetries = 1, MaxIdentifyRetries = 1,
            };
            return new DualCameraToolSensor(device, new ToolRig(ToolType.Ambient).Provider.Object, calibration, new GpioBaseCalibration(), store);
        }

        [Fact]
        public async Task TheToolTipIsFoundWhereItWasDrawnInBothCameras()
        {
            var sensor = Sensor(
                new List<int[]> { Frame(XMarkers), Frame(XMarkers), Frame(XMarkers, new Point2D(200, 170)) },
                new List<int[]> { Frame(YMarkers), Frame(YMarkers), Frame(YMarkers, new Point2D(120, 150)) });
            // Background learning consumes the marker-only frames, so the following capture is the
            // one with the tool.
            await sensor.LearnBackgroundAsync();
            var position = await sensor.GetPositionAsync();

            Assert.True(position.IsVisibleOnXAxis && position.IsVisibleOnYAxis);
            // The tip is reported at the exact pixel where Frame drew it in each camera.
            Assert.Equal(new Point2D(200, 170), position.XAxis);
            Assert.Equal(new Point2D(120, 150), position.YAxis);
        }

        [Fact]
        public async Task TheToolTipIsFoundThroughTheUsbCamerasFromImageFiles()
        {
            var dir = WriteFrames(
                new List<int[]> { Frame(XMarkers), Frame(XMarkers), Frame(XMarkers, new Point2D(200, 170)) },
                new List<int[]> { Frame(YMarkers), Frame(YMarkers), Frame(YMarkers, new Point2D(120, 150)) });
            // The previous ESCAPI_IMAGES value is kept and restored in finally so later tests see
            // an unchanged environment.
            var previous = Environment.GetEnvironmentVariable("ESCAPI_IMAGES");
            Environment.SetEnvironmentVariable("ESCAPI_IMAGES", dir);
            try
            {
                var rig = new ToolRig(ToolType.Ambient);
                var store = NewStore();
                var power = new OutputDigitalChannel { Name = "toolsensor.cameraA.power", Channel = 9 };
                // The capture device shares the sensor's store and reads PNG files through
                // ESCAPI_IMAGES instead of the scripted device.
                var device = new DctsCaptureDeviceEscapiUsb(false, 0, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(1), store, W, H,
                    rig.Provider.Object, new[] { new OutputDigitalChannel { Name = "light" }, power }, TimeSpan.FromMilliseconds(10), 1);
                var sensor = Sensor(device, store);
                await sensor.LearnBackgroundAsync();
                var position = await sensor.GetPositionAsync();

                Assert.Equal(new Point2D(200, 170), position.XAxis);
                Assert.Equal(new Point2D(120, 150), position.YAxis);
            }
            finally
            {
                Environment.SetEnvironmentVariable("ESCAPI_IMAGES", previous);
            }
        }

        [Fact]
        public async Task TheMarkersDecideTheAxesAndAToolReachingTheFrameEdgeIsNotSeen()
        {
            // Camera B shows the X-axis markers, so its tip is the X position; camera A's tool runs off the bottom.
            var sensor = Sensor(
                new List<int[]> { Frame(YMarkers), Frame(YMarkers), Frame(YMarkers, new Point2D(120, H - 1)) },
                new List<int[]> { Frame(XMarkers), Frame(XMarkers), Frame(XMarkers, new Point2D(200, 170)) });
            await sensor.LearnBackgroundAsync();
            // Camera B shows XMarkers, so its tip becomes XAxis even though it is the second
            // camera.
            var position = await sensor.GetPositionAsync();

            Assert.True(position.IsVisibleOnXAxis);
            Assert.Equal(new Point2D(200, 170), position.XAxis);
            Assert.False(position.IsVisibleOnYAxis);
        }

        [Fact]
        public async Task LearningTheBackgroundFailsWhenEveryAttemptFails()
        {
            // Dark frames without markers: the axes can't be identified, so the only attempt fails.
            var dark = new List<int[]> { Frame(new int[0][]) };
            // Assert.ThrowsAsync<Exception> passes only for exactly System.Exception, not for a
            // subclass.
            await Assert.ThrowsAsync<Exception>(() => Sensor(dark, dark).LearnBackgroundAsync());
        }
    }
}
