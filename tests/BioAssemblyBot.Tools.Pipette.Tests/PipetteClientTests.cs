/*
 * Drives TriContinentPipetteTcpClient against a PipetteStandIn and against a bare listener, and
 * checks PipetteDtResponseParser on its own. The first test walks a command sequence through
 * not-initialized, busy, overflow and error replies. The second shows that leftover bytes are
 * discarded before the next reply is read. The third checks which framed replies parse and which
 * throw InvalidDataException.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using BioAssemblyBot.Tools.Pipette;
using DeviceStandIns;
using Xunit;

public class PipetteClientTests
{
    [Fact]
    public async Task CommandsAndRepliesThroughThePipette()
    {
        // Binding to port 0 and stopping at once yields a port that is free for now, so the first
        // send finds nothing listening.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var client = new TriContinentPipetteTcpClient(port);
        // The pipette comes up 1.5 s after the first attempt; the retried send (5 attempts 1 s apart) reaches it.
        var first = client.RetrySendCommandAsync("ASP 100");
        await Task.Delay(1500);
        using (var pipette = new PipetteStandIn(new IPEndPoint(IPAddress.Loopback, port)))
        {
            var notReady = await first;
            // Before INIT the aspirate is refused with NotInitialized, flags that initialization
            // is required, and is not busy.
            Assert.Equal(PipetteErrorCode.NotInitialized, notReady.ErrorCode);
            Assert.True(notReady.IsError && notReady.InitializationRequired && !notReady.IsBusy);

            Assert.False((await client.RetrySendCommandAsync("INIT")).IsError);
            Assert.False((await client.SendCommandAsync("RAT 2000")).IsError);
            var aspirate = await client.SendCommandAsync("ASP 500");
            Assert.True(aspirate.IsBusy && !aspirate.IsError);
            // A second command while the aspirate is still running gets CommandOverflow and still
            // reports busy; STA is then polled until the move ends.
            var overflow = await client.SendCommandAsync("DSP 10");
            Assert.Equal(PipetteErrorCode.CommandOverflow, overflow.ErrorCode);
            Assert.True(overflow.IsBusy);
            while ((await client.SendCommandAsync("STA")).IsBusy) await Task.Delay(20);

            var position = await client.RetrySendCommandAsync("POS");
            Assert.Equal(0, position.Address);
            // After aspirating 500 the position reads 500, and dispensing 600 is refused as an
            // invalid operand.
            Assert.Equal("500", position.Data);
            Assert.Equal(PipetteErrorCode.InvalidOperand, (await client.SendCommandAsync("DSP 600")).ErrorCode);
            Assert.Equal(PipetteErrorCode.TipEjectError, (await client.SendCommandAsync("ETP")).ErrorCode);
            Assert.Equal(PipetteErrorCode.InvalidCommand, (await client.SendCommandAsync("NOPE")).ErrorCode);
        }
    }

    [Fact]
    public async Task MoreThanABufferOfLeftoverBytesIsDrainedBeforeTheNextCommand()
    {
        // a pipette that follows its first reply with 3000 stray bytes
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var strayWritten = new TaskCompletionSource<bool>();
        var pipette = Task.Run(() =>
        {
            using (var connection = listener.AcceptTcpClient())
            {
                var stream = connection.GetStream();
                Action<string> write = text => stream.Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
                // Each command ends at a carriage return, so the server skips bytes up to it
                // before replying.
                while (stream.ReadByte() != '\r') { }
                // The first reply is followed at once by 3000 stray bytes, more than the client
                // takes in one buffer.
                write("/0`\x03\r\n" + new string('x', 3000));
                strayWritten.SetResult(true);
                while (stream.ReadByte() != '\r') { }
                write("/0`DONE\x03\r\n");
            }
        });
        var client = new TriContinentPipetteTcpClient(((IPEndPoint)listener.LocalEndpoint).Port);
        Assert.False((await client.SendCommandAsync("STA")).IsError);
        await strayWritten.Task;
        var send = client.SendCommandAsync("POS");
        // Racing the send against a 10 s delay makes a hang fail the test instead of blocking it;
        // DONE shows the stray bytes were not taken as the reply.
        Assert.Same(send, await Task.WhenAny(send, Task.Delay(10000)));
        Assert.Equal("DONE", (await send).Data);
        await pipette;
        listener.Stop();
    }

    [Fact]
    public void ParserFindsTheFrameAndRejectsBrokenReplies()
    {
        // The leading 0xFF byte before the slash is skipped. The address comes from the digit
        // after the slash, and the data from between the status character and ETX.
        var reply = PipetteDtResponseParser.Parse("\xff/3`TIP_PRESENT\x03\r\n");
        Assert.Equal((3, false, PipetteErrorCode.NoError, "TIP_PRESENT"), (reply.Address, reply.IsBusy, reply.ErrorCode, reply.Data));
        Assert.Equal(PipetteErrorCode.OverPressure, PipetteDtResponseParser.Parse("/0E\x03\r\n").ErrorCode);
        // A missing ETX, an unknown status character and a non-digit address each throw
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => PipetteDtResponseParser.Parse("/0`123\r\n"));
        Assert.Throws<InvalidDataException>(() => PipetteDtResponseParser.Parse("/0Z\x03\r\n"));
        Assert.Throws<InvalidDataException>(() => PipetteDtResponseParser.Parse("/x`\x03\r\n"));
    }
}
