/*
 * Each test prepares the shipped calibration, wires the robot client, board, GPIO manager and
 * physical model in Start, builds a job with OrchestrationFactory, runs it through a Conductor and
 * checks the token's result and failure reasons, the arm's final pose and where the tool now sits.
 * Calibration changes must come before Start, which builds everything from _calibration. Changes a
 * job reads back from the file go through Calibrate, which commits them and rereads, so in-memory
 * edits such as FiveBays come after it. HandOver simulates the tool moving by shifting its
 * identification reading between inputs when the controller switches the connector lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Calibration.Identification;
using BioAssemblyBot.Core.Calibration.RingLight;
using BioAssemblyBot.Core.Calibration.Temperature;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.LightController.CALBETOR;
using BioAssemblyBot.Core.Orchestration;
using BioAssemblyBot.Core.Orchestration.Calibration.RingLight;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.Scanning;
using BioAssemblyBot.Core.Temperature;
using BioAssemblyBot.Core.Tests.Tools;
using BioAssemblyBot.Epson;
using CALBETOR.Core.Geometry;
using EpsonController;
using MicrocontrollerStandIn;
using Newtonsoft.Json;
using BioAssemblyBot.Core.Calibration.LightSensor;
using GpioServer;
using LightSensorServer;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>
    /// Tool and calibration jobs from OrchestrationFactory.Create… through a Conductor, on the shipped calibration
    /// (Series400): EpsonParallel on the Epson controller stand-in, the microcontroller board, the physical model.
    /// </summary>
    [Collection("Calibration file")]
    public sealed class FactoryJobTests : IDisposable
    {
        /// <summary>
        /// The folder the calibration store writes to; the shared collection keeps these tests from
        /// running beside the other calibration tests.
        /// </summary>
        private static readonly string BinFolder = Path.GetDirectoryName(typeof(CalibrationValues).Assembly.Location);
        private readonly EpsonControllerStandIn _controller = new EpsonControllerStandIn("secret");
        /// <summary>
        /// Job events go to a fake sink; no test reads them.
        /// </summary>
        private readonly IEventSender _events = new InterfaceFake<IEventSender>().Object;
        /// <summary>
        /// Replaced by each call to Prepare.
        /// </summary>
        private CalibrationValues _calibration;
        private MicrocontrollerBoard _board;
        /// <summary>
        /// Built by Start; Bay, HandOver and every job need Start to have run.
        /// </summary>
        private EpsonParallel _robot;
        private PhysicalProvider _physical;
        private GpioManager _io;
        /// <summary>
        /// Kept so the ring-light calibration job gets the same light controller the physical model
        /// was built with.
        /// </summary>
        private CalbetorDigitalLightController _ringLight;

        public FactoryJobTests()
        {
            // Every test starts from the shipped file, whatever the previous test committed.
            File.WriteAllText(Path.Combine(BinFolder, "calibration_.xml"),
                File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "calibration_Default.xml")));
            // The commit refreshes the cache, so Prepare's read returns the file just written.
            Reload();
            Prepare();
            Directory.CreateDirectory(Paths.Root); // the machine's data folder: the retrieve logs its peak torque there
        }

        /// <summary>Read the calibration file; set in memory what the shipped file lacks.</summary>
        private void Prepare()
        {
            // A new read each time, so edits made to the previous object are gone after a
            // Calibrate.
            _calibration = CalibrationValues.GetReadOnly();
            _calibration.StorageBays.HighSpeed = _calibration.StorageBays.HighAcceleration = 50; // the shipped file holds no bay speeds
            // Low speed and acceleration 10 against high 50.
            _calibration.StorageBays.LowSpeed = _calibration.StorageBays.LowAcceleration = 10;
            // The bays are marked calibrated and T-slot connectors set.
            _calibration.StorageBays.IsCalibrated = _calibration.StorageBays.TSlotConnectors = true;
            _calibration.StorageBays.AmbientToolApproachDepartVerticalDistance = 30;
            // the shipped file holds no cage box: the arm's reach
            _calibration.RestrictionBoundaries.BABCageRestrictionBoundary.CalibrationBoundingBox = new CalibrationBoundary(new Point3d(-600, -600, -100), new Point3d(600, 600, 600));
        }

        /// <summary>Joined as the start joins them; the series is read from the calibration.</summary>
        private void Start(ModelSeries series = ModelSeries.Series400)
        {
            // Set before the robot client is built, as the client reads the series from the
            // calibration.
            _calibration.Default.ModelSeries = series;
            IPEndPoint Local(int port) => new IPEndPoint(IPAddress.Loopback, port);
            _robot = new EpsonParallel(Local(_controller.RemotePort), "secret", Local(_controller.SpelPort), Local(_controller.StatusPort),
                Local(_controller.PointsPort), Local(_controller.HealthPort), _calibration);
            // Signalled once the client's connections are up; the wait is asserted below.
            var ready = new ManualResetEventSlim();
            _robot.ReadyForCommands += (s, e) => ready.Set();
            _board = new MicrocontrollerBoard(_calibration.Channels);
            // Only these tests connect the board; the model tests build it without calling
            // Connect.
            _board.Connect();
            // The GPIO manager sits over both the robot client and the board.
            var io = _io = new GpioManager(_robot, _board, _calibration);
            _physical = new PhysicalProvider(_robot, _board, io, _calibration, ringLightController: _ringLight = new CalbetorDigitalLightController(io));
            // The client and the model need each other: the model is built with the client, then
            // the client is handed the model's robot and the GPIO manager.
            _robot.Robot = (Robot)_physical.Robot;
            _robot.SetGpioManager(io);
            Assert.True(ready.Wait(20000), "clients not started");
            // After the ready signal, up to 10 s more for a good status and the Ready print state;
            // the loop ends at the deadline without failing the test.
            var until = DateTime.Now.AddSeconds(10);
            while (!(_robot.StatusOk && _robot.PrintState == PrintStates.Ready) && DateTime.Now < until) Thread.Sleep(50);
        }

        public void Dispose()
        {
            // The controller goes first; Reload then commits the file as it now stands, so the
            // next read in the process comes from the file, not from this test's in-memory
            // changes.
            _controller.Dispose();
            Reload();
        }

        private static void Reload()
        {
            var writable = CalibrationValues.GetWritableLock();
            try { CalibrationValues.CommitWritableLock(writable); }
            finally { CalibrationValues.ReleaseWritableLock(); }
        }

        /// <summary>
        /// Process returns once the job has ended, so the tests read the token's result straight
        /// after.
        /// </summary>
        private static OrchestratalToken Run(OrchestratalToken token)
        {
            new Conductor().Process(token);
            return token;
        }

        /// <summary>In turn, the tool goes from one identification input to another once the quick connector's engage (2) or disengage (3) line switches on.</summary>
        private void HandOver(float volts, params (int Output, int From, int To)[] steps) => new Thread(() =>
        {
            // Steps run in order, each polling every 10 ms with no time limit until the controller
            // output is on; the thread is a background one, so a wait that never ends does not
            // keep the process alive.
            foreach (var step in steps)
            {
                while (!_controller.GetOutput(step.Output)) Thread.Sleep(10);
                // The old input is cleared before the new one is set, so the tool is never seen on
                // two inputs at once.
                _board.SetAnalogInputStateFloat(step.From, 0);
                _board.SetAnalogInputStateFloat(step.To, volts);
            }
        }) { IsBackground = true }.Start();

        /// <summary>The Series400 return passes bays 3 and 5 (numbers 2 and 4): the shipped file holds two bays.</summary>
        private void FiveBays()
        {
            // Range(2, 3) adds numbers 2, 3 and 4; X = 100n − 200 puts them at 0, 100 and 200, all
            // at Y 150, Z 100.
            _calibration.StorageBays.Bays = _calibration.StorageBays.Bays.Concat(Enumerable.Range(2, 3).Select(n => new StorageBay { Id = Guid.NewGuid(), Number = n,
                Type = StorageBayType.Ambient, ContainerType = StorageContainerType.Tool, IsCalibrated = true, Position = new SixAxisPoint(100 * n - 200, 150, 100, 0, 0, 0) })).ToArray();
            foreach (var bay in _calibration.StorageBays.Bays) // the points the series-400 moves find the nearest bay by
                bay.Minimums = new StorageBayMinimums { Points = { bay.Position.XYZ } };
            // For n = 3, 4, 5 the identification inputs go on channels 4, 5 and 6, with enum
            // values 2, 3 and 4 below AmbientBayToolIdentification1.
            foreach (var n in new[] { 3, 4, 5 })
                _calibration.Channels.InputAnalogChannels.Add(new InputAnalogChannel { InputAnalogEnum = InputAnalogEnum.AmbientBayToolIdentification1 - n + 1, Channel = n + 1 });
        }

        /// <summary>
        /// Needs Start; Single throws if no bay, or more than one, has that number.
        /// </summary>
        private StorageBay Bay(int number) => _physical.StorageBays.Single(b => b.Number == number);

        /// <summary>Calibrated in the file as the calibration editor does (jobs that write the calibration read it there), then read back.</summary>
        private void Calibrate(Action<CalibrationValues> change)
        {
            var writable = CalibrationValues.GetWritableLock();
            // The change is applied to the writable object and committed inside try, the lock
            // released in finally.
            try { change(writable); CalibrationValues.CommitWritableLock(writable); }
            finally { CalibrationValues.ReleaseWritableLock(); }
            // Rereads the committed file and puts the in-memory defaults back on top.
            Prepare();
        }

        [Fact]
        public void SetStorageBayCalibrationTeachesTheRobotPoseToTheBay()
        {
            Start();
            // The arm is readied and moved; its pose is what the job then teaches.
            _robot.PrepareToMove();
            Assert.True(_robot.MoveToPoint(new SixAxisPoint(120, 380, 150, 0, 0, 180)));

            // The job teaches the arm's current pose to bay number 1.
            var token = Run(OrchestrationFactory.CreateSetStorageBayCalibrationOrchestration(_robot, _events, _physical, _calibration.StorageBays.Bays, 1));

            Assert.Equal(OrchestratalStatus.Finished, token.Result);
            // Read back from the file, where the job writes the calibration.
            var taught = CalibrationValues.GetReadOnly().StorageBays.Bays.Single(b => b.Number == 1).Position;
            // Rounded to three places before comparing with the commanded 120, 380, 150.
            Assert.Equal(new[] { 120.0, 380, 150 }, new[] { taught.XYZ.X, taught.XYZ.Y, taught.XYZ.Z }.Select(v => Math.Round(v, 3)));
            // The physical model's bay carries the same position, so the model is updated as well
            // as the file.
            Assert.Equal(taught.XYZ.X, Bay(1).Position.XYZ.X);
        }

        [Fact]
        public void RetrieveToolPicksTheToolFromItsBay()
        {
            Start();
            _board.SetAnalogInputStateFloat(1, 200); // the ambient tool in bay 1 (number 0)
            // The job starts from the safety pose.
            Assert.True(_robot.MoveToSafety());
            // When output 2, the connector's engage line, comes on, the tool's reading moves from
            // bay input 1 to the arm's input 3.
            HandOver(200, (2, 1, 3));

            var token = Run(OrchestrationFactory.CreateRetrieveToolOrchestration(_robot, _events, _physical, null, null, null, null, null, null, Bay(0)));

            Assert.Equal(OrchestratalStatus.Finished, token.Result);
            Assert.Empty(token.FailureReasons);
            // The arm ends at safety pose 0.
            Assert.True(_robot.IsNear(_robot.GetSafety(0)));
            Assert.Equal(ToolType.Ambient, _physical.Robot.CurrentTool(false)?.ToolType);
            // The bay the tool came from is now empty.
            Assert.False(Bay(0).HasTool(false));
        }

        [Fact]
        public void RetrieveToolStuckInItsBayIsRolledBackOutOfTheBay()
        {
            Start();
            _board.SetAnalogInputStateFloat(1, 200); // the ambient tool stays in bay 1: no hand-over when the connector engages
            Assert.True(_robot.MoveToSafety());

            var token = Run(OrchestrationFactory.CreateRetrieveToolOrchestration(_robot, _events, _physical, null, null, null, null, null, null, Bay(0)));

            Assert.Equal(OrchestratalStatus.Faulted, token.Result);
            // Only the end of the failure message is compared.
            Assert.Contains(token.FailureReasons, r => r.Message.EndsWith("Could not connect to tool."));
            Assert.True(_robot.IsNear(_robot.GetSafety(0)), "the arm is left in the bay");
            // Output 3, the disengage line, is left on.
            Assert.True(_controller.GetOutput(3)); // the quick connector let the tool go
        }

        [Fact]
        public void ReturnToolLeavesTheToolInAnEmptyBay()
        {
            // FiveBays before Start, since Start builds the model from _calibration.
            FiveBays();
            Start();
            _board.SetAnalogInputStateFloat(3, 200); // the ambient tool on the arm
            Assert.True(_robot.MoveToSafety());
            // When the disengage line, output 3, comes on, the reading moves from the arm's input
            // 3 to input 2, which is bay number 1.
            HandOver(200, (3, 3, 2));

            // Bay number 1 is the empty bay the tool goes to.
            var token = Run(OrchestrationFactory.CreateReturnToolOrchestration(_robot, _events, _physical, null, null, null, null, null, null, Bay(1)));

            Assert.Equal(OrchestratalStatus.Finished, token.Result);
            Assert.Empty(token.FailureReasons);
            Assert.True(_robot.IsNear(_robot.GetSafety(0)));
            Assert.False(_physical.Robot.HasTool(false));
            Assert.Equal(ToolType.Ambient, Bay(1).CurrentTool(false)?.ToolType);
        }

        [Fact]
        public void EnduranceLoopsOfNoMinutesAreRefusedAfterTheHomeMove()
        {
            Start();
            // Both loops are asked for 0 minutes, the last argument.
            var ul = Run(OrchestrationFactory.CreateUlTestLoopOrchestration(_events, _physical, null, null, null, null, null, null, _robot, null, 0));
            var pxl = Run(OrchestrationFactory.Create2PxlTestLoopOrchestration(_events, _physical, null, null, null, null, null, null, _robot, null, 0));

            Assert.Equal(OrchestratalStatus.Faulted, ul.Result);
            Assert.Equal("durationMinutes is required to be greater than 0", ul.FailureReasons.Single().Message);
            Assert.Equal(OrchestratalStatus.Faulted, pxl.Result);
            Assert.Equal("durationMinutes is required to be greater than 0", pxl.FailureReasons.Single().Message);
            // The arm is still moved to safety 0 before the duration is refused.
            Assert.True(_robot.IsNear(_robot.GetSafety(0)));
        }

        [Fact]
        public void HeightMapScanFetchesTheSensorScansTheStageAndReturnsIt()
        {
            // The sensor is identified at 4; the reading 400 set below matches it, as 200 matches
            // the ambient tool.
            _calibration.Identification.Tools.Add(new ToolIdentification(ToolType.DisplacementSensor, 4, 0.5f, 0.25f));
            _calibration.PhysicalObjects.Tools = _calibration.PhysicalObjects.Tools.Concat(new[] { new Tool { ToolType = ToolType.DisplacementSensor, Identifier = Guid.NewGuid() } }).ToArray();
            // The sensor's DisplacementQ2 input at bit field value 8.
            _calibration.Channels.InputDigitalChannels.Add(new InputDigitalChannel { InputDigitalEnum = InputDigitalEnum.DisplacementQ2, BitFieldValue = 8 });
            _calibration.TipToStageOffset.PointOnStage = new Point3d(0, 0, 3);
            FiveBays();
            Start();
            _board.SetAnalogInputStateFloat(1, 400); // the displacement sensor in bay 1
            Assert.True(_robot.MoveToSafety());
            // Engage takes the sensor from bay input 1 to the arm; disengage puts it back on input
            // 1.
            HandOver(400, (2, 1, 3), (3, 3, 1));
            var sensor = new InterfaceFake<IDisplacementProvider>();
            // The fake sensor answers every distance request with the controller's current Z less
            // 100.
            sensor.On["NextDistanceAfter"] = a => _controller.Pose[2] - 100; // a flat stage at Z 100
            // A unique temporary file per run, deleted after reading.
            var file = Path.Combine(Path.GetTempPath(), "scan-" + Guid.NewGuid() + ".json");

            // The job writes its scan to the file path given last.
            var token = Run(OrchestrationFactory.CreateAcquireHeightMapOrchestration(_events, _robot, sensor.Object, _physical, null, null, null, null, null, null,
                _physical.Stages.First(), null, 0, 0, 2, 2, 150, 1, false, 0, 0, 0, file));

            Assert.Equal(OrchestratalStatus.Finished, token.Result);
            var scan = JsonConvert.DeserializeObject<ScanData>(File.ReadAllText(file));
            File.Delete(file);
            // By the fake's rule, 50 = 150 − 100, so every reading was taken with the controller
            // at Z 150.
            Assert.Equal(new double[] { 50, 50, 50, 50 }, scan.Values.Select(v => v.Distance));
            // The sensor is back in bay number 0.
            Assert.Equal(ToolType.DisplacementSensor, Bay(0).CurrentTool(false)?.ToolType);
            Assert.True(_robot.IsNear(_robot.GetSafety(0)));
        }

        [Fact]
        public void TemperatureBiasIsTheBayReadingLessTheArmReading()
        {
            var ringLight = Guid.NewGuid();
            // Calibrate, since the job writes the calibration and reads it from the file.
            Calibrate(c =>
            {
                c.StorageBays.Bays.Single(b => b.Number == 0).Type = StorageBayType.Heating; // bay 1 holds the heated ring-light tool, its thermocouple on input 8
                // Input 7 identifies the tool in the heating bay; input 8 is that bay's
                // temperature and input 9 the arm tool's.
                c.Channels.InputAnalogChannels.Add(new InputAnalogChannel { InputAnalogEnum = InputAnalogEnum.HeatingBayToolIdentification, Channel = 7 });
                c.Channels.InputAnalogChannels.Add(new InputAnalogChannel { InputAnalogEnum = InputAnalogEnum.HeatingBayToolTemperatureValue, Channel = 8 });
                c.Channels.InputAnalogChannels.Add(new InputAnalogChannel { InputAnalogEnum = InputAnalogEnum.RobotToolTemperatureValue, Channel = 9 });
                // Outputs 4 and 5 switch the bay heating and the tool's heating or cooling.
                c.Channels.OutputDigitalChannels.Add(new OutputDigitalChannel { OutputDigitalEnum = OutputDigitalEnum.HeatingBaySignal, Channel = 4 });
                c.Channels.OutputDigitalChannels.Add(new OutputDigitalChannel { OutputDigitalEnum = OutputDigitalEnum.RobotToolHeatingCoolingSignal, Channel = 5 });
                // The ring-light tool has its own id, identified at 6.
                c.Identification.UniqueTools.Add(new ToolUniqueIdentification(ToolType.HeatingRingLight365) { Ids = new List<UniqueIdentification> { new UniqueIdentification(ringLight, 6, 0.5f, 0.25f) } });
                c.PhysicalObjects.Tools = c.PhysicalObjects.Tools.Concat(new[] { new Tool { ToolType = ToolType.HeatingRingLight365, Identifier = ringLight } }).ToArray();
                // One heating PID mode for the tool type.
                c.TemperatureSettings.TemperatureToolTypeSettings = new List<TemperatureToolTypeSetting> { new TemperatureToolTypeSetting { ToolType = ToolType.HeatingRingLight365,
                    TemperaturePidModes = new List<TemperaturePidMode> { new TemperaturePidMode(TemperatureOperationMode.Heating, 100, 0, 0, null) } } };
                // A measuring position for this tool type, without which the model refuses a
                // ring-light tool.
                c.RingLightMeasurement = new MeasureRingLightCalibration { RingLightPositions = new[] { new RingLightPosition { ToolType = ToolType.HeatingRingLight365 } } };
                // The points (0, 0) and (100, 100) map readings one to one, which is how 40 and 37
                // on the board become 40 °C and 37 °C.
                c.TemperatureHardware.TemperatureMeasurement.Add(new ThermocoupleTransducer(TemperatureMeasurementHardware.HeatingRingLight365Tool, "heating",
                    new List<ThermocoupleTransducerDataPoint> { new ThermocoupleTransducerDataPoint(0, 0), new ThermocoupleTransducerDataPoint(100, 100) }, 0, 10, 1, null, 60, 10));
            });
            // After Calibrate, whose Prepare would have dropped the extra bays.
            FiveBays();
            _calibration.Pneumatics.EngageDelayMs = 2000; // the connector's engage time: the arm identifies the tool after the bay has let it go
            Start();
            // 600 on input 7 puts the ring light in the heating bay.
            _board.SetAnalogInputStateFloat(7, 600);
            _board.SetAnalogInputStateFloat(8, 40); // 40 °C read in the bay
            Assert.True(_robot.MoveToSafety());
            // Engage moves the reading from bay input 7 to the arm's input 3; disengage moves it
            // back.
            HandOver(600, (2, 7, 3), (3, 3, 7));
            var done = false;
            new Thread(() => { while (!done) { _board.SetAnalogInputStateFloat(9, 37); Thread.Sleep(100); } }) { IsBackground = true }.Start(); // the arm's thermocouple reads 37 °C

            var token = Run(OrchestrationFactory.CreateCalibrateTemperatureBiasOrchestration(_robot, _events, _physical, null, null, null, null, null, null, _board, _io, null));
            // Stops the writer thread once the job has returned.
            done = true;

            Assert.Equal(OrchestratalStatus.Finished, token.Result);
            Assert.Empty(token.FailureReasons);
            // 40 read in the bay less 37 on the arm gives 3, checked to three decimals.
            Assert.Equal(3, CalibrationValues.GetReadOnly().TemperatureHardware.Get(TemperatureMeasurementHardware.HeatingRingLight365Tool).Offsets.OffsetOnRobotArmCelsius, 3);
            // The tool is returned to bay number 0.
            Assert.Equal(ToolType.HeatingRingLight365, Bay(0).CurrentTool(false)?.ToolType);
        }

        [Fact]
        public void RingLightCalibrationRecordsTheSensorReadingForEachDutyCycle()
        {
            int FreePort() { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); return port; }
            using (var gpio = new GpioServiceStandIn { SystemId = "GPIO-7" })
            using (var sensor = new LightSensorStandIn())
            {
                gpio.AddDevice("IO-A", 16, 16, 8, 8);
                int gpioPort = FreePort(), sensorPort = FreePort();
                gpio.Start(gpioPort);
                // The sensor id ILT is what the ring-light position and the sensor calibration
                // below refer to.
                sensor.AddSensor("ILT", 0, 5);
                sensor.Start(sensorPort);
                sensor.SetIrradiance("ILT", 2.5f); // W/cm² under the ring light
                var ringLight = Guid.NewGuid();
                // Everything the job reads from the file goes in through Calibrate.
                Calibrate(c =>
                {
                    c.Identification.UniqueTools.Add(new ToolUniqueIdentification(ToolType.AmbientRingLight365) { Ids = new List<UniqueIdentification> { new UniqueIdentification(ringLight, 6, 0.5f, 0.25f) } });
                    c.PhysicalObjects.Tools = c.PhysicalObjects.Tools.Concat(new[] { new Tool { ToolType = ToolType.AmbientRingLight365, Identifier = ringLight } }).ToArray();
                    // The sensor is reached along a path from home to its safety pose, then read
                    // at the same X and Y, 100 lower.
                    c.RingLightMeasurement = new MeasureRingLightCalibration { RingLightPositions = new[] { new RingLightPosition { ToolType = ToolType.AmbientRingLight365, SensorId = "ILT",
                        PathFromHomeToSensorSafety = { new SixAxisPoint(0, -100, 250, 0, 0, 180) }, SensorReadingPosition = new SixAxisPoint(0, -100, 150, 0, 0, 180) } } };
                    c.LightSensor.LightSensors.Add(new LightSensorHardwareCalibration { LightSensorId = "ILT", ServiceAddress = "127.0.0.1", ServicePort = sensorPort });
                    // The GPIO service address is host and port joined by a colon.
                    c.Gpio.GpioServices.Add(new BioAssemblyBot.Core.Calibration.Gpio.GpioService { ServiceAddress = "127.0.0.1:" + gpioPort });
                    // PWM output 1 on channel 6 of device IO-A drives the light.
                    c.Channels.OutputDigitalChannels.Add(new OutputDigitalChannel { OutputDigitalEnum = OutputDigitalEnum.PwmSignal1, Channel = 6, DeviceIdentifier = "IO-A" });
                });
                FiveBays();
                Start();
                // 600 matches the ring light's entry at 6.
                _board.SetAnalogInputStateFloat(1, 600); // the ring light in bay 1
                Assert.True(_robot.MoveToSafety());
                HandOver(600, (2, 1, 3), (3, 3, 1));
                RingLightIrradianceValues.IncrementHoursSinceLastCalibration(ringLight, 100); // the 100 hours between calibrations are used up

                // Given the bay, the light controller and the GPIO manager built in Start.
                var token = Run(OrchestrationFactory.CreateRingLightCalibrationOrchestration(_robot, _board, _events, _physical, null, null, null, null, null, null, Bay(0), _ringLight, _io, null));

                // one sensor reading per duty cycle the light is driven at (PWM on the GPIO service board), saved as the tool's irradiance table
                Assert.Equal(OrchestratalStatus.Finished, token.Result);
                Assert.Empty(token.FailureReasons);
                // One sensor reading per entry in DutyCycleValues.
                Assert.Equal(RingLightIrradianceValues.DutyCycleValues.Length, sensor.ReadingCount("ILT"));
                Assert.Equal(2.5f, RingLightIrradianceValues.Load().GetMaximumIrradiance(ringLight).Irradiance);
                Assert.Equal(0, RingLightIrradianceValues.Load().GetHoursSinceLastCalibration(ringLight)); // the expired calibration is renewed
                // The ring light ends back in bay number 0.
                Assert.Equal(ToolType.AmbientRingLight365, Bay(0).CurrentTool(false)?.ToolType);
            }
        }

        [Fact]
        public void RingLightBeamProfileReportsSuccessWhenEveryHeightIsMeasured()
        {
            using (var sensor = new LightSensorStandIn())
            {
                int port = ServiceStandIns.HttpStandIn.FreePort();
                sensor.AddSensor("ILT", 0, 5);
                sensor.Start(port);
                sensor.SetIrradiance("ILT", 2.5f);
                Calibrate(c =>
                {
                    c.RingLightMeasurement = new MeasureRingLightCalibration { RingLightPositions = new[] { new RingLightPosition { ToolType = ToolType.AmbientRingLight365, SensorId = "ILT",
                        SensorReadingPosition = new SixAxisPoint(0, -100, 150, 0, 0, 180) } } };
                    c.LightSensor.LightSensors.Add(new LightSensorHardwareCalibration { LightSensorId = "ILT", ServiceAddress = "127.0.0.1", ServicePort = port });
                });
                var rig = new ToolRig(ToolType.AmbientRingLight365); // the ring light on the arm
                // Every move reports success.
                rig.Provider.On["MoveToPoint"] = a => true;
                var io = new InterfaceFake<IGpioManager>();
                // Every PWM write reports success.
                io.On["SetDigitalOutputPwm"] = a => true;
                // The model hands out a light controller over the fake GPIO manager.
                rig.Physical.On["LightControllerForToolType"] = a => new CalbetorDigitalLightController(io.Object);
                var profile = new DetermineRingLightBeamProfileOrchestration(rig.Provider.Object, io.Object, rig.Physical.Object, ToolType.AmbientRingLight365, Guid.NewGuid());
                RingLightBeamProfileDeterminationEventArgs reported = null;
                // Keeps the latest update; one of another type sets it to null.
                profile.OnUpdate += (s, e) => reported = e as RingLightBeamProfileDeterminationEventArgs;

                // Run directly with Execute, not through a Conductor, and checked by its own
                // Status.
                profile.Execute();

                Assert.Equal(OrchestratalStatus.Finished, profile.Status);
                // The reported message is shown if Success is false.
                Assert.True(reported.Success, reported.Message);
            }
        }
    }
}
