/*
 * Drives the drop-tool rollback orchestration through a Conductor against the robot controller
 * object on loopback. Each test instance copies calibration_Default.xml to calibration_.xml beside
 * the calibration assembly and reloads it. It then connects the robot client and waits for the
 * controller to report ready before any test runs. One test expects the rollback to fault without
 * moving the arm while the robot is not homed. The other homes the robot first and expects the
 * rollback to finish at the safety position.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.StorageBays;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Epson;
using EpsonController;
using MicrocontrollerStandIn;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>
    /// The drop-tool rollback as the factory builds it, through a Conductor on the shipped calibration, EpsonParallel on
    /// the controller stand-in: refused until the robot is homed, then back above the bay and to safety.
    /// </summary>
    [Collection("Calibration file")]
    public sealed class StorageBayRollbackTests : IDisposable
    {
        /// <summary>
        /// The calibration file is written into this folder, beside the assembly that loads it.
        /// </summary>
        private static readonly string BinFolder = Path.GetDirectoryName(typeof(CalibrationValues).Assembly.Location);
        /// <summary>
        /// The same string is handed to the robot client in the constructor.
        /// </summary>
        private readonly EpsonControllerStandIn _controller = new EpsonControllerStandIn("secret");
        private readonly EpsonParallel _robot;
        private readonly PhysicalProvider _physical;

        public StorageBayRollbackTests()
        {
            File.WriteAllText(Path.Combine(BinFolder, "calibration_.xml"),
                File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "calibration_Default.xml")));
            // Committing the unchanged writable copy makes the calibration reread the file just
            // written.
            var writable = CalibrationValues.GetWritableLock();
            try { CalibrationValues.CommitWritableLock(writable); }
            finally { CalibrationValues.ReleaseWritableLock(); }
            var calibration = CalibrationValues.GetReadOnly();
            // The speeds are set on the read-only instance that is then passed to the robot client
            // and the physical provider.
            calibration.StorageBays.HighSpeed = calibration.StorageBays.HighAcceleration = 50; // the shipped file holds no bay speeds

            IPEndPoint Local(int port) => new IPEndPoint(IPAddress.Loopback, port);
            // Each connection goes to loopback at a port the controller object exposes.
            _robot = new EpsonParallel(Local(_controller.RemotePort), "secret", Local(_controller.SpelPort), Local(_controller.StatusPort),
                Local(_controller.PointsPort), Local(_controller.HealthPort), calibration);
            // Subscribed before PhysicalProvider is built, so a ready signal raised during that
            // setup is not missed.
            var ready = new ManualResetEventSlim();
            _robot.ReadyForCommands += (s, e) => ready.Set();
            _physical = new PhysicalProvider(_robot, new MicrocontrollerBoard(calibration.Channels), null, calibration);
            _robot.Robot = (Robot)_physical.Robot;
            Assert.True(ready.Wait(20000), "clients not started");
            // Polls every 50 ms for up to 10 s. If the controller never gets ready, the loop
            // simply ends and the tests run anyway.
            var until = DateTime.Now.AddSeconds(10);
            while (!(_robot.StatusOk && _robot.PrintState == PrintStates.Ready) && DateTime.Now < until) Thread.Sleep(50);
        }

        public void Dispose() => _controller.Dispose();

        /// <summary>
        /// Builds the rollback for bay number 1 and processes it. The tests read the token's result
        /// right after Process returns.
        /// </summary>
        private OrchestratalToken DropToolRollback()
        {
            // CreateDropToolRollbackOrchestration(robot, physical, bay, name)
            var token = new OrchestratalToken(new DropToolRollbackOrchestration(_robot, _physical, _physical.StorageBays.Single(b => b.Number == 1), "drop tool rollback"));
            new Conductor().Process(token);
            return token;
        }

        [Fact]
        public void DropToolRollbackIsRefusedUntilTheRobotIsHomed()
        {
            // The pose is captured so the test can show the refused rollback left the arm where it
            // was.
            var start = _controller.Pose;

            var token = DropToolRollback();

            Assert.Equal(GeneralHardwareStatus.NotReady, _robot.Status);
            Assert.Equal(OrchestratalStatus.Faulted, token.Result);
            Assert.Equal("Robot is not ready to move or has not been homed", token.FailureReasons.Single().Message);
            Assert.Equal(start, _controller.Pose);
        }

        [Fact]
        public void DropToolRollbackWithoutToolGoesAboveTheBayAndToSafety()
        {
            // Homes the robot. Until this has run, the robot's status stays NotReady and the
            // rollback is refused.
            Assert.True(_robot.MoveToSafety()); // the home move
            Assert.Equal(GeneralHardwareStatus.Idle, _robot.Status);

            var token = DropToolRollback();

            Assert.Equal(OrchestratalStatus.Finished, token.Result);
            Assert.Empty(token.FailureReasons);
            Assert.Equal("Dropping tool in storage bay 2 (rolling back)...", _robot.StepDescription);
            // The rollback is expected to end near safety position 0.
            Assert.True(_robot.IsNear(_robot.GetSafety(0)));
        }
    }
}
