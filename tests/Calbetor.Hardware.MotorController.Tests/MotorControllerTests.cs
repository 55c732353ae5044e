/*
 * Drivers are built from JSON through MotorControllerDeviceConverter, the same path a
 * configuration file takes. They are then driven against simulated devices listening on loopback
 * TCP; EzStepperController is instead configured through options and called asynchronously. Moves
 * run on their own, so tests either read state while a move is under way or poll with WaitUntil
 * until it ends. Each simulated device is disposed by its using block at the end of the test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Calbetor.Hardware.MotorController;
using Calbetor.Hardware.MotorController.Devices;
using Calbetor.Hardware.MotorController.Devices.AllMotion;
using Calbetor.Hardware.MotorController.Devices.AllMotion.Configuration;
using Calbetor.Hardware.MotorController.Devices.AllMotion.Responses;
using Calbetor.Hardware.MotorController.Devices.Pololu.Models.Maestro;
using Calbetor.Hardware.MotorController.Devices.Zaber.Models;
using DeviceStandIns;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Xunit;

public class MotorControllerTests
{
    /// <summary>
    /// Port 0 lets the system pick a free port; each simulated device reports the one it got
    /// through Port, which then goes into the communication string.
    /// </summary>
    private static readonly IPEndPoint AnyLocalPort = new IPEndPoint(IPAddress.Loopback, 0);

    /// <summary>
    /// Serializing an anonymous object and reading it back with the converter mirrors a
    /// configuration file; a null communication is written as an explicit null.
    /// </summary>
    private static IMotorControllerDevice FromConfig(string manufacturer, string model, int id, string communication = null)
    {
        var json = JsonConvert.SerializeObject(new { Manufacturer = manufacturer, Model = model, UniqueIdentifier = id, CommunicationRequested = communication });
        return JsonConvert.DeserializeObject<IMotorControllerDevice>(json, new MotorControllerDeviceConverter());
    }

    /// <summary>
    /// Up to 100 checks 50 ms apart, about 5 seconds, followed by one final assert, so a condition
    /// that never becomes true fails the test.
    /// </summary>
    private static void WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
        Assert.True(condition());
    }

    [Fact]
    public void ConverterPicksTheDriverFromConfig()
    {
        Assert.IsType<X_GLP_E>(FromConfig("Zaber", "X-GLP-E", 1, "127.0.0.1:1"));
        Assert.IsType<MiniMaestro18>(FromConfig("Pololu", "Mini-Maestro-18", 12, "127.0.0.1:1"));
        // Manufacturer and model match regardless of case, and a missing communication string is
        // accepted.
        Assert.IsType<MicroMaestro6>(FromConfig("pololu", "micro-maestro-6", 12));
        Assert.IsType<MockMotorController>(FromConfig("mock", "any", 3));
        Assert.Equal(500, FromConfig("Zaber", "X-GLP-E", 1, "COM3").DeviceConfiguration.CommandTimeout); // serial needs the timeouts
        // An unsupported model and an unsupported manufacturer both surface as a plain Exception
        // whose inner exception holds the cause; in the model case, the inner message names
        // x-glp-e in lower case.
        Assert.Contains("x-glp-e", Assert.Throws<Exception>(() => FromConfig("Zaber", "T-LSM", 1)).InnerException.Message);
        Assert.IsType<NotImplementedException>(Assert.Throws<Exception>(() => FromConfig("Acme", "x", 1)).InnerException);
        // Identifier 256 is rejected with NotSupportedException directly, not wrapped like the two
        // cases above.
        Assert.Throws<NotSupportedException>(() => FromConfig("mock", "any", 256));
    }

    [Fact]
    public void MockControllerKeepsPositions()
    {
        var mock = FromConfig("mock", "motor controller", 3);
        Assert.True(mock.SetAbsolutePosition(2, 100) && mock.PositionRelative(2, -30));
        Assert.True(mock.GetAbsolutePosition(2, out var position));
        Assert.Equal(70, position);
        Assert.False(mock.SetAbsolutePosition(8, 1));
    }

    [Fact]
    public void ZaberStageMovesHomesStopsAndParks()
    {
        using (var stage = new ZaberStandIn(AnyLocalPort))
        {
            // The MemoryAppender is configured globally before the driver is created, so the
            // driver's rejection message can be searched at the Parked check.
            var log = new log4net.Appender.MemoryAppender();
            log4net.Config.BasicConfigurator.Configure(log);
            var zaber = (X_GLP_E)FromConfig("Zaber", "X-GLP-E", 1, $"127.0.0.1:{stage.Port}");
            zaber.Initialize();
            Assert.Equal(zaber.CommunicationRequested, zaber.CommunicationVerified);

            Assert.True(zaber.Velocity(0, 800000) && zaber.SetAbsolutePosition(0, 100000));
            // The stage is busy right after the move is sent, then polled until the move ends,
            // when the position reads exactly 100000.
            Assert.True(zaber.GetIsBusy(0, out var busy) && busy == true);
            WaitUntil(() => zaber.GetIsBusy(0, out busy) && busy == false);
            Assert.True(zaber.GetAbsolutePosition(0, out var position));
            Assert.Equal(100000, position);

            Assert.True(zaber.Velocity(0, 16384) && zaber.Home(0));
            // The 200 ms pause before Stop and the range 1 to 99999 require the stop to land while
            // Home is still travelling, short of both ends.
            Thread.Sleep(200);
            Assert.True(zaber.Stop(0) && zaber.GetAbsolutePosition(0, out position));
            Assert.InRange(position.Value, 1, 99999);
            Assert.False(zaber.IsMoving(0));

            // Park(false) leaves the stage parked, so moves return false and the reason is logged;
            // Park(true) releases it, after which the same relative move succeeds.
            Assert.True(zaber.Park(false));
            Assert.False(zaber.PositionRelative(0, 10)); // rejected: parked
            Assert.Contains(log.GetEvents(), e => e.RenderedMessage.EndsWith("rejection was (Parked)"));
            Assert.True(zaber.Park(true) && zaber.PositionRelative(0, 10));
            // 5000000 lies past the 1000000 maximum reported below, so the move returns false.
            Assert.False(zaber.SetAbsolutePosition(0, 5000000)); // rejected: past limit.max
            Assert.True(zaber.GetPositionAbsoluteBounds(0, out var min, out var max));
            Assert.Equal((0, 1000000), (min.Value, max.Value));
            zaber.Shutdown();
        }
    }

    [Fact]
    public void MaestroSetsTargetsReportsPositionMovingAndErrors()
    {
        // The 12 and the 18 match the identifier and the model given in the config below; channel
        // 20 later falls outside the 18.
        using (var board = new MaestroStandIn(AnyLocalPort, 12, 18))
        {
            var maestro = (MiniMaestro18)FromConfig("Pololu", "Mini-Maestro-18", 12, $"127.0.0.1:{board.Port}");
            maestro.Initialize();
            Assert.Equal(new[] { "No errors found on this Maestro device." }, maestro.GetHumanReadableErrorState());

            // At velocity 200 toward 7000, the move is still running when the position is read, so
            // the position is below the target.
            Assert.True(maestro.Velocity(3, 200) && maestro.SetAbsolutePosition(3, 7000));
            Assert.True(maestro.IsMoving(3));
            Assert.True(maestro.GetAbsolutePosition(3, out var position));
            Assert.InRange(position.Value, 0, 6999);
            WaitUntil(() => !maestro.IsMoving(3));
            Assert.True(maestro.PositionRelative(3, -500) && maestro.GetAbsolutePosition(3, out position));
            Assert.Equal(6500, position);
            // With velocity 0, Home reads 6000 straight away without waiting; Stop then returns
            // false on this driver.
            Assert.True(maestro.Velocity(3, 0) && maestro.Home(3) && maestro.GetAbsolutePosition(3, out position));
            Assert.Equal(6000, position);
            Assert.False(maestro.Stop(3));

            // Channel 20 does not exist on the board: it sets the protocol error bit (0x10), read once.
            Assert.True(maestro.SetAbsolutePosition(20, 6000));
            // The first read returns the protocol error and the second reports none, so reading
            // the error state clears it.
            Assert.Equal(new[] { "Serial communication error; command incorrect.  Bug in command formatting?" }, maestro.GetEngineeringErrorState());
            Assert.Equal(new[] { "No errors found on this Maestro device." }, maestro.GetEngineeringErrorState());
        }
    }

    [Fact]
    public void MicroMaestroWaitsForMovementThroughItsScript()
    {
        using (var board = new MaestroStandIn(AnyLocalPort, 12, 6))
        {
            var maestro = (MicroMaestro6)FromConfig("Pololu", "Micro-Maestro-6", 12, $"127.0.0.1:{board.Port}");
            maestro.Initialize();
            Assert.True(maestro.Velocity(0, 100) && maestro.SetAbsolutePosition(0, 4000));
            Assert.True(maestro.IsMoving(0));
            WaitUntil(() => !maestro.IsMoving(0));
        }
    }

    [Fact]
    public async Task EzStepperConfiguresMovesAndReports()
    {
        using (var controller = new EzStepperStandIn(AnyLocalPort, 2))
        {
            var axis = new EzStepperPerAxisOptions
            {
                DirectionOfRotation = DirectionOfRotation.Default, LimitPolarity = LimitPolarity.NormallyOpen, HoldCurrent = 10, MoveCurrent = 50,
                StartingVelocity = 20000, StartingAcceleration = 100, MicrostepResolution = StepsToMicrosteps.OneTo16, Input1AdcThreshold = 20000, Input2AdcThreshold = 100
            };
            var options = new EzStepperOptions
            {
                Host = "127.0.0.1", Port = controller.Port, CommunicationTimeout = 2, PollingInterval = 10, TerminateWhenBusyMaxAttempts = 3, WaitDurationAfterTerminate = 10,
                Devices = { new EzStepperPerDeviceOptions { Address = 1, AxisCount = 2, AxisOne = axis, AxisTwo = axis } }
            };
            var ez = new EzStepperController(NullLogger<EzStepperController>.Instance, Options.Create(options));
            // ConfigureDevice runs before any query, and the first status read must already be
            // ready for a command.
            await ez.ConfigureDevice(1);
            Assert.True((await ez.QueryStatus(1)).Status.IsReadyForCommand);

            Response moved = null;
            // Moves axis one to 1000 and leaves axis two as null, then runs; the captured response
            // reports not ready.
            await ez.SendCustomCommand(1, w => { Commands.WriteMoveAbsolute(2, w, new int?[] { 1000, null }); Commands.WriteRun(w); }, (r, b, i, l) => moved = r, 0);
            Assert.False(moved.Status.IsReadyForCommand);
            Response again = null;
            // A home command sent while that move is running is answered with Error.Busy;
            // WaitForReady is awaited before any reads.
            await ez.SendCustomCommand(1, w => { Commands.WriteMoveHome(w); Commands.WriteRun(w); }, (r, b, i, l) => again = r, 0);
            Assert.Equal(Error.Busy, again.Status.Error);
            await ez.WaitForReady(1);

            // Axis two, left null in the move, still reads 0, and the encoder counts match the
            // positions.
            Assert.Equal(new int?[] { 1000, 0 }, new[] { (await ez.ReadPositions(1)).Positions.AxisOne, (await ez.ReadPositions(1)).Positions.AxisTwo });
            var counts = (await ez.ReadEncoderPulseCounts(1)).PulseCounts;
            Assert.Equal(new[] { 1000, 0 }, new[] { counts.AxisOne, counts.AxisTwo });
            Assert.Equal(DigitalInputs.Switch2, (await ez.ReadDigitalInputs(1, 1)).Inputs);
            Assert.Equal(DigitalInputs.Switch2 | DigitalInputs.Home, (await ez.ReadDigitalInputs(1, 2)).Inputs);
            Assert.True((await ez.SetVelocity(1, 2, 500)).Status.IsReadyForCommand);

            Response bad = null;
            await ez.SendCustomCommand(1, w => w.Write("XR"), (r, b, i, l) => bad = r, 0);
            Assert.Equal(Error.BadCommand, bad.Status.Error);
        }
    }
}
