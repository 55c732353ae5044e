/*
 * Runs a pick-and-place path end to end. Waypoints are uploaded to a PathServer, and the
 * calibration is loaded from calibration_Default.xml and pointed at the path and motor services on
 * loopback. Join builds EpsonParallel, a MicrocontrollerBoard, GpioManager and PhysicalProvider on
 * that calibration and wires each to the others. Start and StartLinkLayoutB set up a tool before
 * Join, by an analog identification input or by a presence-only tool-on-arm bit. Follow builds the
 * orchestration and processes it in a Conductor, and the tests check the token, the controller's
 * pose and the gripper position.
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
using BioAssemblyBot.Core.MotorController;
using BioAssemblyBot.Core.Orchestration;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.Robots;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Epson;
using CALBETOR.Core.Geometry;
using CALBETOR.PickAndPlace;
using EpsonController;
using MicrocontrollerStandIn;
using PickAndPlaceServer;
using ServiceStandIns;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>
    /// A pick-and-place path built by OrchestrationFactory.CreateFollowPickAndPlacePathOrchestration and run through a
    /// Conductor: the path downloaded from the path server stand-in, the arm on the Epson controller stand-in behind
    /// EpsonParallel, the gripper on the motor service stand-in (device "4", axis 0, as calibrated), the mechanical
    /// pick-and-place tool on the arm (6 V on the robot's tool identification input).
    /// </summary>
    [Collection("Calibration file")]
    public sealed class PickAndPlacePathTests : IDisposable
    {
        /// <summary>
        /// Folder of the core assembly, where calibration_.xml is rewritten.
        /// </summary>
        private static readonly string BinFolder = Path.GetDirectoryName(typeof(CalibrationValues).Assembly.Location);
        private readonly EpsonControllerStandIn _controller = new EpsonControllerStandIn("secret");
        private readonly PathServer _paths = new PathServer(0);
        /// <summary>
        /// A motor service with the single device "4", the gripper's device in the calibration.
        /// </summary>
        private readonly MotorServiceStandIn _motors = new MotorServiceStandIn(0, new[] { "4" });
        private readonly Events _events = new Events();
        /// <summary>
        /// The read-only calibration object; the constructor and each test change it in memory
        /// before Join builds on it.
        /// </summary>
        private readonly CalibrationValues _calibration;
        /// <summary>
        /// Set by Join, like _physical and _io; Dispose uses _io, so each test calls Join through
        /// Start or StartLinkLayoutB.
        /// </summary>
        private EpsonParallel _robot;
        private PhysicalProvider _physical;
        private GpioManager _io;

        public PickAndPlacePathTests()
        {
            // Started first so its Port is known when the calibration is pointed at it.
            _paths.Start();
            // Resets the calibration file to the shipped defaults, so changes written by other
            // classes in the collection do not carry over.
            File.WriteAllText(Path.Combine(BinFolder, "calibration_.xml"),
                File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "calibration_Default.xml")));
            var writable = CalibrationValues.GetWritableLock();
            try { CalibrationValues.CommitWritableLock(writable); }
            finally { CalibrationValues.ReleaseWritableLock(); }
            // The address changes below are made on this object in memory only and are not
            // committed to the file.
            _calibration = CalibrationValues.GetReadOnly();
            _calibration.MechanicalPickAndPlace.PickAndPlaceServiceAddress = "127.0.0.1:" + _paths.Port;
            _calibration.MechanicalPickAndPlace.MotorControllerServiceAddress = "127.0.0.1:" + _motors.Port;
        }

        /// <summary>Joined as the start joins them, with the pick-and-place tool on the arm (6 V on the robot's tool identification input).</summary>
        private void Start(ModelSeries series)
        {
            // Adds the identification entry and a tool of that type, so the input set below
            // resolves to a known tool.
            _calibration.Identification.Tools.Add(new ToolIdentification(ToolType.MechanicalPickAndPlace, 6, 0.5f, 0.25f));
            _calibration.PhysicalObjects.Tools = _calibration.PhysicalObjects.Tools.Concat(new[] { new Tool { ToolType = ToolType.MechanicalPickAndPlace, Identifier = Guid.NewGuid() } }).ToArray();
            var board = Join(series);
            var identified = new ManualResetEventSlim();
            _physical.RobotToolChanged += (s, e) => identified.Set();
            // Sets analog input 3 to 600 and waits up to 5 s for RobotToolChanged as proof that
            // the tool was identified.
            board.SetAnalogInputStateFloat(3, 600);
            Assert.True(identified.Wait(5000));
            // Then polls up to 200 × 50 ms = 10 s for a good status and Ready, without asserting;
            // a timeout surfaces later in the test.
            for (var i = 0; i < 200 && !(_robot.StatusOk && _robot.PrintState == PrintStates.Ready); i++)
                Thread.Sleep(50);
        }

        /// <summary>
        /// A link layout B: one tool plate (the pick-and-place tool) known by a presence bit only, no tool power outputs, no bays;
        /// the flip position as given. The plate is on the arm when the program starts: the tool-on-arm input on the controller
        /// (input 4, bit field 16) is on.
        /// </summary>
        private void StartLinkLayoutB(SixAxisPoint flipPosition)
        {
            var robot = _calibration.PhysicalObjects.Robots[0];
            // No tool power outputs, so the robot has none to switch.
            robot.ToolDigitalOutputChannel1 = robot.ToolDigitalOutputChannel2 = robot.ToolDigitalOutputChannel3 = null;
            robot.Flip = new RobotFlip { Arm = new RobotFlipArm { Position = flipPosition } };
            var plate = new Tool { ToolType = ToolType.MechanicalPickAndPlace, Identifier = Guid.NewGuid() };
            // Replaces every tool with the single plate, which is known by presence only.
            _calibration.PhysicalObjects.Tools = new[] { plate };
            _calibration.Identification.ToolIdentificationType = ToolIdentificationTypeEnum.DigitalBitToolPresenceOnly;
            _calibration.Identification.Tools.Clear();
            _calibration.Identification.UniqueTools = new List<ToolUniqueIdentification> { new ToolUniqueIdentification { ToolType = ToolType.MechanicalPickAndPlace, Ids = { new UniqueIdentification { Identifier = plate.Identifier } } } };
            // The tool-on-arm bit is read from the robot controller's inputs; input 4 is raised
            // before Join, so the plate is on the arm at startup.
            _calibration.Channels.InputDigitalChannels.Add(new InputDigitalChannel { InputDigitalEnum = InputDigitalEnum.ToolOnArm, BitFieldValue = 16, DeviceIdentifier = GpioManager.RobotControllerDeviceName });
            _calibration.StorageBays.Bays = new StorageBay[0];
            _calibration.StorageBays.HighSpeed = _calibration.StorageBays.HighAcceleration = 50; // the shipped file holds no bay speeds
            _controller.SetInput(4, true);
            Join(ModelSeries.SeriesQuaviDexLinkLayoutB);
            // Also waits for CurrentTool to be set, then asserts it, so a missing tool fails here
            // rather than inside a path.
            for (var i = 0; i < 200 && !(_robot.StatusOk && _robot.PrintState == PrintStates.Ready && _physical.Robot.CurrentTool(false) != null); i++)
                Thread.Sleep(50);
            Assert.NotNull(_physical.Robot.CurrentTool(false));
        }

        /// <summary>
        /// Subscribes before input 4 changes, so the RobotToolChanged raised by the change cannot
        /// be missed.
        /// </summary>
        private void SetToolOnArm(bool on)
        {
            var changed = new ManualResetEventSlim();
            _physical.RobotToolChanged += (s, e) => changed.Set();
            _controller.SetInput(4, on);
            Assert.True(changed.Wait(5000), "tool change not seen");
        }

        private MicrocontrollerBoard Join(ModelSeries series)
        {
            // The series is set in the calibration before the objects below are built on it.
            _calibration.Default.ModelSeries = series;
            IPEndPoint Local(int port) => new IPEndPoint(IPAddress.Loopback, port);
            // Each of the controller's ports, on loopback.
            _robot = new EpsonParallel(Local(_controller.RemotePort), "secret", Local(_controller.SpelPort), Local(_controller.StatusPort),
                Local(_controller.PointsPort), Local(_controller.HealthPort), _calibration);
            var ready = new ManualResetEventSlim();
            // Subscribed before the GPIO manager runs, so ReadyForCommands cannot fire unseen.
            _robot.ReadyForCommands += (s, e) => ready.Set();
            var board = new MicrocontrollerBoard(_calibration.Channels);
            board.Connect();
            // The wiring is circular: the robot gets the GpioManager, the provider wraps robot,
            // board and GPIO, and the robot then takes the provider's Robot object.
            _io = new GpioManager(_robot, board, _calibration);
            _robot.SetGpioManager(_io);
            _physical = new PhysicalProvider(_robot, board, _io, _calibration);
            _robot.Robot = (Robot)_physical.Robot;
            // Starts the GPIO manager, then waits up to 20 s for the robot's ready event.
            _io.Run();
            Assert.True(ready.Wait(20000), "clients not started");
            return board;
        }

        public void Dispose()
        {
            // Stops GPIO polling first, then the controller, the motor service and the path
            // server, whose stop is awaited before the next test starts.
            _io.Enabled = false;
            _controller.Dispose();
            _motors.Dispose();
            _paths.StopAsync().Wait();
        }

        private void AddPath(string name, params PickAndPlaceWayPoint[] wayPoints)
        {
            var path = new PickAndPlacePath { Name = name };
            for (int i = 0; i < wayPoints.Length; i++)
            {
                // Sequence indices follow argument order from 0, overwriting any set by the
                // caller.
                wayPoints[i].SequenceIndex = (uint)i;
                path.WayPoints.Add(wayPoints[i]);
            }
            // Blocks until the server has taken the path, so Follow can download it by name.
            new PickAndPlaceClient("127.0.0.1", _paths.Port).AddPathAsync(new AddPathRequest { Path = path }).ResponseAsync.Wait();
        }

        /// <summary>
        /// A normal-speed move with the tool at W 180.
        /// </summary>
        private static PickAndPlaceWayPoint Move(string name, double x, double y, double z) =>
            new PickAndPlaceWayPoint { Name = name, Action = PickAndPlaceAction.Move, ToolSpeed = PickAndPlaceToolSpeed.Normal, ToolX = x, ToolY = y, ToolZ = z, ToolW = 180 };

        private OrchestratalToken Follow(string pathName)
        {
            // Only the robot, physical provider, events and path name are given; the other
            // arguments are null or false.
            var token = OrchestrationFactory.CreateFollowPickAndPlacePathOrchestration(_robot, _physical, null, null, null, null, null, null, _events, pathName, false, false);
            new Conductor().Process(token);
            return token;
        }

        [Fact]
        public void PathMovesTheArmAndOpensTheGripper()
        {
            Start(ModelSeries.Series400);
            var gripper = new MotorControllerClient("127.0.0.1", _motors.Port);
            gripper.MoveAbsoluteAsync("4", 0, 35, MotorDistanceUnits.Millimeters).Wait(); // closed as the tool is stored
            AddPath("release",
                Move("above", 0, 350, 250),
                Move("down", 50, 300, 150),
                new PickAndPlaceWayPoint { Name = "open", Action = PickAndPlaceAction.OpenGripper },
                Move("up", 50, 300, 250));

            // The path moves above, lowers, opens the gripper and rises again.
            var token = Follow("release");

            Assert.True(token.Result == OrchestratalStatus.Finished, token.FailureReasonsString);
            // The arm ends at the last waypoint's x, y and z: 50, 300, 250.
            Assert.Equal(new double[] { 50, 300, 250 }, _controller.Pose.Take(3));
            while (gripper.GetIsBusyAsync("4", 0).Result) Thread.Sleep(20);
            // After the busy-wait, the gripper has gone from 35 to 0, which the path's open step
            // caused.
            Assert.Equal(0, gripper.GetAbsolutePositionAsync("4", 0).Result);
            Assert.Equal(PrintStates.Ready, _robot.PrintState);
        }

        [Fact]
        public void LinkLayoutRunsThePathWithItsToolOnTheArmAndRefusesItWithout()
        {
            // A flip position within reach; this path never flips.
            StartLinkLayoutB(new SixAxisPoint(0, 350, 250, 0, 0, 180));
            AddPath("place", Move("start", 0, 350, 250));

            var token = Follow("place");

            Assert.True(token.Result == OrchestratalStatus.Finished, token.FailureReasonsString);
            Assert.Equal(new double[] { 0, 350, 250 }, _controller.Pose.Take(3));
            // Clearing the tool bit clears CurrentTool; this layout cannot change tools, so Follow
            // throws rather than returning a faulted token.
            SetToolOnArm(false);
            Assert.Null(_physical.Robot.CurrentTool(false));
            var refused = Assert.Throws<Exception>(() => Follow("place"));

            Assert.Equal("No tool is attached and model series 'SeriesQuaviDexLinkLayoutB' cannot change tools.", refused.Message);
        }

        [Fact]
        public void PathStopsAtAFailedFlip()
        {
            StartLinkLayoutB(new SixAxisPoint(2000, 0, 250, 0, 0, 180)); // out of the arm's reach
            // The six-axis arm takes no flip position from the calibration (only the four-axis ones do, and the controller stand-in
            // answers six joints' torque limits).
            ((Robot)_physical.Robot).Flip = _calibration.PhysicalObjects.Robots[0].Flip;
            AddPath("flip",
                Move("start", 0, 350, 250),
                new PickAndPlaceWayPoint { Name = "flip", Action = PickAndPlaceAction.FlipArm },
                Move("after", 50, 300, 250));

            var token = Follow("flip");

            // Faulted with both the job's and the controller's reasons, and the arm is left at the
            // start waypoint because the move after the flip never ran.
            Assert.Equal(OrchestratalStatus.Faulted, token.Result);
            Assert.Contains("Flipping the arm failed", token.FailureReasonsString);
            Assert.Contains("Arm reached the limit of motion range.", token.FailureReasonsString);
            Assert.Equal(new double[] { 0, 350, 250 }, _controller.Pose.Take(3));
        }
    }
}
