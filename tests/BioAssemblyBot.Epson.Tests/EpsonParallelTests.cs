/*
 * Runs EpsonParallel end to end against an EpsonControllerStandIn. Each test starts from a fresh
 * controller and a robot built from the shipped calibration file, wired into a PhysicalProvider.
 * The constructor waits until every client is connected and the print state is Ready. The tests
 * then drive the public robot API: moves and the position reports that follow them, settings, tool
 * and local frames, digital I/O and reset pulses, curve paths checked against the stage box,
 * health and torque, and print-state transitions. Results are checked on both the robot and the
 * controller. Tests that drive the robot into an error or an emergency stop attach a new
 * ReadyForCommands handler and wait for it after recovery.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using BioAssemblyBot.Core;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.Robots;
using BioAssemblyBot.Core.Provider;
using CALBETOR.Core.Geometry;
using EpsonController;
using Xunit;
using static BioAssemblyBot.Epson.Tests.ClientTests;

namespace BioAssemblyBot.Epson.Tests
{
    /// <summary>
    /// EpsonParallel as the robot provider, against the controller stand-in: built from the five endpoints and the
    /// password, handed to the physical model, which creates the C4 robot it is handed back.
    /// </summary>
    public sealed class EpsonParallelTests : IDisposable
    {
        /// <summary>
        /// xUnit constructs the class once per test, so every test gets a fresh controller; the
        /// robot logs in with the same password.
        /// </summary>
        private readonly EpsonControllerStandIn _controller = new EpsonControllerStandIn("secret");
        private readonly EpsonParallel _robot;

        public EpsonParallelTests()
        {
            // the shipped calibration (a Series400 cage), with the C4 arm and two reset outputs on the controller
            CalibrationValues calibration;
            // calibration_Default.xml is opened from the base directory, so it must be copied
            // beside the test assembly.
            using (var reader = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "calibration_Default.xml")))
                calibration = (CalibrationValues)new XmlSerializer(typeof(CalibrationValues)).Deserialize(reader);
            // Channels 6 and 7 back the tip detector reset and the power cycle relay; the
            // reset-pulse test watches channel 6.
            calibration.Channels.OutputDigitalChannels.Add(new OutputDigitalChannel { OutputDigitalEnum = OutputDigitalEnum.TipDetectorHardReset, Channel = 6 });
            calibration.Channels.OutputDigitalChannels.Add(new OutputDigitalChannel { OutputDigitalEnum = OutputDigitalEnum.PowerCycleRelay1, Channel = 7 });
            // With printing outside the stage disallowed, PreparePath checks paths against the
            // stage box set below.
            calibration.PrintJob.PrintingAllowedOutsideStage = false;
            var stageArea = calibration.RestrictionBoundaries.StageEngagementAreaBoundary.CalibrationBoundingBox;
            stageArea.MinPoint = new Point3d(-150, -250, 0);
            stageArea.MaxPoint = new Point3d(150, 50, 50);
            calibration.PhysicalObjects.Robots = new[]
            {
                new Robot
                {
                    // The single robot entry selects the C4 arm on the RC700 background controller
                    // and assigns its three tool outputs.
                    RobotType = RobotType.C4, ControllerType = RobotControllerType.RC700Background, ToolDigitalOutputChannel1 = OutputDigitalEnum.RobotToolPowerSignal,
                    ToolDigitalOutputChannel2 = OutputDigitalEnum.EngageSchunk, ToolDigitalOutputChannel3 = OutputDigitalEnum.DisengageSchunk,
                },
            };

            // Five endpoints are passed: remote ethernet with the password, SPEL commands, status
            // stream, points, and health stream.
            _robot = new EpsonParallel(Local(_controller.RemotePort), "secret", Local(_controller.SpelPort), Local(_controller.StatusPort),
                Local(_controller.PointsPort), Local(_controller.HealthPort), calibration);
            var ready = new ManualResetEventSlim();
            // Subscribed before the provider is built and the robot assigned, so a ready signal
            // raised during either is not missed.
            _robot.ReadyForCommands += (s, e) => ready.Set();
            var physical = new PhysicalProvider(_robot, null, null, calibration);
            // The provider builds the Robot model from the calibration, and the robot is handed
            // that model back.
            _robot.Robot = (Robot)physical.Robot;
            Assert.True(ready.Wait(20000), "clients not started");
            // ReadyForCommands alone is not enough; the test also waits for the connection flag
            // and the Ready print state.
            Assert.True(WaitFor(() => _robot.IsConnected && _robot.PrintState == PrintStates.Ready));
        }

        public void Dispose() => _controller.Dispose();

        [Fact]
        public void SupervisesTheControllerAndResetsAfterARejectedMove()
        {
            Assert.True(_robot.StatusOk);
            Assert.True(_controller.Running);

            _robot.PrepareToMove();
            // X 5000 is beyond reach, so the move throws with the controller's message. Then the
            // print state turns to Error and StepDescription keeps the message.
            var ex = Assert.Throws<RobotException>(() => _robot.MoveToPoint(new SixAxisPoint(5000, 0, 100, 0, 0, 180)));
            Assert.Contains("limit of motion range", ex.Message);
            Assert.True(WaitFor(() => _robot.PrintState == PrintStates.Error));
            Assert.Contains("limit of motion range", _robot.StepDescription);
            Assert.False(_robot.StatusOk);

            // A new ready handler is attached before the reset, because the reset restarts the
            // clients and raises ReadyForCommands again.
            var ready = new ManualResetEventSlim();
            _robot.ReadyForCommands += (s, e) => ready.Set();
            Assert.True(_robot.SoftResetController());
            Assert.True(ready.Wait(20000), "clients not restarted");
            Assert.True(WaitFor(() => _robot.PrintState == PrintStates.Ready && _robot.StatusOk));
            // The controller's own error code confirms the reset reached it and not only the
            // robot's state.
            Assert.Equal(0, _controller.ErrorCode);
        }

        [Fact]
        public void EmergencyStopStopsTheClientsAndItsReleaseIsResetAutomatically()
        {
            _controller.SetEmergencyStop(true);
            Assert.True(WaitFor(() => _robot.IsEmergencyStopped && _robot.PrintState == PrintStates.Estop), $"estop {_robot.IsEmergencyStopped}, state {_robot.PrintState}");
            // While the emergency stop is active, the robot reports no health at all.
            Assert.Null(_robot.GetHealth());
            // with SPEL down, inputs are read over remote ethernet
            _controller.SetInput(2, true);
            Assert.True(_robot.GetDigitalInput(2));
            // and outputs are set and read back by port (HOUTW) over it
            foreach (var output in new[] { 1, 2, 4, 9 })
                Assert.True(_robot.SetDigitalOutput(output, true));
            // Outputs 1, 2, 4 and 9 span two ports. All four read back as 1, so each port write
            // must keep the bits already set on that port.
            Assert.Equal(new[] { 1, 2, 4, 9 }, _robot.GetDigitalOutputs().Outputs.Where(o => o.Value == 1).Select(o => o.Channel));

            var ready = new ManualResetEventSlim();
            _robot.ReadyForCommands += (s, e) => ready.Set();
            // Releasing the stop needs no further call from the test; the robot must reset by
            // itself and raise ReadyForCommands.
            _controller.SetEmergencyStop(false);
            Assert.True(ready.Wait(20000), "clients not restarted");
            Assert.True(WaitFor(() => !_robot.IsEmergencyStopped && _robot.PrintState == PrintStates.Ready));
        }

        [Fact]
        public void MovesAndTheReportedPositionFollows()
        {
            _robot.PrepareToMove();
            Assert.True(_robot.IsReadyToMove);
            Assert.True(_robot.MoveToPoint(new SixAxisPoint(100, 350, 250, 0, 0, 180)));
            // The reported position arrives over the status stream, so it is polled until it is
            // within 1e-6 of the target.
            Assert.True(WaitFor(() => _robot.LastFullPosition.XYZ.Distance(new Point3d(100, 350, 250)) < 1e-6));

            // Raising Z 250 by 10.5 gives the 260.5 checked below.
            Assert.True(_robot.MoveRelative(Direction.Up, 10.5));
            // the controller's dot-decimal reply is read alike under a comma-decimal culture
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(260.5, _robot.Position.Z, 3);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            Assert.True(_robot.GoToPoint(new SixAxisPoint(50, 300, 200, 0, 0, 180), 0, RobotPartArm.Righty, true));
            // The linear move is given in local frame 0, and IsNear then checks the same numbers
            // in world coordinates.
            Assert.True(_robot.LinearMoveInLocal(60, 310, 220, 0));
            Assert.True(_robot.IsNear(new Point3d(60, 310, 220)));
            // LastFullPosition comes from the stream and may lag the move, so it is polled rather
            // than read once.
            Assert.True(WaitFor(() => _robot.LastFullPosition.XYZ.Distance(new Point3d(60, 310, 220)) < 1e-6));

            Assert.True(_robot.MoveToSafety());
            Assert.True(_robot.IsNear(_robot.GetSafety(0)));
        }

        [Fact]
        public void ChangesSettings()
        {
            _robot.PrepareToMove();
            _robot.Speed = 250;
            // Each setting is read back through its getter after being set.
            Assert.Equal(250, _robot.Speed);
            _robot.Acceleration = 500;
            Assert.Equal(500, _robot.Acceleration);
            _robot.PowerHigh = true;
            Assert.True(_robot.PowerHigh);
            _robot.TorqueControlMode = true;
            Assert.True(_robot.TorqueControlMode);
            // Six limits, one per joint, are set and must read back in the same order.
            Assert.True(_robot.SetTorqueLimits(true, new List<int> { 10, 20, 30, 40, 50, 60 }));
            Assert.True(_robot.GetTorqueLimits(true, out var limits));
            Assert.Equal(new[] { 10, 20, 30, 40, 50, 60 }, limits);

            Assert.True(_robot.DefineTool(1, new Point3d(0, 0, -50), new PointUVW(0, 0, 0)));
            _robot.SetTool(1);
            Assert.Equal(1, _robot.Tool);
            Assert.Equal(250, _robot.WorldPosition.Z, 3);

            // releasing a brake turns the motor off, which engages the others
            Assert.True(_robot.SetAutomatedBrake(2, false));
            Assert.False(_robot.Motor);
            Assert.False(_robot.GetAutomatedBrake(2));
            Assert.True(_robot.GetAutomatedBrake(1));

            // Local 3 has its origin at (10,20,30), its X axis along world +Y and its Y axis along
            // world -X. That is a 90 degree turn about Z, so U reads 90.
            _robot.DefineLocalCoordinateSystem(3, new SixAxisPoint(10, 20, 30, 0, 0, 0), new SixAxisPoint(10, 120, 30, 0, 0, 0), new SixAxisPoint(-90, 20, 30, 0, 0, 0), null);
            var local = _robot.GetLocalDef(3);
            Assert.Equal(new Point3d(10, 20, 30), local.XYZ);
            Assert.Equal(90, local.UVW.U, 3);
        }

        [Fact]
        public void DigitalInputsOutputsAndResetPulses()
        {
            Assert.True(_robot.SetDigitalOutput(4, true));
            Assert.True(_controller.GetOutput(4));
            // The single-channel set must show both on the controller and in the full output
            // listing.
            Assert.Equal(1, _robot.GetDigitalOutputs().Outputs.Single(o => o.Channel == 4).Value);

            _controller.SetInput(5, true);
            Assert.True(_robot.GetDigitalInput(5));
            Assert.Equal(1, _robot.GetDigitalInputs().Inputs.Single(i => i.Channel == 5).Value);

            // Each output-change event is queued as channel=value strings; the concurrent queue
            // lets event-raising threads enqueue while the test reads the count.
            var pulses = new ConcurrentQueue<string>();
            _robot.RobotDigitalOutputsChanged += (s, e) => pulses.Enqueue(string.Join(",", e.Outputs.Select(o => o.Channel + "=" + o.Value)));
            Assert.True(_robot.HasHardResetTipDetector());
            // The reset pulses channel 6, mapped in the constructor: on, then off, leaving the
            // output low on the controller.
            _robot.HardResetTipDetector();
            Assert.True(WaitFor(() => pulses.Count == 2));
            Assert.Equal(new[] { "6=1", "6=0" }, pulses.ToArray());
            Assert.False(_controller.GetOutput(6));
        }

        [Fact]
        public void ReadsPositionsAndConvertsCoordinates()
        {
            // Local 1 has its origin at (100,50,0) with axes parallel to the world, so world
            // (110,70,5) maps to local (10,20,5) and converts back.
            _robot.DefineLocalCoordinateSystem(1, new SixAxisPoint(100, 50, 0, 0, 0, 0), new SixAxisPoint(200, 50, 0, 0, 0, 0), new SixAxisPoint(100, 150, 0, 0, 0, 0), null);
            var local = _robot.WorldPositionToLocal(new SixAxisPoint(110, 70, 5, 0, 0, 0));
            Assert.Equal(new Point3d(10, 20, 5), local.XYZ);
            var world = _robot.ConvertCoordinate(new SixAxisPoint(10, 20, 5, 0, 0, 0), 1, 0);
            Assert.Equal(new Point3d(110, 70, 5), world.XYZ);

            var here = _robot.GetFullPositionAsSixAxisPoint(1);
            Assert.Equal(RobotPartArm.Righty, here.Arm);
            // The six-axis position in local 1 must agree with the first element of
            // GetFullPosition for the same frame.
            Assert.Equal(_robot.GetFullPosition(1)[0], here.XYZ);
            Assert.Equal(new Point3d(-100, 350, 300), _robot.GetSafety(1).XYZ);
        }

        [Fact]
        public void PreparesAndRunsACurvePath()
        {
            _robot.PrepareToMove();
            // Three points make a right-angle turn at Z 10, inside the stage box. They must
            // prepare as a single step, which is then moved with the bounds flag from preparation.
            var points = new List<SixAxisPoint> { new SixAxisPoint(0, 0, 10, 0, 0, 180), new SixAxisPoint(9, 0, 10, 0, 0, 180), new SixAxisPoint(9, 6, 10, 0, 0, 180) };
            var channels = new[] { new OutputDigitalChannel { Channel = 3 } };
            Assert.True(_robot.PreparePath(points, 0.1, 0, 0, true, channels, out var path, out var checkedForBounds));
            Assert.True(checkedForBounds);
            Assert.Single(path.Steps);

            foreach (var step in path.Steps)
                step.Move(checkedForBounds);
            Assert.True(_robot.WaitForStop());
            Assert.True(_robot.IsNear(new Point3d(9, 6, 10)));
            // Output 3 is passed as the path's output channel and must be low once the path has
            // ended.
            Assert.False(_controller.GetOutput(3), "dispensing output left on");

            // a path that leaves the stage is refused before any curve is sent
            Assert.False(_robot.PreparePath(new List<SixAxisPoint> { new SixAxisPoint(0, 0, 10, 0, 0, 180), new SixAxisPoint(400, 0, 10, 0, 0, 180) },
                0.1, 0, 0, true, channels, out _, out checkedForBounds));
            // X 400 lies past the stage box's X limit of 150, so preparation fails and reports the
            // bounds check as not passed.
            Assert.False(checkedForBounds);
        }

        [Fact]
        public void ReportsHealthAndPeakTorque()
        {
            _robot.PrepareToMove();
            // Peak torque is cleared first, so after one move the readings reflect only that move;
            // index 1 must have registered load.
            _robot.PeakTorqueClear();
            Assert.All(_robot.PeakTorque(), t => Assert.Equal(0, t));
            _robot.MoveToPoint(new SixAxisPoint(0, 300, 300, 0, 0, 180));
            var peak = _robot.PeakTorque();
            Assert.Equal(6, peak.Length);
            Assert.True(peak[1] > 0);

            // Health arrives on the stream and may be null or incomplete at first, hence the
            // null-conditional poll.
            Assert.True(WaitFor(() => _robot.GetHealth()?.Count == 5));
            Assert.Equal(100, _robot.GetHealth().Single(h => h.RobotPart == RobotPart.A).Percent1);
            Assert.False(_robot.IsHealthAlarmOn(1, RobotPart.Accel, 1));
        }

        [Fact]
        public void PausesResumesAndCancelsThePrintState()
        {
            // Pausing from Ready goes to Paused. Resuming brings back the description from before
            // the pause, so "paused" is replaced by "idle".
            _robot.StepDescription = "idle";
            _robot.RequestPause();
            Assert.Equal(PrintStates.Paused, _robot.PrintState);
            _robot.StepDescription = "paused";
            _robot.RequestResume();
            Assert.Equal(PrintStates.Ready, _robot.PrintState);
            Assert.Equal("idle", _robot.StepDescription);

            // From Printing, a pause followed by a resume lands in Ready rather than back in
            // Printing.
            _robot.PrintState = PrintStates.Printing;
            _robot.RequestPause();
            _robot.RequestResume();
            Assert.Equal(PrintStates.Ready, _robot.PrintState);

            _robot.PrintState = PrintStates.Printing;
            // Finish moves Printing to Finishing but leaves Ready unchanged, while Cancel moves
            // even Ready to Finishing.
            _robot.RequestFinish();
            Assert.Equal(PrintStates.Finishing, _robot.PrintState);
            _robot.PrintState = PrintStates.Ready;
            _robot.RequestFinish();
            Assert.Equal(PrintStates.Ready, _robot.PrintState);
            _robot.RequestCancel();
            Assert.Equal(PrintStates.Finishing, _robot.PrintState);
        }
    }
}
