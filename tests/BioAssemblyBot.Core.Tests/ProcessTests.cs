using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.MotorController;
using BioAssemblyBot.Core.Orchestration;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.Interfaces;
using BioAssemblyBot.Core.Orchestration.MechanicalDispenser;
using BioAssemblyBot.Core.Orchestration.Pipette;
using BioAssemblyBot.Core.Orchestration.Printing;
using BioAssemblyBot.Core.Orchestration.RockerStages;
using BioAssemblyBot.Core.Orchestration.TissueAssembly;
using BioAssemblyBot.Core.Orchestration.UnderwritersLaboratories;
using BioAssemblyBot.Core.Pipette.TriContinent.Premier;
using BioAssemblyBot.Core.Calibration.AllMotionMechanicalDispenser;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Calibration.Microcontroller;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.Dispenser;
using BioAssemblyBot.Core.Physical.Robots;
using BioAssemblyBot.Core.Print.CleanDispensingTip;
using DispenserStandIns;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.Tests.Tools;
using Calbetor.Data.Pipette;
using Calbetor.Data.Pipette.ToolPath;
using Calbetor.Data.TissueAssembly;
using CALBETOR.Core.Geometry;
using DeviceStandIns;
using WorkstationServer;
using Calbetor.Hardware.TissueGripper.Core.Models;
using ServiceStandIns;
using TissueGripperServer;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>
    /// The process orchestrations run through a Conductor against the stand-ins: the tissue gripper
    /// and inference services (stubs/TissueGripperServer) and the motor REST service behind the
    /// rocker stages (stubs/ServiceStandIns).
    /// </summary>
    [Collection("Calibration file")]
    public sealed class ProcessTests : IClassFixture<OrchestrationCalibrationFile>, IDisposable
    {
        private readonly TissueGripper _gripper = new TissueGripper();
        /// <summary>
        /// The configuration file's content before the test, or null when there was none.
        /// </summary>
        private readonly string _savedConfiguration;
        private readonly InterfaceFake<IRobotProvider> _robot = new InterfaceFake<IRobotProvider>();
        private readonly InterfaceFake<IEventSender> _events = new InterfaceFake<IEventSender>();

        public ProcessTests()
        {
            // The configuration's folder may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(Paths.TissueAssembly));
            _savedConfiguration = File.Exists(Paths.TissueAssembly) ? File.ReadAllText(Paths.TissueAssembly) : null;
            new AutomatedTissueAssemblyConfiguration
            {
                TissueGripperServiceBaseUri = _gripper.BaseUri.ToString(),
                TissueAssemblyInferenceServiceBaseUri = _gripper.BaseUri.ToString(),
            }.SaveAsync(Paths.TissueAssembly).Wait();
        }

        public void Dispose()
        {
            // Removes the file when there was none before, otherwise restores its old content.
            if (_savedConfiguration == null) File.Delete(Paths.TissueAssembly);
            else File.WriteAllText(Paths.TissueAssembly, _savedConfiguration);
            _gripper.Dispose();
        }

        /// <summary>
        /// Processes the token and returns it, so a result can be checked in the same expression.
        /// </summary>
        private static OrchestratalToken Run(OrchestratalToken token)
        {
            new Conductor().Process(token);
            return token;
        }

        [Fact]
        public void GripperPumpPullsAtTheGivenDutyCycleThenStops()
        {
            // Pull at a duty cycle of 0.4.
            var pull = Run(OrchestrationFactory.CreateTissueGripperPumpOrchestration(_robot.Object, _events.Object, TissueGripperPumpOperation.Pull, 0.4));

            Assert.Equal(OrchestratalStatus.Finished, pull.Result);
            Assert.True(_gripper.PumpRunning);
            // Pulling runs the pump counter-clockwise at a fixed 10000 frequency with the
            // requested duty cycle.
            Assert.Equal(PumpRotationalDirection.COUNTERCLOCKWISE, _gripper.PumpDirection);
            Assert.Equal(0.4, _gripper.PumpDutyCycle);
            Assert.Equal(10_000, _gripper.PumpFrequency);

            // The stop job halts the pump.
            Assert.Equal(OrchestratalStatus.Finished, Run(OrchestrationFactory.CreateTissueGripperPumpOrchestration(_robot.Object, _events.Object, TissueGripperPumpOperation.Stop)).Result);
            Assert.False(_gripper.PumpRunning);
        }

        [Fact]
        public void GripperPumpOutsideTheDutyCycleRangeIsRefusedBeforeTheServiceIsCalled()
        {
            // A duty cycle of 1.5 is outside the range [0, 1].
            var push = Run(OrchestrationFactory.CreateTissueGripperPumpOrchestration(_robot.Object, _events.Object, TissueGripperPumpOperation.Push, 1.5));

            Assert.Equal(OrchestratalStatus.Faulted, push.Result);
            Assert.Equal("Duty cycle must be between [0,1].", push.FailureReasons.Single().Message);
            // No pump run was recorded, so the job faulted before reaching the service.
            Assert.Equal(0, _gripper.PumpRuns);
        }

        [Fact]
        public async Task InferenceClientReportsTheBoreOffsetsAndMissingPartsPerContext()
        {
            var client = new TissueAssemblyInferenceClient(_gripper.BaseUri);
            _gripper.DropOffOffset = new[] { 1.5f, -2f };
            // With no ring at pick-up, the pick-up result reports no ring detected.
            _gripper.RingAtPickUp = false;

            var placement = await client.GetPlacementBoreAlignmentResultsAsync();
            var pickUp = await client.GetPickUpBoreAlignmentResultsAsync();
            var image = await client.GetColonyDetectionDiagnosticImageAsync();

            Assert.Equal(BoreAlignmentResponseType.Success, placement.ResponseType);
            Assert.Equal(BoreAlignmentContext.DROPOFF, placement.Context);
            // The drop-off offsets are passed through unchanged.
            Assert.Equal(1.5f, placement.XOffset);
            Assert.Equal(-2f, placement.YOffset);
            Assert.Equal(BoreAlignmentResponseType.NoRingDetected, pickUp.ResponseType);
            // The image starts with the BMP signature bytes.
            Assert.Equal((byte)'B', image[0]);
            Assert.Equal((byte)'M', image[1]);
        }

        [Fact]
        public async Task RockerStagesTiltLeftLevelRightAndRockOnTheirMotor()
        {
            using (var service = new MotorServiceStandIn(0, new[] { "M1" }))
            {
                var motor = new MotorControllerClient("127.0.0.1", service.Port);
                // A rocker stage on motor "M1", axis 1, driven through the client above.
                var stage = new RockerStage(Guid.NewGuid(), "Rocker", "M1", 1, 1000, 0, null, null, null, null, motor, true, true, true, true);
                // The physical model reports this one stage as its rocker stages.
                var physical = new InterfaceFake<IPhysicalProvider>().Set(nameof(IPhysicalProvider.RockerStages), new List<RockerStage> { stage });
                var positions = new List<double>();

                // Left, level and right, in that order, each read once its motor has stopped.
                foreach (var move in new Func<IEventSender, IPhysicalProvider, OrchestratalToken>[]
                {
                    OrchestrationFactory.CreateMoveLeftRockerStagesOrchestration, OrchestrationFactory.CreateMoveLevelRockerStagesOrchestration, OrchestrationFactory.CreateMoveRightRockerStagesOrchestration,
                })
                {
                    Assert.Equal(OrchestratalStatus.Finished, Run(move(_events.Object, physical.Object)).Result);
                    while (await motor.GetIsBusyAsync("M1", 1))
                        await Task.Delay(20);
                    positions.Add(await motor.GetAbsolutePositionAsync("M1", 1));
                }

                // Worked: 4 × 8 × 17.8 = 569.6, so left is 4000 - 569.6 = 3430.4 and right is
                // 4569.6, each to one decimal place.
                Assert.Equal(4000 - 4 * 8 * 17.8, positions[0], 1);
                Assert.Equal(4000, positions[1], 1);
                Assert.Equal(4000 + 4 * 8 * 17.8, positions[2], 1);

                // the rock job ends only when its stage has levelled, rocked right and levelled again
                Assert.Equal(OrchestratalStatus.Finished, Run(OrchestrationFactory.CreateRockerStagesOrchestration(_events.Object, physical.Object, 0)).Result);
                // After rocking, the motor is idle and back at the level position, 4000.
                Assert.False(await motor.GetIsBusyAsync("M1", 1));
                Assert.Equal(4000, await motor.GetAbsolutePositionAsync("M1", 1), 1);
            }
        }

        [Fact]
        public async Task PipettePathAspiratesThenDispensesWithTheMountedPipette()
        {
            // The pipette path file's content before the test, or null when there was none.
            string saved = File.Exists(Paths.PipettePathData) ? File.ReadAllText(Paths.PipettePathData) : null;
            try
            {
                // Path "Transfer": aspirate 0.1, then dispense 0.04.
                var data = new PipettePathData { Paths = { new PipettePath { Name = "Transfer" } } };
                data.WayPoints.Add(new PipetteWayPoint { Name = "draw", PathName = "Transfer", Order = 1, Action = PipetteAction.Aspirate, Volume = 0.1, Rate = 2 });
                data.WayPoints.Add(new PipetteWayPoint { Name = "give", PathName = "Transfer", Order = 2, Action = PipetteAction.Dispense, Volume = 0.04, Rate = 2 });
                File.WriteAllText(Paths.PipettePathData, Newtonsoft.Json.JsonConvert.SerializeObject(data));
                using (var pump = new PipetteStandIn(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    var rig = new ToolRig(ToolType.AmbientPipette);
                    // The robot reports that it is at the origin.
                    rig.Provider.On["GetFullPositionAsSixAxisPoint"] = a => new SixAxisPoint(new Point3d(0, 0, 0), new PointUVW(0, 0, 0));
                    // Pressure streaming is on, with 0.025 of volume per step.
                    var pipette = new PipetteTriContinentPremierController(new PipetteCalibration { EnablePressureStreaming = true, VolumePerStepIncrement = 0.025 }, rig.Provider.Object, pump.Port);
                    // The pipette is initialised and homed before the job uses it.
                    Assert.False((await pipette.InitializeAndHomePipetteAsync()).IsError);

                    var token = Run(OrchestrationFactory.CreateFollowPipettePathOrchestration(rig.Provider.Object, rig.Physical.Object, null, null, null, null, null, _events.Object, pipette, null, null, "Transfer", false, null, null, false));

                    // The job records that the tool was the ambient pipette when it started.
                    Assert.Equal(ToolType.AmbientPipette, ((FollowPipettePathOrchestration)token.Orchestration.Child).InitialToolType);
                    Assert.Equal(OrchestratalStatus.Finished, token.Result);
                    // The pipette's position after aspirating 0.1 and dispensing 0.04.
                    Assert.Equal(2400, await pipette.GetPipettePositionAsync());
                }
            }
            finally
            {
                // Removes the file when there was none before, otherwise restores it.
                if (saved == null) File.Delete(Paths.PipettePathData);
                else File.WriteAllText(Paths.PipettePathData, saved);
            }
        }

        [Theory]
        [InlineData(0.1f)]
        [InlineData(0f)] // the component is already centred over the bore and the mandrel
        public void TissueComponentIsPickedFromTheBoatAndPlacedOnTheMandrel(float offset)
        {
            using (var workstation = new Workstation(TissueGripper.FreePort()) { BoatState = "TipSoaked", BoatPosition = "Picking" })
            {
                workstation.Start();
                // The robot pose above both the boat and the assembly site.
                var above = new SixAxisPoint(new Point3d(10, 10, 50), new PointUVW(90, 0, 180));
                // Rewrites the configuration with the workstation's address, a ±500 working area,
                // pick and place pump durations, source "boat" and one site with an empty name.
                new AutomatedTissueAssemblyConfiguration
                {
                    TissueGripperServiceBaseUri = _gripper.BaseUri.ToString(),
                    TissueAssemblyInferenceServiceBaseUri = _gripper.BaseUri.ToString(),
                    TissueAssemblyWorkstationServiceUri = workstation.Uri.ToString(),
                    WorkingAreaMinPoint = new Point3d(-500, -500, -500),
                    WorkingAreaMaxPoint = new Point3d(500, 500, 500),
                    TissueGripperPickPumpDurationSeconds = 1,
                    TissueGripperPlacePumpDurationSeconds = 0.1,
                    ComponentSources = { new TissueComponentSource { Name = "boat", ToolPlacementBeforePicking = above, LowerToPickDistance = 1 } },
                    AssemblySites = { new TissueAssemblySite { Name = string.Empty, ToolPlacementBeforeAssembly = above } },
                }.SaveAsync(Paths.TissueAssembly).Wait();
                // Pick-up offset (o, o) and drop-off offset (-o, o); with 0 nothing needs
                // correcting.
                _gripper.PickUpOffset = new[] { offset, offset };
                _gripper.DropOffOffset = new[] { -offset, offset };
                var rig = new ToolRig(ToolType.AmbientTissueGripper);
                // The robot always reports the pose above.
                rig.Provider.On["GetFullPositionAsSixAxisPoint"] = a => above;
                // The workstation retracts the boat once the gripper holds the component.
                var retract = new Thread(() =>
                {
                    while (!_gripper.HoldsComponent) Thread.Sleep(5);
                    // Moving the boat to retracted lets the pick step go on once the component is
                    // held.
                    workstation.BoatPosition = "Retracted";
                }) { IsBackground = true };
                retract.Start();

                // Priming is disabled, so only the pick and the place run the pump.
                var token = Run(OrchestrationFactory.CreateTissueAssemblyOrchestration(rig.Provider.Object, _events.Object, new List<string> { "boat" }, TissueGripperPrimingEnablement.Disabled));
                // The job's child is the pick step, whose success is checked below.
                var pick = (PickTissueComponentOrchestration)token.Orchestration.Child;

                Assert.Equal(OrchestratalStatus.Finished, token.Result);
                Assert.True(pick.IsTissueComponentPickSuccess);
                // The thread has ended, so the gripper held the component at some point.
                Assert.False(retract.IsAlive);
                Assert.False(_gripper.HoldsComponent);
                // Two pump runs, one to pick and one to place. The last one is clockwise, the
                // opposite of the pull direction above, and the pump is stopped at the end.
                Assert.Equal(2, _gripper.PumpRuns);
                Assert.Equal(PumpRotationalDirection.CLOCKWISE, _gripper.PumpDirection);
                Assert.False(_gripper.PumpRunning);
            }
        }

        [Fact]
        public void CleaningTheTipFollowsItsWayPointsAndBlowsAirAtTheDispenseStep()
        {
            // The tip cleaning file's content before the test, or null when there was none.
            string saved = File.Exists(Paths.CleanDispensingTip) ? File.ReadAllText(Paths.CleanDispensingTip) : null;
            try
            {
                var brush = new SixAxisPoint(new Point3d(100, 20, 30), new PointUVW(0, 0, 0));
                var configuration = new CleanDispensingTipConfiguration();
                // The way points are added out of sequence-number order: a dispense at 2 between
                // moves at 1 and 3.
                configuration.WayPoints.Add(new CleanDispensingTipWayPoint { PathSequenceNumber = 2, Action = CleanDispensingTipAction.Dispense, DurationSeconds = 0.2, PrimaryPressure = 12.5 });
                configuration.WayPoints.Add(new CleanDispensingTipWayPoint { PathSequenceNumber = 1, Action = CleanDispensingTipAction.Move, Speed = CleanDispensingTipSpeed.Low, PositionAndOrientation = brush });
                configuration.WayPoints.Add(new CleanDispensingTipWayPoint { PathSequenceNumber = 3, Action = CleanDispensingTipAction.Move, Speed = CleanDispensingTipSpeed.High, PositionAndOrientation = brush });
                File.WriteAllText(Paths.CleanDispensingTip, Newtonsoft.Json.JsonConvert.SerializeObject(configuration));
                using (var festo = new FestoStandIn(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    var rig = new ToolRig(ToolType.Ambient);
                    // A regulator controller with a 0 to 50 range, dispensing on outputs 5 and 6.
                    var dispenser = new FestoRegulatorController(new IPEndPoint(IPAddress.Loopback, festo.Port), 0, 50, rig.Provider.Object,
                        new List<OutputDigitalChannel> { new OutputDigitalChannel { Channel = 5, Type = OutputDigitalChannel.CommandType.Dispense }, new OutputDigitalChannel { Channel = 6, Type = OutputDigitalChannel.CommandType.Dispense } }, false, false, null);
                    dispenser.StartCommunicationThread(rig.Physical.Object);
                    // The physical model hands out this dispenser to the job.
                    rig.Physical.Set("Dispenser", dispenser);
                    var moves = new List<SixAxisPoint>();
                    var line5 = new List<bool>();
                    // Wraps each of the robot's three output setters to record what is written to
                    // output 5, then calls the original setter.
                    foreach (var output in new[] { "SetDigitalOutput", "SetOutputAsync", "SetDigitalOutputRetryAsync" })
                    {
                        var set = rig.Provider.On[output];
                        rig.Provider.On[output] = a => { if ((int)a[0] == 5) line5.Add((bool)a[1]); return set(a); };
                    }
                    // The robot reports an orientation of (5, 6, 7).
                    rig.Provider.On["GetFullPositionAsSixAxisPoint"] = a => new SixAxisPoint(new Point3d(0, 0, 80), new PointUVW(5, 6, 7));
                    // Records each target instead of moving the robot.
                    rig.Provider.On["MoveToPoint"] = a => { moves.Add((SixAxisPoint)a[0]); return true; };

                    var token = Run(OrchestrationFactory.CreateCleanDispensingTipOrchestration(rig.Provider.Object, _events.Object, rig.Physical.Object, RobotPowerLevel.Low, new Point3d(0, 0, 10), 0));

                    Assert.Equal(OrchestratalStatus.Finished, token.Result);
                    Assert.Equal(2, moves.Count);
                    // Both moves go to the brush position but keep the robot's current orientation
                    // (5, 6, 7), not the way point's (0, 0, 0).
                    Assert.All(moves, m => Assert.Equal(new[] { 100.0, 20, 30, 5, 6, 7 }, new double[] { m.XYZ.X, m.XYZ.Y, m.XYZ.Z, m.UVW.U, m.UVW.V, m.UVW.W }));
                    Assert.Equal(125, festo.Setpoint(1));
                    Assert.Contains(true, line5);
                    // Output 5 was switched on to blow air and is off at the end.
                    Assert.False(line5.Last());
                }
            }
            finally
            {
                // Removes the file when there was none before, otherwise restores it.
                if (saved == null) File.Delete(Paths.CleanDispensingTip);
                else File.WriteAllText(Paths.CleanDispensingTip, saved);
            }
        }

        [Fact]
        public void GripperIsNotRetrievedOverAMountedToolNorStoredWhenAnotherToolIsMounted()
        {
            var gripperMounted = new ToolRig(ToolType.AmbientTissueGripper);
            var otherToolMounted = new ToolRig(ToolType.Ambient);

            // A retrieve with the gripper already mounted faults, since there is no detached
            // gripper to pick up.
            var retrieve = Run(OrchestrationFactory.CreateRetrieveTissueGripperOrchestration(gripperMounted.Provider.Object, gripperMounted.Physical.Object));
            // A store while a different tool is mounted faults.
            var store = Run(OrchestrationFactory.CreateStoreTissueGripperOrchestration(otherToolMounted.Provider.Object, otherToolMounted.Physical.Object));

            Assert.Equal(OrchestratalStatus.Faulted, retrieve.Result);
            Assert.Equal("No ambient tissue gripper detached.", retrieve.FailureReasons.Single().Message);
            Assert.Equal(OrchestratalStatus.Faulted, store.Result);
            Assert.Equal("The robot does not hold the ambient tissue gripper.", store.FailureReasons.Single().Message);
        }

        [Fact]
        public void EnduranceLoopsShiftTheToolUnderPressureUntilTheRobotFails()
        {
            foreach (var loop in new Func<IRobotProvider, IDispenserProvider, IOrchestration>[]
            {
                (robot, dispenser) => new UlTestLoopOrchestration(robot, dispenser, 1),
                (robot, dispenser) => new Pxl_TestLoopOrchestration(robot, dispenser, null, 1),
            })
            using (var festo = new FestoStandIn(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var rig = new ToolRig(ToolType.Ambient);
                // The same regulator setup as in the tip cleaning test: range 0 to 50, outputs 5
                // and 6.
                var dispenser = new FestoRegulatorController(new IPEndPoint(IPAddress.Loopback, festo.Port), 0, 50, rig.Provider.Object,
                    new List<OutputDigitalChannel> { new OutputDigitalChannel { Channel = 5, Type = OutputDigitalChannel.CommandType.Dispense }, new OutputDigitalChannel { Channel = 6, Type = OutputDigitalChannel.CommandType.Dispense } }, false, false, null);
                dispenser.StartCommunicationThread(rig.Physical.Object);
                var shifts = new List<double>();
                // The robot stops answering after two cycles (eight shifts).
                rig.Provider.On["LinearRelativeMoveInLocal"] = a =>
                {
                    // Records the distance of each relative move.
                    shifts.Add((double)a[1]);
                    // The eighth move throws, which faults the loop.
                    if (shifts.Count == 8) throw new InvalidOperationException("robot stopped");
                    return true;
                };

                var token = Run(new OrchestratalToken(loop(rig.Provider.Object, dispenser)));

                Assert.Equal(OrchestratalStatus.Faulted, token.Result);
                // Two cycles of -25, 25, 25, -25; the eighth move is recorded before it throws.
                Assert.Equal(new double[] { -25, 25, 25, -25, -25, 25, 25, -25 }, shifts);
                // The regulator's setpoint 2 reads 500 while the loop runs.
                Assert.Equal(500, festo.Setpoint(2));
            }
        }

        [Fact]
        public void ViproHeadDispensesWithTheMaterialFedByTheSecondCordisLine()
        {
            using (var line1 = new CordisStandIn(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var line2 = new CordisStandIn(new IPEndPoint(IPAddress.Loopback, 0), "000002"))
            using (var vipro = new ViproStandIn(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // Both lines' ports and a maximum pressure of 86.
                var dispenserCalibration = new DispenserCalibration { Host = "127.0.0.1", Port = line1.Port, Port2 = line2.Port, MaximumPressure = 86 };
                // Saves the calibration's dispenser and channels, then installs the test's
                // dispenser and makes sure the channels are not null.
                var saved = EditCalibration(c => (c.Dispenser, c.Channels), c => { c.Dispenser = dispenserCalibration; c.Channels = c.Channels ?? new MicrocontrollerChannelCalibration(); });
                try
                {
                    var rig = new ToolRig(ToolType.AmbientViproHead500);
                    // The robot is in the calibration print state; the job should leave it
                    // `Ready`.
                    rig.Provider.Set("StatusOk", true).Set("PrintState", PrintStates.Calibration);
                    // Output 98 feeds the material and output 99 is the second channel.
                    var channels = new[] { new OutputDigitalChannel { Channel = 98 }, new OutputDigitalChannel { Channel = 99 } };
                    var head = new AmbientViproHead500Calibration { Port = vipro.Port, FirstCommandDelaySeconds = 0, ToolControllerStartUpTimeoutSeconds = 5 };
                    var cordis = new ClippardCordisDispenser(rig.Provider.Object, dispenserCalibration, channels, new OutputDigitalChannel[0]);
                    var dispenser = new CordisViproDispenser(head, cordis, new ViscotecViproDispenser(head), channels, rig.Provider.Object);
                    // Waits up to 100 × 50 ms = 5 s for the dispenser to report `Good`.
                    dispenser.StartCommunicationThread(rig.Physical.Object);
                    for (int i = 0; i < 100 && dispenser.DispenserState != DispenserState.Good; i++)
                        Thread.Sleep(50);
                    var feed = new List<bool>();
                    // Records each value written to output 98, then calls the original setter.
                    foreach (var output in new[] { "SetDigitalOutput", "SetOutputAsync", "SetDigitalOutputRetryAsync" })
                    {
                        var set = rig.Provider.On[output];
                        rig.Provider.On[output] = a => { if ((int)a[0] == 98) feed.Add((bool)a[1]); return set(a); };
                    }

                    var token = Run(OrchestrationFactory.CreateViproDispenseOrchestration(rig.Provider.Object, _events.Object, dispenser, 20, 0, 0.5, 0.1, 1, 0.05));

                    Assert.Equal(OrchestratalStatus.Finished, token.Result);
                    // The program sent to the head starts with "/1g".
                    Assert.StartsWith("/1g", vipro.Program);
                    Assert.Contains(true, feed);
                    Assert.Equal(0, line2.SetPercent);
                    Assert.Equal(PrintStates.Ready, rig.Provider.Object.PrintState);
                }
                finally
                {
                    // Puts back the saved dispenser and channels; the value read here is not used.
                    EditCalibration(c => 0, c => { c.Dispenser = saved.Dispenser; c.Channels = saved.Channels; });
                }
            }
        }

        [Fact]
        public void PlungerJogsOnTheSyringeDispenserAndReturnToTopWantsAnIdeaDrive()
        {
            using (var festo = new FestoStandIn(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var allMotion = new AllMotionDispenserStandIn(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // A dispenser type whose maximum pressure is 50, with the channels made non-null.
                var saved = EditCalibration(c => (c.Dispenser, c.Channels), c => { c.Dispenser = new DispenserCalibration { Type = DispenserType.FestoAllMotion, MaximumPressure = 50 }; c.Channels = c.Channels ?? new MicrocontrollerChannelCalibration(); });
                try
                {
                    var rig = new ToolRig(ToolType.AmbientMechanicalDispense);
                    var channels = new List<OutputDigitalChannel> { new OutputDigitalChannel { Channel = 5, Type = OutputDigitalChannel.CommandType.Dispense }, new OutputDigitalChannel { Channel = 6, Type = OutputDigitalChannel.CommandType.Dispense } };
                    var syringe = new AllMotionMechanicalDispenser(new AllMotionMechanicalDispenseCalibration { Port = allMotion.Port }, 0, 50, rig.Provider.Object, channels[0]);
                    // Regulator and syringe combined into one dispenser.
                    var dispenser = new FestoAllMotionMechanicalDispenser(new FestoRegulatorController(new IPEndPoint(IPAddress.Loopback, festo.Port), 0, 50, rig.Provider.Object, channels, false, false, null), syringe);
                    dispenser.StartCommunicationThread(rig.Physical.Object);
                    rig.ToolChanged();
                    // Retries setting the pressure to 10, up to 100 times 100 ms apart, until the
                    // dispenser accepts it.
                    for (int i = 0; i < 100 && !dispenser.SetPressureAsync(10, 0).Result; i++)
                        Thread.Sleep(100);

                    // Down 400, then up 100, so the plunger should end at 400 - 100 = 300.
                    var down = Run(OrchestrationFactory.CreatePlungerDownOrchestration(rig.Provider.Object, _events.Object, dispenser, 400));
                    var up = Run(OrchestrationFactory.CreatePlungerUpOrchestration(rig.Provider.Object, _events.Object, dispenser, 100));
                    var top = Run(OrchestrationFactory.CreateReturnToTopOrchestration(rig.Provider.Object, _events.Object, dispenser));

                    Assert.Equal(OrchestratalStatus.Finished, down.Result);
                    Assert.Equal(OrchestratalStatus.Finished, up.Result);
                    for (int i = 0; i < 100 && allMotion.Position != 300; i++)
                        Thread.Sleep(50);
                    Assert.Equal(300, allMotion.Position);
                    // Return-to-top faults with the message checked below, since this dispenser is
                    // not the drive type that message asks for.
                    Assert.Equal(OrchestratalStatus.Faulted, top.Result);
                    Assert.Equal("Must have an IdeaDrive mechanical dispenser", top.FailureReasons.Single().Message);
                }
                finally
                {
                    // Puts back the saved dispenser and channels.
                    EditCalibration(c => 0, c => { c.Dispenser = saved.Dispenser; c.Channels = saved.Channels; });
                }
            }
        }

        /// <summary>
        /// Reads the value wanted from the calibration before editing it, commits the edit, and
        /// returns what was read. If the edit throws, nothing is committed; the lock is released
        /// either way.
        /// </summary>
        private static T EditCalibration<T>(Func<CalibrationValues, T> read, Action<CalibrationValues> edit)
        {
            var calibration = CalibrationValues.GetWritableLock();
            try
            {
                var before = read(calibration);
                edit(calibration);
                CalibrationValues.CommitWritableLock(calibration);
                return before;
            }
            finally
            {
                CalibrationValues.ReleaseWritableLock();
            }
        }
    }
}
