/*
 * Exercises each Epson controller client on its own against an in-process EpsonControllerStandIn
 * over loopback TCP. The clients covered are the remote ethernet supervisor (login, status
 * polling, error and reset events, digital I/O), the SPEL command client, and the status and
 * health streaming clients. Two tests instead run a bare TcpListener that plays back crafted
 * bytes, to pin down how replies are framed and split. The clients work on background threads, so
 * assertions go through WaitFor, which polls a condition. Local and WaitFor are internal static so
 * EpsonParallelTests can import them.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BioAssemblyBot.Core;
using BioAssemblyBot.Core.Physical.Robots;
using BioAssemblyBot.Epson.Clients;
using EpsonController;
using Xunit;

namespace BioAssemblyBot.Epson.Tests
{
    /// <summary>The controller clients of part 012 against the controller stand-in, each on its own ports.</summary>
    public sealed class ClientTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own controller, torn
        /// down by Dispose; the constructor argument is the password clients must log in with, and
        /// the wrong-password test relies on any other value failing.
        /// </summary>
        private readonly EpsonControllerStandIn _controller = new EpsonControllerStandIn("secret");

        public void Dispose() => _controller.Dispose();

        internal static IPEndPoint Local(int port) => new IPEndPoint(IPAddress.Loopback, port);

        /// <summary>
        /// Polls the condition every 50 ms until it returns true or more than the timeout (20 s by
        /// default) has passed. The condition is tested before the clock, so one that turns true on
        /// the last poll still passes. Returns false instead of throwing, so callers assert with
        /// their own message.
        /// </summary>
        internal static bool WaitFor(Func<bool> condition, int milliseconds = 20000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// Builds a remote ethernet client that logs in with the controller's password, and blocks
        /// until it has raised StartedBackgroundTasks and reports Running and Ready. The handler is
        /// attached after the constructor returns, so this relies on the client starting up on its
        /// own thread; the out delegate reads the flag, and callers here discard it.
        /// </summary>
        private RemoteEthernetClient Supervise(out Func<bool> started)
        {
            var client = new RemoteEthernetClient(Local(_controller.RemotePort), "secret");
            var startedTasks = false;
            client.StartedBackgroundTasks += (s, e) => startedTasks = true;
            started = () => startedTasks;
            Assert.True(WaitFor(() => startedTasks && client.Status.Running && client.Status.Ready), "supervisor task not started");
            return client;
        }

        [Fact]
        public void LoginStatusPollAndSupervisorStart()
        {
            var client = Supervise(out _);
            var status = client.Status;
            // Auto mode with no error and no emergency stop is what a clean login must report, and
            // the controller must have been started by the supervisor.
            Assert.True(status.Auto && !status.Error && !status.EStop);
            Assert.True(_controller.Running);
            client.Stop();
        }

        [Fact]
        public void WrongPasswordNeverConnects()
        {
            var client = new RemoteEthernetClient(Local(_controller.RemotePort), "wrong");
            var failed = false;
            client.FailedToConnect += (s, e) => failed = true;
            // A refused login surfaces through the FailedToConnect event rather than an exception,
            // and the controller must never be started by it.
            Assert.True(WaitFor(() => failed));
            Assert.False(_controller.Running);
            client.Stop();
        }

        [Fact]
        public void RejectedMoveRaisesControllerErrorAndResetRestartsTheSupervisor()
        {
            var client = Supervise(out _);
            // The counters check that each event fires exactly once: one ErrorOccurred for the
            // rejected move, one ErrorCleared for the reset.
            int occurred = 0, cleared = 0;
            client.ErrorOccurred += (s, e) => occurred++;
            client.ErrorCleared += (s, e) => cleared++;
            var spel = new SpelClient(Local(_controller.SpelPort));
            try
            {
                Assert.False(SpelClient.IsSpelErrorResponse(spel.SendSpelCommand("MOTOR ON")));
                // an unknown command is refused without touching the controller state
                Assert.Contains("SYNTAX ERROR", spel.GetResponseError(spel.SendSpelCommand("FLY AWAY")));
                // a point beyond the reach stops the controller with an error
                var reply = spel.SendSpelCommand("MOVEX X(5000,)Y(0,)Z(100,)U(0,)V(0,)W(180,) /0 /R /AB /F /NJ4 /NJ6");
                // The out-of-reach MOVEX is answered with an error reply. The supervisor must then
                // see the stopped controller through its own status poll, with the code 4001 the
                // test expects and the same message.
                Assert.True(SpelClient.IsSpelErrorResponse(reply));
                Assert.Contains("limit of motion range", spel.GetResponseError(reply));
                Assert.True(WaitFor(() => occurred == 1 && client.Status.Error && client.Status.ErrorCode == 4001));
                Assert.Contains("limit of motion range", client.GetErrorMessage());

                // Reset clears the error; the supervisor must raise ErrorCleared once and come
                // back to Running with no error.
                client.Reset();
                Assert.True(WaitFor(() => cleared == 1 && client.Status.Running && !client.Status.Error));
            }
            finally
            {
                spel.Stop();
                client.Stop();
            }
        }

        [Fact]
        public void UnterminatedReplyLeftFromAnEarlierReadGoesToTheWaitingCommand()
        {
            // a controller whose one read holds the first reply and the start of the second (an error)
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The server reads both command lines before answering anything, then writes one
            // terminated OK followed by error text with no line end. That tail sits unfinished in
            // the client's buffer, and every later line gets a plain OK.
            Task.Run(() =>
            {
                using (var connection = listener.AcceptTcpClient())
                {
                    var stream = connection.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    // text.Length doubles as the byte count because every ASCII character encodes
                    // to one byte.
                    Action<string> write = text => stream.Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
                    write("SPEL ready\r\n");
                    reader.ReadLine();
                    reader.ReadLine();
                    write("OK\r\n[ERROR] 4001");
                    while (reader.ReadLine() != null)
                        write("OK\r\n");
                }
            });
            // Listening on port 0 lets the OS pick a free port, which is read back from the
            // listener's endpoint.
            var spel = new SpelClient(Local(((IPEndPoint)listener.LocalEndpoint).Port));
            try
            {
                spel.SendSpelCommand("SPEED 10", true);
                spel.SendSpelCommand("ACCEL 10,10", true);
                // the second command's error text reaches it, so the next send reports it
                Assert.Throws<RobotException>(() => spel.SendSpelCommand("MOTOR ON"));
            }
            finally
            {
                spel.Stop();
                listener.Stop();
            }
        }

        [Fact]
        public void HealthLineWithTheSingleCostTypeIsReadWhole()
        {
            // a controller whose health line holds the single-cost type aTCost beside Health
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                using (var connection = listener.AcceptTcpClient())
                {
                    // One line carries two labelled groups of six numbers; the client must split
                    // it into two health entries rather than stop at the first label.
                    var line = Encoding.ASCII.GetBytes("Health = 20 0 0 0 0 0 aTCost = 3 0 0 0 0 0\r\n");
                    connection.GetStream().Write(line, 0, line.Length);
                    // Blocks on a read so the connection stays open until the client closes it in
                    // Stop.
                    connection.GetStream().ReadByte();
                }
            });
            var health = new StreamingHealthClient(Local(((IPEndPoint)listener.LocalEndpoint).Port));
            try
            {
                Assert.True(WaitFor(() => health.GetHealth().Count == 2));
                // The test expects the first Health value of 20 to come out as Percent1 80, and
                // the aTCost group to be reported for the tool.
                Assert.Equal(80, health.GetHealth()[0].Percent1);
                Assert.Equal(RobotPart.Tool, health.GetHealth()[1].RobotPart);
            }
            finally
            {
                health.Stop();
                listener.Stop();
            }
        }

        [Fact]
        public void DigitalInputsAndOutputsOverRemoteEthernet()
        {
            var client = Supervise(out _);
            client.SetDigitalOutput(3, true);
            // With outputs 3 and 8 on, the expected port reads fit eight-bit ports: output 8 is
            // bit 0 of port 1, so that port reads 1.
            client.SetDigitalOutput(8, true);
            Assert.True(_controller.GetOutput(3));
            Assert.True(client.TryGetDigitalOutput(3, out var on) && on);
            Assert.True(client.TryGetDigitalOutput(4, out var off) && !off);
            Assert.True(client.TryGetDigitalOutputs(1, out var high) && high == 1);

            _controller.SetInput(10, true);
            Assert.True(client.TryGetDigitalInput(10, out var input) && input);
            // Input 10 is bit 2 of port 1, so the port reads 4.
            Assert.True(client.TryGetDigitalInputs(1, out var inputs) && inputs == 4);
            // an output the controller does not have is refused
            Assert.Throws<RobotException>(() => client.SetDigitalOutput(128, true));
            // The retrying variant keeps failing on the same channel and gives up with a
            // TimeoutException rather than passing on the RobotException.
            Assert.Throws<TimeoutException>(() => client.SetDigitalOutputRetryAsync(128, true).GetAwaiter().GetResult());
            client.Stop();
        }

        [Fact]
        public void StatusStreamFollowsMovesAndHealthStreamReportsWear()
        {
            // under a culture whose decimal separator is a comma; the clients' threads take it on
            var culture = CultureInfo.CurrentCulture;
            // The previous culture is saved first and restored in finally, so later tests on this
            // thread are unaffected.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            var spel = new SpelClient(Local(_controller.SpelPort));
            var status = new StreamingStatusClient(Local(_controller.StatusPort));
            var health = new StreamingHealthClient(Local(_controller.HealthPort));
            try
            {
                spel.SendSpelCommand("MOTOR ON");
                Assert.False(SpelClient.IsSpelErrorResponse(spel.SendSpelCommand("MOVEX X(120.5,)Y(250,)Z(80,)U(0,)V(0,)W(180,) /0 /R /AB /F /NJ4 /NJ6")));
                // 120.5 only matches if the streamed position is parsed with a dot decimal despite
                // the comma culture.
                Assert.True(WaitFor(() => status.Status.X == 120.5 && status.Status.Y == 250 && status.Status.Z == 80));
                Assert.Equal(CALBETOR.Core.Geometry.RobotPartArm.Righty, status.Status.Arm);
                Assert.False(status.Status.EmergencyStop);

                // Five health entries are expected, starting with part A and ending with the tool.
                Assert.True(WaitFor(() => health.GetHealth().Count == 5));
                var parts = health.GetHealth();
                Assert.Equal(RobotPart.A, parts[0].RobotPart);
                Assert.Equal(RobotPart.Tool, parts[4].RobotPart);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
                spel.Stop();
                status.Stop();
                health.Stop();
            }
        }
    }
}
