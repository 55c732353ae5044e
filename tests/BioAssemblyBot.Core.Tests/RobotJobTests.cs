/*
 * Runs robot jobs built by OrchestrationFactory through a Conductor and checks what the
 * controller, board and robot report afterwards: its outputs, brakes, pose, joint range, arm side
 * and print state. The constructor copies the default calibration over calibration_.xml, reloads
 * it and adds the HEPA, lights and reset channels in memory. Each test that drives the arm first
 * calls Start, which wires EpsonParallel over loopback ports to the controller owned by the test,
 * connects the board, and builds the GPIO manager and physical provider on that same calibration.
 * Dispose stops the controller and reloads the file, so settings a test changes do not reach the
 * next test in the "Calibration file" collection. The last test skips Start and works only with
 * interface fakes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BAB_Service_Lib.Print;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Orchestration;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.Robots;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.Temperature;
using BioAssemblyBot.Core.Tests.Tools;
using BioAssemblyBot.Epson;
using CALBETOR.Core.Geometry;
using EpsonController;
using MicrocontrollerStandIn;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>
    /// Robot jobs from OrchestrationFactory.Create… run through a Conductor on the shipped calibration: the Epson
    /// controller stand-in behind EpsonParallel, the microcontroller board.
    /// </summary>
    [Collection("Calibration file")]
    public sealed class RobotJobTests : IDisposable
    {
        /// <summary>
        /// The constructor maps HEPAPower to this channel, and the fan test reads the same channel
        /// back from the controller.
        /// </summary>
        private const int HepaOutput = 5;
        /// <summary>
        /// Folder of the assembly that holds CalibrationValues; the constructor writes
        /// calibration_.xml here before reloading.
        /// </summary>
        private static readonly string BinFolder = Path.GetDirectoryName(typeof(CalibrationValues).Assembly.Location);
        /// <summary>
        /// Created with each test instance and disposed in Dispose; Start passes its five ports and
        /// the same string to EpsonParallel.
        /// </summary>
        private readonly EpsonControllerStandIn _controller = new EpsonControllerStandIn("secret");
        private readonly Events _events = new Events();
        private readonly Conductor _conductor = new Conductor();
        /// <summary>
        /// Shared by the robot, board, GPIO manager and physical provider; tests change its
        /// settings in place, and Dispose drops those changes by reloading.
        /// </summary>
        private CalibrationValues _calibration;
        private MicrocontrollerBoard _board;
        private EpsonParallel _robot;
        private PhysicalProvider _physical;
        private GpioManager _io;

        public RobotJobTests()
        {
            // Overwrites calibration_.xml with calibration_Default.xml from the base directory, so
            // every test begins from the same file.
            File.WriteAllText(Path.Combine(BinFolder, "calibration_.xml"),
                File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "calibration_Default.xml")));
            // Reload commits and releases the writable lock before GetReadOnly is called.
            Reload();
            _calibration = CalibrationValues.GetReadOnly();
            // The four channels are added only to the in-memory calibration: HEPA power on output
            // 5, the lights input at bit field value 4, the lights output on channel 0 and the
            // robot-controller reset on channel 6.
            _calibration.Channels.OutputDigitalChannels.Add(new OutputDigitalChannel { OutputDigitalEnum = OutputDigitalEnum.HEPAPower, Channel = HepaOutput });
            _calibration.Channels.InputDigitalChannels.Add(new InputDigitalChannel { InputDigitalEnum = InputDigitalEnum.Lights, BitFieldValue = 4 });
            _calibration.Channels.OutputDigitalChannels.Add(new OutputDigitalChannel { OutputDigitalEnum = OutputDigitalEnum.Lights, Channel = 0 });
            _calibration.Channels.OutputDigitalChannels.Add(new OutputDigitalChannel { OutputDigitalEnum = OutputDigitalEnum.ResetRobotController, Channel = 6 });
        }

        /// <summary>Joined as the start joins them: EpsonParallel, GPIO, physical model (the series read from the calibration).</summary>
        private void Start(ModelSeries series = ModelSeries.Series400)
        {
            // Set before EpsonParallel is built, because Start takes the series from the
            // calibration.
            _calibration.Default.ModelSeries = series;
            // Every client endpoint is on loopback, at the port the controller exposes for that
            // service.
            IPEndPoint Local(int port) => new IPEndPoint(IPAddress.Loopback, port);
            _robot = new EpsonParallel(Local(_controller.RemotePort), "secret", Local(_controller.SpelPort), Local(_controller.StatusPort),
                Local(_controller.PointsPort), Local(_controller.HealthPort), _calibration);
            // The handler is attached just after the client is built, but the wait comes only
            // after the rest of the wiring; a ManualResetEventSlim stays set, so an early signal
            // is not lost.
            var ready = new ManualResetEventSlim();
            _robot.ReadyForCommands += (s, e) => ready.Set();
            _board = new MicrocontrollerBoard(_calibration.Channels);
            _board.Connect();
            _io = new GpioManager(_robot, _board, _calibration);
            _physical = new PhysicalProvider(_robot, _board, _io, _calibration);
            // The physical provider's robot model is cast to Robot and handed back to
            // EpsonParallel, which then also gets the GPIO manager.
            _robot.Robot = (Robot)_physical.Robot;
            _robot.SetGpioManager(_io);
            // Up to 20 s for the clients, then up to 10 s more for a good status and the Ready
            // print state.
            Assert.True(ready.Wait(20000), "clients not started");
            Assert.True(WaitFor(() => _robot.StatusOk && _robot.PrintState == PrintStates.Ready));
        }

        public void Dispose()
        {
            // Stops the controller before the reload.
            _controller.Dispose();
            Reload(); // the next test reads the file again, not the settings changed here
        }

        private static void Reload()
        {
            // Commits an unchanged writable copy; the release sits in finally, so a failing commit
            // does not leave the lock held.
            var writable = CalibrationValues.GetWritableLock();
            try { CalibrationValues.CommitWritableLock(writable); }
            finally { CalibrationValues.ReleaseWritableLock(); }
        }

        /// <summary>
        /// Process is called synchronously, so the returned token already carries Result and
        /// FailureReasons.
        /// </summary>
        private OrchestratalToken Run(OrchestratalToken token)
        {
            _conductor.Process(token);
            return token;
        }

        /// <summary>
        /// Polls every 50 ms until the condition holds and returns false once ms has passed; the
        /// default 10000 ms allows about 200 checks.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int ms = 10000)
        {
            var until = DateTime.Now.AddMilliseconds(ms);
            while (!condition()) { if (DateTime.Now > until) return false; Thread.Sleep(50); }
            return true;
        }

        [Fact]
        public void HepaFanSwitchesTheFanOutputOnTheController()
        {
            Start();
            // The same job runs twice: the first run must leave the output on and the second off.
            foreach (var on in new[] { true, false }) // the job toggles the fan: on, then off again
            {
                Assert.Equal(OrchestratalStatus.Finished, Run(OrchestrationFactory.CreateHepaFanOrchestration(_robot)).Result);
                Assert.Equal(on, _controller.GetOutput(HepaOutput));
            }
        }

        [Fact]
        public void JointBrakeReleasesOneJointWithTheMotorOff()
        {
            Start();
            // Joint 1, with false as the last argument.
            var token = Run(OrchestrationFactory.CreateJointBrakeOrchestration(_robot, _events, 1, false));

            Assert.Equal(OrchestratalStatus.Finished, token.Result);
            Assert.Empty(token.FailureReasons);
            // After the job joint 2 reports false and joint 1 true; the emergency-stop test
            // expects true for joint 2 when the job is refused.
            Assert.False(_controller.Brake(2));
            Assert.True(_controller.Brake(1));
        }

        [Fact]
        public void JointBrakeIsRefusedWhileEmergencyStopped()
        {
            Start();
            _controller.SetEmergencyStop(true);
            // Waits until the robot has seen the emergency stop, so the job is checked against the
            // new status.
            Assert.True(WaitFor(() => !_robot.StatusOk));

            var token = Run(OrchestrationFactory.CreateJointBrakeOrchestration(_robot, _events, 1, false));

            Assert.Equal(OrchestratalStatus.Faulted, token.Result);
            // Single also requires that exactly one failure reason was recorded.
            Assert.Equal("Robot is not ok", token.FailureReasons.Single().Message);
            Assert.True(_controller.Brake(2));
        }

        /// <summary>The four jogs: a relative move (LMODIFY), a linear move to a point (LMOVE), a joint rotation (JRANGE), a tool rotation (LMODIFY U).</summary>
        [Theory]
        [InlineData("relative", 10, 0, -20, 0)]
        [InlineData("linear", 0, 30, 15, 0)]
        [InlineData("joint", 0, 0, 0, 0)]
        [InlineData("tool", 0, 0, 0, 15)]
        public void JogMovesTheArm(string jog, double dx, double dy, double dz, double du)
        {
            Start();
            // The pose is read as an array whose indices 0 to 3 are compared as X, Y, Z and U.
            var start = _controller.Pose;
            // Relative moves by (10, 0, -20); linear goes to the start plus 30 in Y and 15 in Z;
            // joint turns joint 4 by 30 and must leave X, Y, Z and U unchanged; tool turns U by
            // 15.
            var token = Run(jog == "relative" ? OrchestrationFactory.CreateRelativeMovementOrchestration(_robot, _events, _physical, new Point3d(10, 0, -20))
                : jog == "linear" ? OrchestrationFactory.CreateLinearMovementOrchestration(_robot, _events, _physical, new Point3d(start[0], start[1] + 30, start[2] + 15))
                : jog == "joint" ? OrchestrationFactory.CreateRotateJointOrchestration(_robot, _events, 4, 30)
                : OrchestrationFactory.CreateRelativeToolRotationOrchestration(_robot, _events, 0, 0, 15));

            Assert.Equal(OrchestratalStatus.Finished, token.Result);
            var end = _controller.Pose;
            // Differences are rounded to three decimals before they are compared, so 9.9999996
            // counts as 10.
            Assert.Equal(new[] { dx, dy, dz, du }, new[] { end[0] - start[0], end[1] - start[1], end[2] - start[2], end[3] - start[3] }.Select(d => Math.Round(d, 3)));
            // JointRange(4) must be 30 after the joint jog and 0 after the other three.
            Assert.Equal(jog == "joint" ? 30 : 0, _controller.JointRange(4));
        }

        [Fact]
        public void MoveHomeTakesTheArmFromAboveTheStageToSafety()
        {
            Start();
            // PrepareToMove comes before the direct MoveToPoint call.
            _robot.PrepareToMove();
            Assert.True(_robot.MoveToPoint(new SixAxisPoint(-50, 0, 200, 0, 0, 180)));
            Assert.True(_robot.Position.X < _robot.GetSafety(1).XYZ.X + 10); // Series400: left of safety X + 10 takes the plain move home

            var token = Run(OrchestrationFactory.CreateMoveHomeOrchestration(_robot, _events, _physical, null, null, null, null, null, null));

            Assert.Equal(OrchestratalStatus.Finished, token.Result);
            // The move home must end at X 0, Y 400, Z 300.
            Assert.Equal(new double[] { 0, 400, 300 }, _controller.Pose.Take(3));
        }

        [Fact]
        public void ToolDetectionFindsTheAmbientToolOnTheArm()
        {
            Start();
            var identified = new ManualResetEventSlim();
            _physical.RobotToolChanged += (s, e) => identified.Set();
            _board.SetAnalogInputStateFloat(3, 200); // 2 V on the robot's tool identification input: the ambient tool
            // The job starts only after the tool change has been raised, so the physical model
            // already knows the ambient tool.
            Assert.True(identified.Wait(5000));

            var token = Run(OrchestrationFactory.CreateCheckRobotToolTypeOrchestration(_physical.Robot, _events, ToolType.Ambient));

            Assert.Equal(OrchestratalStatus.Finished, token.Result);
        }

        [Fact]
        public void ServoSelfTestTravelsTheTaughtPointsUntilPausedThenParks()
        {
            Start();
            // A zero start delay lets the self-test begin moving at once.
            _calibration.SelfTest.ServoTestStartDelay = 0;
            var job = OrchestrationFactory.CreateServoSelfTestOrchestration(_robot, _physical, _io, _events);
            // The labels come from the non-public LoadPointsToCheck through reflection, so
            // renaming that method or changing its return type breaks this test.
            var labels = (List<string>)job.Orchestration.GetType().GetMethod("LoadPointsToCheck", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(job.Orchestration, null);
            for (var i = 0; i < labels.Count; i++) // taught on the controller: the points the test checks for
                _controller.TeachPoint(labels[i], -130 + 10 * i, 300, 200, 0, 0, 180);
            // The park point; the test expects the arm to end at its X, Y and Z.
            _controller.TeachPoint("121 (A01)", 0, 350, 250, 0, 0, 180);
            var start = _controller.Pose;

            // Runs on a task, because the job keeps travelling until the test pauses it.
            var run = Task.Run(() => Run(job));
            // Pauses only once the job is in Calibration and X has left its start, so at least one
            // point has been travelled.
            Assert.True(WaitFor(() => _robot.PrintState == PrintStates.Calibration && _controller.Pose[0] != start[0]));
            _robot.PrintState = PrintStates.Paused;

            Assert.True(run.Wait(20000));
            Assert.Equal(OrchestratalStatus.Finished, run.Result.Result);
            Assert.Equal(new double[] { 0, 350, 250 }, _controller.Pose.Take(3));
            // After parking, the print state must be back to Ready.
            Assert.Equal(PrintStates.Ready, _robot.PrintState);
        }

        [Fact]
        public void ResetControllersPowerCyclesTheRobotControllerThroughTheMicrocontroller()
        {
            Start();
            var token = Run(OrchestrationFactory.CreateResetControllerOrchestration(_robot, null, _events)); // no dispenser here

            Assert.Equal(OrchestratalStatus.Finished, token.Result);
            // The board must count exactly one reset of the robot controller.
            Assert.Equal(1, _board.RobotControllerResets);
        }

        [Fact]
        public void FlipArmTurnsTheShoulderAtTheFlipPosition()
        {
            _calibration.PhysicalObjects.Robots[0].RobotType = RobotType.T3; // the four-axis arm takes its flip position from the calibration
            // The flip position, at X 0, Y 350, Z 250; the final pose check expects the arm to end
            // there.
            _calibration.PhysicalObjects.Robots[0].Flip = new RobotFlip { Arm = new RobotFlipArm { Position = new SixAxisPoint(0, 350, 250, 0, 0, 180) } };
            Start(ModelSeries.Series200ClickWell);
            _robot.PrepareToMove(); // the flip makes no motor-on of its own
            _calibration.StorageBays.HighSpeed = _calibration.StorageBays.HighAcceleration = 50; // what the storage-bay speed step sets afterwards
            // The arm starts righty, and passing Righty flips it to lefty.
            Assert.False(_controller.Lefty);

            var token = Run(OrchestrationFactory.CreateFlipArmOrchestration(_robot, _events, _physical, RobotPartArm.Righty)); // flips to the opposite arm

            Assert.Equal(OrchestratalStatus.Finished, token.Result);
            Assert.True(_controller.Lefty);
            Assert.Equal(new double[] { 0, 350, 250 }, _controller.Pose.Take(3));
        }

        [Fact]
        public void PrepareTemperaturesWaitsForTheOperatorToResume()
        {
            Start();
            // nothing to heat, so the temperatures are reached at once and the job waits, paused, for the operator
            var run = Task.Run(() => Run(OrchestrationFactory.CreatePrepareTemperaturesOrchestration(_robot, _physical, _events, null, null, null)));
            // Resume is sent only once the job has paused.
            Assert.True(WaitFor(() => _robot.PrintState == PrintStates.Paused));
            Thread.Sleep(2000);
            _robot.RequestResume();

            // The task's Result is the token, whose own Result is then checked.
            Assert.True(run.Wait(10000));
            Assert.Equal(OrchestratalStatus.Finished, run.Result.Result);
            Assert.Equal(PrintStates.Ready, _robot.PrintState);
        }

        [Fact]
        public void PrepareTemperaturesNoLongerHearsTheBaysOnceItHasRun()
        {
            // No Start here: robot and physical provider are interface fakes, the physical one
            // holding a new CalibrationValues.
            var robot = new InterfaceFake<IRobotProvider>();
            var physical = new InterfaceFake<IPhysicalProvider>().Set("CalibrationValues", new CalibrationValues());
            // An empty temperature list: the job must finish before the event below is raised.
            Assert.Equal(OrchestratalStatus.Finished, Run(OrchestrationFactory.CreatePrepareTemperaturesOrchestration(robot.Object, physical.Object, _events, null, null, new List<PrintToolTemperature>())).Result);

            // printing again later, an ambient tool is put in a heating bay
            robot.Set("PrintState", PrintStates.Printing).Set("StepDescription", "printing");
            // Raises StorageBayToolChanged with an ambient tool in a heating bay while printing;
            // the step description staying "printing" shows the finished job did not react.
            physical.Raise("StorageBayToolChanged", null, new StorageBayToolIdentifiedEventArgs(new TemperatureStorageBay { Type = StorageBayType.Heating }, new ToolIdentifier(ToolType.Ambient, null)));
            Assert.Equal("printing", robot.Object.StepDescription);
        }
    }

    /// <summary>
    /// Keeps the text of every event sent, for the tests that read it.
    /// </summary>
    internal sealed class Events : IEventSender
    {
        public readonly List<string> Sent = new List<string>();
        /// <summary>
        /// Keeps only the description; level, response options and callback are dropped, and the
        /// callback is never called.
        /// </summary>
        public void SendEvent(string description, BabEvent.SeverityLevel level = BabEvent.SeverityLevel.Normal, string[] responseOptions = null, Action<string> callback = null) => Sent.Add(description);
        /// <summary>
        /// Stores the event's ToString text.
        /// </summary>
        public void SendEvent(BabEvent babEvent, string[] responseOptions = null, Action<string> callback = null) => Sent.Add(babEvent.ToString());
    }
}
