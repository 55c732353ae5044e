/*
 * Starts the LinkServer program as a child process through dotnet, reads its port from the first
 * line it prints and drives a LinkControllerClient against it. The test subscribes to the status
 * and gamepad events and checks the status each subscription delivers first. It then moves bay B,
 * waits for the matching status and checks that an unknown bay is refused. Dispose kills the
 * process and waits for it to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Gamepad;
using BioAssemblyBot.Core.GantryController;
using BioAssemblyBot.Core.LinkController;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>
    /// Link bay move with its status event, against the link stand-in (stubs/LinkServer, net10 Kestrel, run with dotnet).
    /// </summary>
    public sealed class LinkControllerTests : IDisposable
    {
        private readonly Process _server;
        private readonly string _port;

        public LinkControllerTests()
        {
            // Five folders above the test's base directory, where the server's Debug build is
            // expected.
            var dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "LinkServer", "bin", "Debug", "net10.0", "LinkServer.dll");
            // Port 0 lets the server choose a free port; only bays A and B exist, so bay Z is
            // unknown to it.
            _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.GetFullPath(dll)}\" --port 0 --bays A,B")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // The port is the fourth space-separated word of the first output line; reading it
            // blocks until the server prints that line.
            _port = _server.StandardOutput.ReadLine().Split(' ')[3];
        }

        public void Dispose()
        {
            _server.Kill();
            _server.WaitForExit();
        }

        [Fact]
        public async Task MoveBayRaisesStatusEventAndReportsUnknownBay()
        {
            // Events can arrive on other threads, so they are queued in blocking collections and
            // taken with 10 s timeouts.
            var statuses = new System.Collections.Concurrent.BlockingCollection<LinkStatus>();
            var gamepads = new System.Collections.Concurrent.BlockingCollection<GamepadStatus>();
            var link = new LinkControllerClient("Link", Guid.NewGuid().ToString(), "127.0.0.1", _port);
            link.LinkControllerStatusChanged += (s, e) => statuses.Add(e);
            link.LinkControllerGamepadStatusChanged += (s, e) => gamepads.Add(e);

            // Each subscription first delivers the current status.
            Assert.True(statuses.TryTake(out var initial, 10000));
            Assert.Equal("READY", initial.SystemState);
            Assert.True(gamepads.TryTake(out var gamepad, 10000));
            Assert.True(gamepad.IsEnabled);

            // A lowercase "b" is accepted and reported back as bay B.
            Assert.True(await link.MoveGantryShuttleBay("b", IngressEgressPosition.EXTENDED));
            Assert.True(statuses.TryTake(out var moved, 10000));
            Assert.Equal("Shuttle bay B EXTENDED", moved.StepDescription);

            // Z is not among the bays the server was started with, so the move returns false.
            Assert.False(await link.MoveGantryShuttleBay("Z", IngressEgressPosition.RETRACTED));
        }
    }
}
