using System;
using System.Threading;
using System.Threading.Tasks;
using BioAssemblyBot.Core.MotorController;
using ServiceStandIns;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>Motor move and read through the motor REST service stand-in.</summary>
    public sealed class MotorControllerTests : IDisposable
    {
        /// <summary>
        /// Asked for port 0; the tests read the port actually used from `Port`.
        /// </summary>
        private readonly MotorServiceStandIn _service = new MotorServiceStandIn(0, new[] { "EZ1" });

        public void Dispose() => _service.Dispose();

        [Fact]
        public async Task MoveThenReadPositionWhenIdle()
        {
            var motor = new MotorControllerClient("127.0.0.1", _service.Port);
            Assert.True(await motor.PingAsync());
            // The call returns the velocity that was set: 20.
            Assert.Equal(20, await motor.SetVelocityAsync("EZ1", 1, 20, MotorVelocityUnits.MillimetersPerSec));
            Assert.Equal(5, await motor.MoveAbsoluteAsync("EZ1", 1, 5, MotorDistanceUnits.Millimeters));
            Assert.True(await motor.GetIsBusyAsync("EZ1", 1));
            while (await motor.GetIsBusyAsync("EZ1", 1))
                await Task.Delay(50);
            // Read only once the axis is idle, so the position is the move's target.
            Assert.Equal(5, await motor.GetAbsolutePositionAsync("EZ1", 1));
            Assert.True(await motor.HomeAsync("EZ1", 1));
        }

        [Fact]
        public async Task RefusedRequestFailsAtOnceWhileAnUnreachableServiceIsRetriedUntilCancelled()
        {
            var motor = new MotorControllerClient("127.0.0.1", _service.Port);
            // One counter is shared by both clients, so the final count covers both.
            int disconnects = 0;
            motor.Disconnected += (s, e) => disconnects++;
            // The 3 s token only bounds the call; the refusal must arrive first, with the
            // service's message.
            using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
                Assert.Equal("unknown motor NOPE axis 0", (await Assert.ThrowsAsync<Exception>(() => motor.GetAbsolutePositionAsync("NOPE", 0, cancel.Token))).Message);
            // A refused request is not a disconnect.
            Assert.Equal(0, disconnects);

            // `FreePort` gives a port with nothing listening on it.
            var unreachable = new MotorControllerClient("127.0.0.1", HttpStandIn.FreePort());
            unreachable.Disconnected += (s, e) => disconnects++;
            // The client keeps retrying, so only the 1 s cancellation ends the call;
            // `ThrowsAnyAsync` also accepts subclasses such as `TaskCanceledException`.
            using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(1)))
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => unreachable.GetAbsolutePositionAsync("EZ1", 0, cancel.Token));
            // Exactly one disconnect in total, raised by the unreachable client.
            Assert.Equal(1, disconnects);
        }
    }
}
