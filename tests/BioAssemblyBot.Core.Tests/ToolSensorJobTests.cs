/*
 * Runs the tool-sensor orchestrations from OrchestrationFactory through a Conductor against the
 * robot controller object. Each test instance writes calibration_.xml as the default file plus a
 * ToolSensor section and a vision tip detector, then reloads it. Dispose restores the default file
 * and reloads again. Start must run first: it connects the robot, board and GPIO manager and sets
 * analog input 3. It also returns a DualCameraToolSensor whose faked cameras draw synthetic
 * frames. Each capture reads the controller's current flange pose, computes the tip with
 * TipInWorld and draws it with Frame, so moving the arm changes what the sensor sees.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using BioAssemblyBot.ComputerVision.OpenCV;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.ToolSensor;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Orchestration;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.Tests.Tools;
using BioAssemblyBot.Core.ToolSensor;
using BioAssemblyBot.Epson;
using CALBETOR.Core.Geometry;
using EpsonController;
using MicrocontrollerStandIn;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>
    /// The tool-sensor jobs from OrchestrationFactory through a Conductor on the Epson controller stand-in, with the tool
    /// sensor calibrated in the calibration file. The two cameras see what the arm holds: a tool whose tip sits at
    /// <see cref="Tip"/> from the flange (tool frame, turned by the flange's U, V, W); camera A looks along world Y
    /// (across = X), camera B along world X (across = Y), both with up = Z, 20 pixels per millimetre about the sensor
    /// centre <see cref="Sensor"/>.
    /// </summary>
    [Collection("Calibration file")]
    public sealed class ToolSensorJobTests : IDisposable
    {
        /// <summary>
        /// Equal to FrameWidth and FrameHeight in the inserted calibration.
        /// </summary>
        private const int W = 640, H = 480;
        /// <summary>
        /// Equal to DefaultPixelsPerMillimeter in the inserted calibration.
        /// </summary>
        private const double Ppm = 20;
        /// <summary>
        /// Sensor is the world centre the frames are drawn about, and also the vision tip
        /// detector's position. Tip is the flange-to-tip offset that MeasureTool is expected to
        /// recover.
        /// </summary>
        private static readonly double[] Sensor = { 200, 300, 50 }, Tip = { 1.5, -2, 80 };
        /// <summary>
        /// Top-left corners of 40 × 40 marker squares for camera A. YMarkers below holds the
        /// corners for camera B.
        /// </summary>
        private static readonly int[][] XMarkers = { new[] { 10, 10 }, new[] { 560, 10 }, new[] { 560, 60 } };
        private static readonly int[][] YMarkers = { new[] { 10, 10 }, new[] { 10, 400 }, new[] { 60, 400 } };
        /// <summary>
        /// Replaces the closing CalibrationValues tag, so the text ends with that tag again.
        /// </summary>
        private const string ToolSensorCalibration = @"
  <ToolSensor Enabled=""true"" FrameWidth=""640"" FrameHeight=""480"" ROIWidth=""640"" ROIHeight=""480"" HistoryLength=""2""
      BackgroundSensitivity=""16"" MinimumToolArea=""500"" ToolLength=""50"" ExcludeToolBottomHeight=""5"" DistanceAboveToStart=""30""
      DistanceAwayAtEnd=""50"" MinimumCorrectiveDistance=""0.04"" MaximumCorrectiveDistance=""5"" DefaultPixelsPerMillimeter=""20""
      MinimumPixelsPerMillimeter=""10"" MaximumPixelsPerMillimeter=""40"" MaxCaptureRetries=""1"" MaxIdentifyRetries=""1"">
    <SamplingPoints>
      <ToolSensorSamplingPoint ToolType=""Ambient"" Orientation=""First""><Pose><XYZ X=""201"" Y=""299"" Z=""131"" /><UVW U=""-112.5"" V=""0"" W=""-180"" /></Pose></ToolSensorSamplingPoint>
    </SamplingPoints>
  </ToolSensor>
  <TipToStageOffset ToolSensorType=""DualCameraToolSensor"">
    <WorldPosition><XYZ X=""200"" Y=""300"" Z=""130"" /><UVW U=""-112.5"" V=""0"" W=""-180"" /></WorldPosition>
    <TipOffset X=""0"" Y=""0"" Z=""80"" />
  </TipToStageOffset>
</CalibrationValues>";
        /// <summary>
        /// Replaces the closing PhysicalObjects tag and ends with it again.
        /// </summary>
        private const string VisionTipDetector = @"
    <VisionTipDetectors><VisionTipDetector Id=""55555555-5555-5555-5555-555555555555"">
      <Position><XYZ X=""200"" Y=""300"" Z=""50"" /><UVW U=""0"" V=""0"" W=""0"" /></Position><Size X=""40"" Y=""40"" Z=""40"" />
    </VisionTipDetector></VisionTipDetectors>
  </PhysicalObjects>";

        private static readonly string BinFolder = Path.GetDirectoryName(typeof(CalibrationValues).Assembly.Location);
        private readonly EpsonControllerStandIn _controller = new EpsonControllerStandIn("secret");
        /// <summary>
        /// No handlers are registered, so every event call returns its default value.
        /// </summary>
        private readonly IEventSender _events = new InterfaceFake<IEventSender>().Object;
        private readonly CalibrationValues _calibration;
        /// <summary>
        /// Left unset until Start runs.
        /// </summary>
        private EpsonParallel _robot;
        private PhysicalProvider _physical;
        private GpioManager _io;

        public ToolSensorJobTests()
        {
            var text = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "calibration_Default.xml"));
            File.WriteAllText(Path.Combine(BinFolder, "calibration_.xml"), text
                .Replace("</CalibrationValues>", ToolSensorCalibration).Replace("</PhysicalObjects>", VisionTipDetector));
            // Reloaded before GetReadOnly, so the copy read next already holds the inserted
            // sections.
            Reload();
            _calibration = CalibrationValues.GetReadOnly();
            // the shipped file holds no cage box: the arm's reach
            _calibration.RestrictionBoundaries.BABCageRestrictionBoundary.CalibrationBoundingBox = new CalibrationBoundary(new Point3d(-600, -600, -100), new Point3d(600, 600, 600));
        }

        public void Dispose()
        {
            _controller.Dispose();
            File.WriteAllText(Path.Combine(BinFolder, "calibration_.xml"),
                File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "calibration_Default.xml")));
            // Restores the default calibration so later test classes in the shared collection do
            // not see the tool-sensor sections.
            Reload();
        }

        private static void Reload()
        {
            var writable = CalibrationValues.GetWritableLock();
            try { CalibrationValues.CommitWritableLock(writable); }
            finally { CalibrationValues.ReleaseWritableLock(); }
        }

        /// <summary>Joined as the start joins them, the ambient tool on the arm; the sensor on the rendering cameras.</summary>
        private DualCameraToolSensor Start()
        {
            IPEndPoint Local(int port) => new IPEndPoint(IPAddress.Loopback, port);
            _robot = new EpsonParallel(Local(_controller.RemotePort), "secret", Local(_controller.SpelPort), Local(_controller.StatusPort),
                Local(_controller.PointsPort), Local(_controller.HealthPort), _calibration);
            var ready = new ManualResetEventSlim();
            _robot.ReadyForCommands += (s, e) => ready.Set();
            var board = new MicrocontrollerBoard(_calibration.Channels);
            // The board is connected before GpioManager and PhysicalProvider are given it.
            board.Connect();
            _io = new GpioManager(_robot, board, _calibration);
            _physical = new PhysicalProvider(_robot, board, _io, _calibration);
            _robot.Robot = (Robot)_physical.Robot;
            // Called after the robot's Robot property is assigned, once the physical model exists.
            _robot.SetGpioManager(_io);
            Assert.True(ready.Wait(20000), "clients not started");
            var until = DateTime.Now.AddSeconds(10);
            while (!(_robot.StatusOk && _robot.PrintState == PrintStates.Ready) && DateTime.Now < until) Thread.Sleep(50);
            board.SetAnalogInputStateFloat(3, 200); // the ambient tool on the arm

            var cameras = new InterfaceFake<IDualCameraToolSensorCaptureDevice>();
            // Arguments 1 and 3 are the frames for cameras A and B. Camera A's horizontal offset
            // is the tip's X minus Sensor's X, and camera B's is its Y minus Sensor's Y. Both use
            // the Z difference as height.
            cameras.On["CaptureAsync"] = a =>
            {
                var tip = TipInWorld(_controller.Flange);
                OpenCVFunctions.imdecode(Frame(XMarkers, tip[0] - Sensor[0], tip[2] - Sensor[2]), W, H, (Mat)a[1]);
                OpenCVFunctions.imdecode(Frame(YMarkers, tip[1] - Sensor[1], tip[2] - Sensor[2]), W, H, (Mat)a[3]);
                return Task.CompletedTask;
            };
            var store = new DctsDiagnosticImageStore(Path.Combine(Path.GetTempPath(), "dcts-" + Guid.NewGuid()), false);
            return new DualCameraToolSensor(cameras.Object, _robot, _calibration.ToolSensor, _calibration.Channels, store);
        }

        /// <summary>The tip in world: flange + Rz(U)·Ry(V)·Rx(W)·<see cref="Tip"/>.</summary>
        private static double[] TipInWorld(double[] flange)
        {
            // The flange's U, V and W are in degrees and are converted to radians.
            double u = flange[3] * Math.PI / 180, v = flange[4] * Math.PI / 180, w = flange[5] * Math.PI / 180;
            // Rotates Tip about X by W. At W = −180 the 80 mm Z offset becomes −80 and the −2 mm Y
            // offset becomes +2.
            double x1 = Tip[0], y1 = Tip[1] * Math.Cos(w) - Tip[2] * Math.Sin(w), z1 = Tip[1] * Math.Sin(w) + Tip[2] * Math.Cos(w);
            // Rotates about Y by V. With V = 0 this leaves X and Z unchanged.
            double x2 = x1 * Math.Cos(v) + z1 * Math.Sin(v), z2 = -x1 * Math.Sin(v) + z1 * Math.Cos(v);
            // Rotates about Z by U, then adds the flange position to get world coordinates.
            return new[] { flange[0] + x2 * Math.Cos(u) - y1 * Math.Sin(u), flange[1] + x2 * Math.Sin(u) + y1 * Math.Cos(u), flange[2] + z2 };
        }

        /// <summary>A dark frame with the markers and the white tool, 21 pixels wide from the top down to its tip (none while the tip is above the frame).</summary>
        private static int[] Frame(int[][] markers, double across, double up)
        {
            // W / 2 is integer 320. Example: 0.5 mm across and 1 mm up give tx = 320 + 10 = 330
            // and ty = 240 − 20 = 220.
            int tx = (int)Math.Round(W / 2 + across * Ppm), ty = (int)Math.Round(H / 2 - up * Ppm);
            var pixels = new int[W * H];
            for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                // Each pixel starts as the background value. A marker square overrides it, and the
                // tool column overrides both.
                int colour = 0x141414;
                foreach (var m in markers) if (x >= m[0] && x < m[0] + 40 && y >= m[1] && y < m[1] + 40) colour = 0x2828DC;
                // The column covers |x − tx| ≤ 10, which is 21 pixels, from row 0 down to row ty.
                // When ty is negative, no row qualifies and the tool is not drawn.
                if (Math.Abs(x - tx) <= 10 && y <= ty) colour = 0xFFFFFF;
                pixels[y * W + x] = colour;
            }
            // Pixels are stored row by row, at index y × W + x.
            return pixels;
        }

        private static OrchestratalToken Run(OrchestratalToken token)
        {
            new Conductor().Process(token);
            return token;
        }

        [Fact]
        public void MeasureToolFindsTheTipOffsetTheCamerasSee()
        {
            var sensor = Start();

            // The null arguments are dependencies the measure job does not use here.
            var token = Run(OrchestrationFactory.CreateMeasureToolOrchestration(_events, _robot, _physical, null, null, null, null, null, null, _io, sensor));

            Assert.Empty(token.FailureReasons.Select(f => f.Message));
            Assert.Equal(OrchestratalStatus.Finished, token.Result);
            // Reads the tool offset stored on the controller under the measured-tool number. Each
            // of X, Y and Z must be within 0.1 mm of Tip.
            var measured = _controller.ToolOffset(_calibration.Default.MeasuredToolNumber);
            for (int i = 0; i < 3; i++) Assert.InRange(measured[i], Tip[i] - 0.1, Tip[i] + 0.1);
            Assert.True(_robot.IsNear(_robot.GetSafety(0)));
        }

        [Fact]
        public void SetToolSensorPoseStoresThePoseThatCentresTheTip()
        {
            var sensor = Start();
            // With a zero flange position, TipInWorld returns just the rotated offset, about 80 mm
            // below the flange at this orientation.
            var flangeOffset = TipInWorld(new double[] { 0, 0, 0, -112.5, 0, -180 }); // the tip from the flange at the default orientation
            // The flange position that puts the tip exactly at the sensor centre.
            var centred = Enumerable.Range(0, 3).Select(i => Sensor[i] - flangeOffset[i]).ToArray();
            _robot.PrepareToMove();
            Assert.True(_robot.MoveToPoint(new SixAxisPoint(centred[0] + 1.2, centred[1] - 0.8, centred[2] + 1.5, -112.5f, 0, -180))); // jogged into the sensor by eye

            // The job is expected to correct the deliberate (1.2, −0.8, 1.5) offset of the jog.
            var token = Run(OrchestrationFactory.CreateSetToolSensorPoseOrchestration(_events, _robot, _physical, _io, sensor, ToolSensorOrientation.First));

            Assert.Empty(token.FailureReasons.Select(f => f.Message));
            Assert.Equal(OrchestratalStatus.Finished, token.Result);
            // Read from a new read-only calibration, so the check sees what the job committed. It
            // overwrites the Ambient/First sampling point inserted in the calibration text.
            var pose = CalibrationValues.GetReadOnly().ToolSensor.SamplingPoints.Single(p => p.ToolType == ToolType.Ambient && p.Orientation == ToolSensorOrientation.First).Pose;
            for (int i = 0; i < 3; i++) Assert.InRange(new[] { pose.XYZ.X, pose.XYZ.Y, pose.XYZ.Z }[i], centred[i] - 0.1, centred[i] + 0.1);
            // The orientation is expected to stay as jogged; only the position is corrected.
            Assert.Equal(-112.5, (double)pose.UVW.U, 3);
        }
    }
}
