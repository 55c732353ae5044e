/*
 * Runs the displacement calibration and stage leveling orchestrations end to end through a
 * Conductor. The constructor resets the calibration file and commits a stage point. It then edits
 * the read-only calibration to add a displacement sensor tool, its identification and a digital
 * input. Next it connects EpsonParallel to the controller's five ports and wires a
 * MicrocontrollerBoard and GpioManager into a PhysicalProvider. Finally it waits until the robot
 * is ready and the sensor is identified on the arm. Sensor() derives every reading from the
 * controller's current pose, so each measurement follows the arm.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Calibration.Identification;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Orchestration.Calibration;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.Tests.Tools;
using BioAssemblyBot.Epson;
using CALBETOR.Core.Geometry;
using EpsonController;
using MicrocontrollerStandIn;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>
    /// Calibration jobs through a Conductor on the shipped calibration, the Epson controller stand-in behind EpsonParallel
    /// and the microcontroller board, with the displacement sensor tool on the arm. The sensor (a device no stand-in
    /// serves) reads the stand-in arm's height: 100 counts per mm.
    /// </summary>
    [Collection("Calibration file")]
    public sealed class CalibrationJobTests : IDisposable
    {
        private static readonly string BinFolder = Path.GetDirectoryName(typeof(CalibrationValues).Assembly.Location);
        private readonly EpsonControllerStandIn _controller = new EpsonControllerStandIn("secret");
        private readonly CalibrationValues _calibration;
        private readonly EpsonParallel _robot;
        private readonly PhysicalProvider _physical;

        public CalibrationJobTests()
        {
            File.WriteAllText(Path.Combine(BinFolder, "calibration_.xml"),
                File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "calibration_Default.xml")));
            var writable = CalibrationValues.GetWritableLock();
            try
            {
                // This is the only change written to the file through the writable lock; the edits
                // below are made on the read-only object and never committed.
                writable.TipToStageOffset.PointOnStage = new Point3d(0, 0, 3);
                CalibrationValues.CommitWritableLock(writable);
            }
            finally { CalibrationValues.ReleaseWritableLock(); }
            _calibration = CalibrationValues.GetReadOnly();
            // Lets the 4 V analog reading, set at the end of the constructor, identify the
            // displacement sensor.
            _calibration.Identification.Tools.Add(new ToolIdentification(ToolType.DisplacementSensor, 4, 0.5f, 0.25f));
            _calibration.PhysicalObjects.Tools = _calibration.PhysicalObjects.Tools.Concat(new[] { new Tool { ToolType = ToolType.DisplacementSensor, Identifier = Guid.NewGuid() } }).ToArray();
            _calibration.Channels.InputDigitalChannels.Add(new InputDigitalChannel { InputDigitalEnum = InputDigitalEnum.DisplacementQ2, BitFieldValue = 8 });
            // The leveling search stops at this height, because the sensor input never trips.
            _calibration.MeasureStageLevel.MinimumHeight = 300;

            // joined as the start joins them
            IPEndPoint Local(int port) => new IPEndPoint(IPAddress.Loopback, port);
            // Every endpoint is on loopback at the port the controller reports for that channel.
            _robot = new EpsonParallel(Local(_controller.RemotePort), "secret", Local(_controller.SpelPort), Local(_controller.StatusPort),
                Local(_controller.PointsPort), Local(_controller.HealthPort), _calibration);
            var ready = new ManualResetEventSlim();
            // The handler is attached before the clients can report ready, so the event cannot be
            // missed before the 20 s wait.
            _robot.ReadyForCommands += (s, e) => ready.Set();
            var board = new MicrocontrollerBoard(_calibration.Channels);
            board.Connect();
            var io = new GpioManager(_robot, board, _calibration);
            _physical = new PhysicalProvider(_robot, board, io, _calibration);
            // The robot and the physical provider refer to each other, so the Robot and the GPIO
            // manager are set after both exist.
            _robot.Robot = (Robot)_physical.Robot;
            _robot.SetGpioManager(io);
            Assert.True(ready.Wait(20000), "clients not started");
            var identified = new ManualResetEventSlim();
            // Subscribing before the analog input changes keeps the tool-change event from firing
            // unobserved.
            _physical.RobotToolChanged += (s, e) => identified.Set();
            board.SetAnalogInputStateFloat(3, 400); // 4 V on the robot's tool identification input: the displacement sensor
            Assert.True(identified.Wait(5000));
            // Polls every 50 ms for up to 200 rounds (10 s) for status OK and Ready. The loop ends
            // without failing if neither is reached.
            for (var i = 0; i < 200 && !(_robot.StatusOk && _robot.PrintState == PrintStates.Ready); i++)
                Thread.Sleep(50);
        }

        public void Dispose()
        {
            _controller.Dispose();
            // File.Delete does not throw when the file is absent, so this also works after the
            // calibration test, which writes no measurements.
            File.Delete(Paths.StageLevelMeasurements);
        }

        /// <summary>Reads the arm's height: raw 100 counts per mm (3000 at Z 300); distance to a stage tilted along X (Z 290 at X 0, rising 0.02 per mm).</summary>
        private IDisplacementProvider Sensor()
        {
            var sensor = new InterfaceFake<IDisplacementProvider>();
            // The raw count is 100 per mm around 3000 at Z 300. For example, Z 301 gives 3100 and
            // Z 320 gives 5000.
            sensor.On["NextRawValueAfter"] = a => (ushort)Math.Round(3000 + (_controller.Pose[2] - 300) * 100);
            // The distance is the arm's Z minus a stage plane of 290 + 0.02·X. At Z 300 this reads
            // 10 at X 0, 12 at X −100 and 8 at X 100.
            sensor.On["NextDistanceAfter"] = a => _controller.Pose[2] - (290 + 0.02 * _controller.Pose[0]);
            return sensor.Object;
        }

        [Fact]
        public void DisplacementCalibrationFitsTheSensorScaleOverItsRange()
        {
            _robot.PrepareToMove();
            var events = new InterfaceFake<IEventSender>();
            // CreateDisplacementCalibrationOrchestration(robot, eventSender, physicalProvider, displacementProvider)
            var token = new OrchestratalToken(new DisplacementCalibrationOrchestration(_robot, events.Object, _physical, Sensor()));

            new Conductor().Process(token);

            // FailureReasonsString becomes the assertion message, so a failed run shows why the
            // orchestration stopped.
            Assert.True(token.Result == OrchestratalStatus.Finished, token.FailureReasonsString);
            var stored = CalibrationValues.GetReadOnly().Displacement;
            Assert.Equal(100, stored.ValuePerDistance, 6);
            // 4050 is the mean of the lowest and highest readings: (3100 + 5000) / 2.
            Assert.Equal(4050, stored.ValueMidpoint, 6); // readings 3100 (Z 301) to 5000 (Z 320)
            Assert.Equal(PrintStates.Ready, _robot.PrintState);
        }

        [Fact]
        public void StageLevelingMeasuresCentreLeftAndRightAndSavesThem()
        {
            var stage = _calibration.MeasureStageLevel;
            stage.StartingHeight = 320;
            stage.SamplingPositions = new[]
            {
                new StageSamplingPosition { Number = 1, Location = SamplingPositionLocation.Center, Position = new SixAxisPoint(0, 350, 0, 0, 0, 180) },
                new StageSamplingPosition { Number = 2, Location = SamplingPositionLocation.Left, Position = new SixAxisPoint(-100, 250, 0, 0, 0, 180) },
                new StageSamplingPosition { Number = 4, Location = SamplingPositionLocation.Right, Position = new SixAxisPoint(100, 250, 0, 0, 0, 180) },
            };
            _calibration.StorageBays.Bays = _calibration.StorageBays.Bays.Concat(new[] { new StorageBay { Number = 2, Type = StorageBayType.DelrinHolder } }).ToArray();
            _calibration.Default.HighSpeed = _calibration.Default.HighAcceleration = 50;
            _calibration.Default.LowSpeed = _calibration.Default.LowAcceleration = 10;
            // The measurements file is removed first, so what is loaded afterwards can only come
            // from this run.
            File.Delete(Paths.StageLevelMeasurements);
            var events = new InterfaceFake<IEventSender>().Object;
            var sensor = Sensor();

            // CreatePrimaryStageLevelingOrchestration without its tool retrieval, home moves and tool return (the sensor is on the arm)
            var find = new FindStageAtCenterOrchestration(_robot, events, _physical);
            // Then chains the steps in order behind find, so a token built on find alone runs the
            // whole sequence.
            find.Then(new StageLevelingOrchestration(_robot, events, _physical, sensor, SamplingPositionLocation.Center))
                .Then(new StageLevelingOrchestration(_robot, events, _physical, sensor, SamplingPositionLocation.Left))
                .Then(new StageLevelingOrchestration(_robot, events, _physical, sensor, SamplingPositionLocation.Right))
                .Then(new SaveAutomaticStageLevelingResultsOrchestration());
            var token = new OrchestratalToken(find);

            new Conductor().Process(token);

            Assert.True(token.Result == OrchestratalStatus.Finished, token.FailureReasonsString);
            // The search from StartingHeight 320 descends to MinimumHeight 300, and every sampled
            // distance is taken there.
            Assert.Equal(300, find.Height); // the stand-in's sensor input never trips: the search ends at the minimum height
            var saved = StageLevelMeasurements.Load(new Point3d(0, 0, 0)).Points;
            // Each saved Z is the fake distance at Z 300: centre 300−290 = 10, left 300−(290−2) =
            // 12, right 300−(290+2) = 8.
            Assert.Equal(new[] { "0 350 10", "-100 250 12", "100 250 8" }, saved.Select(p => $"{p.X:0.###} {p.Y:0.###} {p.Z:0.###}"));
            // The fitted plane keeps the stage's tilt: higher on the left, lower on the right.
            var level = StageLevelMeasurements.Load(new Point3d(0, 350, 10));
            Assert.Equal(12, level.StageHeight(-100, 250), 3);
            Assert.Equal(8, level.StageHeight(100, 250), 3);
        }
    }
}
