using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Orchestration;
using BioAssemblyBot.Core.Orchestration.Calibration;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.Movement.Speed;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Pressure;
using BioAssemblyBot.Core.Tests.Tools;
using MicrocontrollerStandIn;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>
    /// Jobs created by the OrchestrationFactory and run through a Conductor,
    /// on the shipped calibration, the physical model and the microcontroller board stand-in.
    /// </summary>
    [Collection("Calibration file")]
    public class OrchestrationJobTests
    {
        /// <summary>
        /// Folder of the core assembly, where the calibration file is read from.
        /// </summary>
        private static readonly string BinFolder = Path.GetDirectoryName(typeof(CalibrationValues).Assembly.Location);

        private readonly CalibrationValues _calibration;
        private readonly MicrocontrollerBoard _board;
        private readonly PhysicalProvider _physical;
        private readonly GpioManager _io;
        private readonly Conductor _conductor = new Conductor();

        public OrchestrationJobTests()
        {
            // Replaces the calibration with the default one shipped with the tests, so the bays
            // and air pressures read later start from known values.
            File.WriteAllText(Path.Combine(BinFolder, "calibration_.xml"),
                File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "calibration_Default.xml")));
            var writable = CalibrationValues.GetWritableLock();
            // Commits the copied file unchanged through the writable lock, always releasing the
            // lock afterwards.
            try { CalibrationValues.CommitWritableLock(writable); }
            finally { CalibrationValues.ReleaseWritableLock(); }

            // The read-only instance is edited in place below; these edits are never committed to
            // the file.
            _calibration = CalibrationValues.GetReadOnly();
            _calibration.PhysicalObjects.Robots = new BioAssemblyBot.Core.Physical.Robot[0]; // the model without its robot (it needs a robot provider)
            // The lights input is read at bit-field value 4 and driven on output channel 0.
            _calibration.Channels.InputDigitalChannels.Add(new InputDigitalChannel { InputDigitalEnum = InputDigitalEnum.Lights, BitFieldValue = 4 });
            _calibration.Channels.OutputDigitalChannels.Add(new OutputDigitalChannel { OutputDigitalEnum = OutputDigitalEnum.Lights, Channel = 0 });
            // The board must be built after the channels are added, since it is given this channel
            // list.
            _board = new MicrocontrollerBoard(_calibration.Channels);
            // The null arguments leave the provider without the parts these jobs do not use.
            _physical = new PhysicalProvider(null, _board, null, _calibration);
            _io = new GpioManager(null, _board, _calibration);
        }

        [Fact]
        public void ToggleLightFlipsTheWorkLightsEachRun()
        {
            // Connecting puts the board into a ready state; the next test leaves it unconnected
            // and the toggle is refused.
            _board.Connect();
            var before = _io.Lights;

            var first = OrchestrationFactory.CreateToggleLightOrchestration(_board, _io, _physical);
            _conductor.Process(first);
            // Both the GPIO manager's view and the board's own state are captured after the first
            // toggle.
            var afterFirst = _io.Lights;
            var boardAfterFirst = _board.Lights;
            var second = OrchestrationFactory.CreateToggleLightOrchestration(_board, _io, _physical);
            _conductor.Process(second);

            Assert.Equal(OrchestratalStatus.Finished, first.Result);
            Assert.Empty(first.FailureReasons);
            Assert.Equal(!before, afterFirst);
            Assert.Equal(!before, boardAfterFirst);
            Assert.Equal(OrchestratalStatus.Finished, second.Result);
            // Two toggles bring the lights back to where they started.
            Assert.Equal(before, _io.Lights);
        }

        [Fact]
        public void ToggleLightIsRefusedWhileTheMicrocontrollerIsNotReady()
        {
            // No `Connect` here, so the board is not ready.
            var before = _board.Lights;
            var token = OrchestrationFactory.CreateToggleLightOrchestration(_board, _io, _physical);

            _conductor.Process(token);

            Assert.Equal(OrchestratalStatus.Faulted, token.Result);
            Assert.Contains("must be in a ready state", token.FailureReasons.Single().Message);
            // The refusal left the board's lights as they were.
            Assert.Equal(before, _board.Lights);
        }

        [Fact]
        public void SetAirPressureStoresBothLinesInTheCalibration()
        {
            var token = OrchestrationFactory.CreateSetAirPressureOrchestration(new RecordingEventSender(), new List<AirLineSetting>
            {
                new AirLineSetting(0, true, 21.5), new AirLineSetting(1, true, 7.25)
            });

            _conductor.Process(token);

            Assert.Equal(OrchestratalStatus.Finished, token.Result);
            var stored = CalibrationValues.GetReadOnly().AirPressureMeasurement;
            Assert.Equal(21.5, stored.PrimaryPressure);
            Assert.Equal(7.25, stored.SecondaryPressure);
        }

        [Fact]
        public void GetStorageBayCalibrationsListsTheBaysByNumber()
        {
            var token = OrchestrationFactory.CreateGetStorageBayCalibrationOrchestration(_physical);

            _conductor.Process(token);
            // The bays are read from the job's own orchestration after it has run.
            var orchestration = (GetStorageBayCalibrationsOrchestration)token.Orchestration;

            Assert.Equal(OrchestratalStatus.Finished, orchestration.Status);
            // The default calibration has bays numbered 0 and 1, listed in that order.
            Assert.Equal(new[] { 0, 1 }, orchestration.Bays.Select(b => b.Number));
        }

        [Fact]
        public void TemperatureShutoffTimeIsSetOnTheBackgroundLane()
        {
            // A fixed time, so the value stored on the physical model can be compared exactly.
            var shutoff = new DateTime(2030, 1, 2, 3, 4, 5);
            var token = OrchestrationFactory.CreateSetTemperatureControlShutoffTimeOrchestration(_physical, shutoff);

            _conductor.Process(token);

            // This job runs on the background priority lane.
            Assert.Equal(OrchestratalPriorityLevel.Background, token.Orchestration.PriorityLevel);
            Assert.Equal(OrchestratalStatus.Finished, token.Result);
            Assert.Equal(shutoff, _physical.TemperatureControlShutoffTime);
        }

        /// <summary>
        /// Each speed type is paired with a setting it does not support.
        /// </summary>
        [Theory]
        [InlineData(SpeedType.Default, SpeedSetting.Medium)]
        [InlineData(SpeedType.StorageBay, SpeedSetting.Unknown)]
        [InlineData(SpeedType.TipDetect, SpeedSetting.Low)]
        [InlineData(SpeedType.MaterialChange, SpeedSetting.Default)]
        public void SpeedStepFaultsOnAnUnsupportedPairAndLeavesTheRobotSpeedAlone(SpeedType type, SpeedSetting setting)
        {
            var rig = new ToolRig(ToolType.Ambient);
            // A known speed of 40 and acceleration of 30, checked unchanged afterwards.
            rig.Provider.Set("Speed", 40.0).Set("Acceleration", 30.0);
            var step = new SpeedOrchestration(rig.Provider.Object, new RecordingEventSender(), type, setting);

            // Executed directly, without a `Conductor`, so the step's own `Status` shows the
            // fault.
            step.Execute();

            Assert.Equal(OrchestratalStatus.Faulted, step.Status);
            Assert.Equal(40.0, rig.Provider.Object.Speed);
            Assert.Equal(30.0, rig.Provider.Object.Acceleration);
        }

        /// <summary>
        /// Collects the description of each event sent, through either overload.
        /// </summary>
        private sealed class RecordingEventSender : IEventSender
        {
            public readonly List<string> Events = new List<string>();

            public void SendEvent(string description, BabEvent.SeverityLevel level = BabEvent.SeverityLevel.Normal, string[] responseOptions = null, Action<string> callback = null)
                => Events.Add(description);

            public void SendEvent(BabEvent babEvent, string[] responseOptions = null, Action<string> callback = null)
                => Events.Add(babEvent.ToString());
        }
    }
}
