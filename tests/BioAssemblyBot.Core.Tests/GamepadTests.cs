/*
 * Drives the gamepad movement orchestration from OrchestrationFactory against EpsonParallel and
 * EpsonControllerStandIn. XInputGamepad reads controller state from a text file named by the
 * XINPUT_STATE_FILE environment variable. The constructor enables a Gamepad element in the
 * calibration file, connects and homes the robot, and copies Xinput1_4.dll beside the assembly.
 * The test writes packets through Pad and checks three things: the left stick moves the arm along
 * X only while held outside the dead zone, release stops it, and Back ends the run with the robot
 * Ready.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Gamepad;
using BioAssemblyBot.Core.Gamepad.XInput;
using BioAssemblyBot.Core.Orchestration;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Epson;
using EpsonController;
using MicrocontrollerStandIn;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>
    /// The gamepad jog as the factory builds it, through a Conductor, with gamepad movement turned on in the calibration file:
    /// XInputGamepad reads the XInput stand-in (stubs/Xinput), whose controller state this test writes; EpsonParallel drives
    /// the controller stand-in.
    /// </summary>
    [Collection("Calibration file")]
    public sealed class GamepadTests : IDisposable
    {
        private static readonly string BinFolder = Path.GetDirectoryName(typeof(CalibrationValues).Assembly.Location);
        private readonly string _stateFile = Path.Combine(Path.GetTempPath(), "xinput-state-" + Guid.NewGuid().ToString("N") + ".txt");
        private readonly EpsonControllerStandIn _controller = new EpsonControllerStandIn("secret");
        private readonly EpsonParallel _robot;
        private uint _packet;

        public GamepadTests()
        {
            File.WriteAllText(Path.Combine(BinFolder, "calibration_.xml"),
                File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "calibration_Default.xml"))
                    .Replace("</CalibrationValues>", "<Gamepad IsEnabled=\"true\" /></CalibrationValues>"));
            var writable = CalibrationValues.GetWritableLock();
            try { CalibrationValues.CommitWritableLock(writable); }
            finally { CalibrationValues.ReleaseWritableLock(); }
            var calibration = CalibrationValues.GetReadOnly();

            IPEndPoint Local(int port) => new IPEndPoint(IPAddress.Loopback, port);
            _robot = new EpsonParallel(Local(_controller.RemotePort), "secret", Local(_controller.SpelPort), Local(_controller.StatusPort),
                Local(_controller.PointsPort), Local(_controller.HealthPort), calibration);
            var ready = new ManualResetEventSlim();
            _robot.ReadyForCommands += (s, e) => ready.Set();
            // No GPIO manager is passed, because the jog does not use one.
            var physical = new PhysicalProvider(_robot, new MicrocontrollerBoard(calibration.Channels), null, calibration);
            _robot.Robot = (Robot)physical.Robot;
            Assert.True(ready.Wait(20000), "clients not started");
            Assert.True(WaitFor(() => _robot.StatusOk && _robot.PrintState == PrintStates.Ready));
            // Homes the arm so the jog starts from a known pose.
            Assert.True(_robot.MoveToSafety()); // the home move
            Environment.SetEnvironmentVariable("XINPUT_STATE_FILE", _stateFile);
            // xunit runs a shadow copy of the assemblies: the library goes beside it, as the calibration file does
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Xinput1_4.dll"), Path.Combine(BinFolder, "Xinput1_4.dll"), true);
        }

        public void Dispose()
        {
            _controller.Dispose();
            File.Delete(_stateFile);
        }

        /// <summary>
        /// Polls every 20 ms until the deadline and returns a final evaluation, so a condition that
        /// turns true at the very end still passes.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int ms = 10000)
        {
            var until = DateTime.Now.AddMilliseconds(ms);
            while (!condition() && DateTime.Now < until) Thread.Sleep(20);
            return condition();
        }

        /// <summary>Writes the next packet of controller 0, replacing the file whole so a poll never reads half of it.</summary>
        private void Pad(ushort buttons = 0, short leftX = 0)
        {
            // The packet number rises on every call, so each write is a new packet even when
            // buttons and stick repeat.
            File.WriteAllText(_stateFile + ".new", $"0 {++_packet} {buttons} 0 0 {leftX} 0 0 0\n");
            // File.Replace needs an existing destination, so the first packet is moved into place
            // instead.
            if (File.Exists(_stateFile)) File.Replace(_stateFile + ".new", _stateFile, null);
            else File.Move(_stateFile + ".new", _stateFile);
            Thread.Sleep(200); // several polls
        }

        [Fact]
        public void LeftStickJogsTheRobotAlongXUntilReleasedAndBackEndsTheJog()
        {
            var gamepadCalibration = CalibrationValues.GetReadOnly().Gamepad;
            // Writing a packet before the gamepad is built gives it a file to read, so it can
            // report connected.
            Pad();
            IGamepad gamepad = XInputGamepad.GetGamepadForUserIndex(gamepadCalibration.UserIndex, gamepadCalibration.ThumbStickDeadZone,
                gamepadCalibration.ThumbStickScalar, gamepadCalibration.TriggerDeadZone);
            Assert.True(WaitFor(() => gamepad.IsConnected));
            var token = OrchestrationFactory.CreateGamepadMovementOrchestration(new Events(), _robot, gamepad);
            // Process blocks until the jog ends, so it runs on a task while the test drives the
            // pad.
            var run = Task.Run(() => new Conductor().Process(token));
            Assert.True(WaitFor(() => gamepad.IsEnabled && _robot.PrintState == PrintStates.Calibration));
            var start = _controller.Pose;

            Pad(leftX: short.MaxValue); // full right
            // The arm must travel more than 20 mm along X while the stick is held.
            Assert.True(WaitFor(() => _controller.Pose[0] > start[0] + 20));
            Pad(); // released
            var stopped = _controller.Pose;
            Thread.Sleep(300);
            // An unchanged pose 300 ms after release shows the jog stopped. Y and Z are also
            // checked against the start.
            Assert.Equal(stopped, _controller.Pose);
            Assert.Equal(start[1], stopped[1], 3);
            Assert.Equal(start[2], stopped[2], 3);

            // A value of 2000 lies inside the 2500 dead zone, so the arm must not move.
            Pad(leftX: 2000); // inside the dead zone (2500)
            Thread.Sleep(300);
            Assert.Equal(stopped, _controller.Pose);

            Pad((ushort)XInputButtons.Back); // Back pressed, then released
            // The press and the release are both written, and the run is then expected to finish
            // within 10 s.
            Pad();
            Assert.True(run.Wait(10000));
            Assert.Equal(OrchestratalStatus.Finished, token.Result);
            Assert.Equal(PrintStates.Ready, _robot.PrintState);
            Assert.False(gamepad.IsEnabled);
        }
    }
}
