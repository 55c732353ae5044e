/*
 * Sends ASCII commands over TCP to a pipette on localhost at the given port and returns each reply
 * parsed by PipetteDtResponseParser. RetrySendCommandAsync wraps SendCommandAsync. On an I/O,
 * socket or timeout failure it disposes and nulls the shared _pipetteClient, so the next attempt
 * finds no stream and reconnects through ConnectToPipetteAsync. Each send first drains leftover
 * incoming bytes, then writes the command followed by a carriage return. It then reads until the
 * first newline and parses the text up to that point. All calls read and replace the one
 * connection field.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace BioAssemblyBot.Tools.Pipette
{
    public sealed class TriContinentPipetteTcpClient
    {
        private readonly Int32 _sendCommandRetryMaxCount;
        private readonly TimeSpan _sendCommandRetryInterval;
        private readonly TimeSpan _toolConnectTimeout;
        private readonly TimeSpan _toolReadTimeout;
        private readonly ILog _log = LogManager.GetLogger(typeof(TriContinentPipetteTcpClient));
        /// <summary>
        /// Null before the first send and after any failed attempt; SendCommandAsync treats null as
        /// the cue to connect.
        /// </summary>
        private TcpClient _pipetteClient;
        private readonly Int32 _tcpListenPort;

        public TriContinentPipetteTcpClient(Int32 tcpListenPort)
        {
            _tcpListenPort = tcpListenPort;
            // A command that keeps failing is tried 5 times with 4 one-second pauses between
            // tries. Each try can also spend up to 5 s per read or 30 s on connecting.
            _sendCommandRetryMaxCount = 5;
            _sendCommandRetryInterval = TimeSpan.FromMilliseconds(1000D);
            _toolReadTimeout = TimeSpan.FromMilliseconds(5000D);
            _toolConnectTimeout = TimeSpan.FromMilliseconds(30000D);
        }

        /// <summary>
        /// Only IOException, SocketException and TimeoutException are retried. Parse errors such as
        /// InvalidDataException, and other exceptions, propagate from the first attempt. A
        /// cancelled token ends the pending read delay, so SendCommandAsync reports it as a
        /// TimeoutException. It is then retried and surfaces at the next cancellation check, or as
        /// the final Exception if that was the last attempt.
        /// </summary>
        public async Task<PipetteResponse> RetrySendCommandAsync(String command, CancellationToken cancelToken = default)
        {
            var attemptCount = 0;

            while (attemptCount < _sendCommandRetryMaxCount)
            {
                // Checked before every attempt. The pause between attempts does not observe the
                // token.
                cancelToken.ThrowIfCancellationRequested();

                try
                {
                    return await SendCommandAsync(command, cancelToken);
                }
                catch (IOException exception)
                {
                    attemptCount += 1;
                    _log.Error(
                        $"I/O error while sending pipette command '{command}' "
                        + $"(attempt {attemptCount} of {_sendCommandRetryMaxCount}): {exception.Message}", exception);

                    // Dropping the connection makes the next attempt reconnect. All three catch
                    // blocks do the same and differ only in the log message.
                    if (_pipetteClient != null)
                    {
                        _pipetteClient.Dispose();
                    }

                    _pipetteClient = null;
                    _log.Info("Disconnected from pipette tool.");

                    // No pause is taken after the last failed attempt.
                    if (attemptCount < _sendCommandRetryMaxCount)
                    {
                        await Task.Delay(_sendCommandRetryInterval);
                    }
                }
                catch (SocketException exception)
                {
                    attemptCount += 1;
                    _log.Error(
                        $"Socket error while sending pipette command '{command}' "
                        + $"(attempt {attemptCount} of {_sendCommandRetryMaxCount}): {exception.Message}", exception);

                    if (_pipetteClient != null)
                    {
                        _pipetteClient.Dispose();
                    }

                    _pipetteClient = null;
                    _log.Info("Disconnected from pipette tool.");

                    if (attemptCount < _sendCommandRetryMaxCount)
                    {
                        await Task.Delay(_sendCommandRetryInterval);
                    }
                }
                catch (TimeoutException exception)
                {
                    attemptCount += 1;
                    _log.Error(
                        $"Timed out awaiting response after sending pipette command "
                        + $"(attempt {attemptCount} of {_sendCommandRetryMaxCount}): {command}", exception);

                    if (_pipetteClient != null)
                    {
                        _pipetteClient.Dispose();
                    }

                    _pipetteClient = null;
                    _log.Info("Disconnected from pipette tool.");

                    if (attemptCount < _sendCommandRetryMaxCount)
                    {
                        await Task.Delay(_sendCommandRetryInterval);
                    }
                }
            }

            // Reached only when every attempt failed with one of the three caught exception types.
            throw new Exception($"Failed to send pipette command after {_sendCommandRetryMaxCount} "
                                + $"attempts: {command}");
        }

        public async Task<PipetteResponse> SendCommandAsync(String command, CancellationToken cancelToken = default)
        {
            // This one 1024-byte buffer is used first for draining stale bytes and then for the
            // reply.
            var responseBuffer = new Byte[1024];
            var totalBytesRead = 0;
            NetworkStream pipetteStream = null;

            try
            {
                // GetStream throws on a client that is not connected or was disposed. That case is
                // logged and treated like a missing client, so a new connection is made below.
                pipetteStream = _pipetteClient?.GetStream();
            }
            catch (Exception ex)
            {
                _log.Error("(SendCommandAsync) Failed to get network stream from pipette client: " + ex.Message, ex);
            }

            if (pipetteStream == null)
            {
                pipetteStream = await this.ConnectToPipetteAsync(cancelToken);
            }

            Task<Int32> readTask;

            // Bytes waiting before the command are drained so they are not read as this command's
            // reply.
            if (pipetteStream.DataAvailable)
            {
                _log.Warn("There is data available on the pipette stream before sending a command, reading...");
                // Drain any data currently available before sending our new command
                while (pipetteStream.DataAvailable)
                {
                    try
                    {
                        readTask = pipetteStream.ReadAsync(responseBuffer, totalBytesRead, responseBuffer.Length - totalBytesRead);
                        Task timeoutTask = Task.Delay(_toolReadTimeout, cancelToken);

                        if (await Task.WhenAny(readTask, timeoutTask) != readTask)
                        {
                            throw new TimeoutException("Timed out while awaiting read from pipette tool (awaiting unexpected data).");
                        }

                        Int32 bytesRead = readTask.Result;

                        if (bytesRead == 0)
                        {
                            throw new IOException("Zero-length read from pipette reading unexpected data (connection likely dropped).");
                        }

                        // The buffer fills from the front, and each read asks only for the space
                        // still free.
                        totalBytesRead += bytesRead;

                        // A full buffer is logged and emptied, so leftovers longer than it are drained too.
                        if (totalBytesRead == responseBuffer.Length)
                        {
                            _log.Warn("Unexpected data: " + Encoding.ASCII.GetString(responseBuffer));
                            totalBytesRead = 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures while draining are logged and swallowed; draining goes on while
                        // DataAvailable stays true, and the command is still sent.
                        _log.Error("Before sending pipette command, failed while reading unexpected data with error: " + ex.Message, ex);
                    }

                    // Small async delay to allow buffer to fill
                    await Task.Delay(1);
                }

                // Logs the partial buffer left over after draining; full buffers were logged
                // above.
                if (totalBytesRead > 0)
                {
                    var unexpectedData = Encoding.ASCII.GetString(responseBuffer, 0, totalBytesRead);
                    _log.Warn("Unexpected data: " + unexpectedData);
                }

                // Clear buffer before sending command
                for (var i = 0; i < 1024; i++)
                {
                    responseBuffer[i] = 0;
                }
                // Reset so the reply is read into the buffer from index 0.
                totalBytesRead = 0;
            }

            // One extra byte holds the carriage return that ends the command, so a 4-character
            // command becomes 5 bytes.
            var commandBuffer = new Byte[command.Length + 1];
            Encoding.ASCII.GetBytes(command, 0, command.Length, commandBuffer, 0);
            commandBuffer[command.Length] = (Byte)'\r';

            await pipetteStream.WriteAsync(commandBuffer, 0, commandBuffer.Length);
            await pipetteStream.FlushAsync();
            _log.Debug(">>> Pipette: " + command);

            while (true)
            {
                // Once 1024 bytes have arrived with no newline, the requested count is zero. The
                // read then returns 0, and the zero-length check below throws IOException.
                readTask = pipetteStream.ReadAsync(responseBuffer, totalBytesRead, responseBuffer.Length - totalBytesRead);
                Task timeoutTask = Task.Delay(_toolReadTimeout, cancelToken);

                // The 5-second limit restarts for each read, so a reply that arrives in many slow
                // chunks can take longer in total.
                if (await Task.WhenAny(readTask, timeoutTask) != readTask)
                {
                    throw new TimeoutException("Timed out while awaiting read from pipette tool (awaiting send command response).");
                }

                var bytesRead = readTask.Result;

                if (bytesRead == 0)
                {
                    throw new IOException("Zero-length read from pipette (connection likely dropped).");
                }

                // Only the bytes from this read are scanned, since earlier ones held no newline.
                // If "/0`" arrives and then "12\x03\n", the scan starts at 3, finds '\n' at 6 and
                // decodes 7 bytes. Any bytes after that newline are discarded.
                for (var i = totalBytesRead; i < totalBytesRead + bytesRead; i++)
                {
                    if (responseBuffer[i] != (Byte)'\n') { continue; }

                    var rawReply = Encoding.ASCII.GetString(responseBuffer, 0, i+1);
                    _log.Debug("<<< Pipette: " + rawReply);
                    return PipetteDtResponseParser.Parse(rawReply);
                }

                totalBytesRead += bytesRead;
            }
        }

        /// <summary>
        /// Disposes any existing client and always creates a new one, which then becomes the shared
        /// _pipetteClient.
        /// </summary>
        private async Task<NetworkStream> ConnectToPipetteAsync(CancellationToken cancelToken = default)
        {
            _log.Info("Connecting to pipette...");

            if (_pipetteClient != null)
            {
                _pipetteClient.Dispose();
            }

            _pipetteClient = new TcpClient();
            Task timeoutTask = Task.Delay(_toolConnectTimeout, cancelToken);
            Task connectTask = _pipetteClient.ConnectAsync("localhost", _tcpListenPort);

            // On timeout the half-open client stays in _pipetteClient until the retry handler
            // disposes it. A cancelled token also ends the delay and is reported as a timeout.
            if (await Task.WhenAny(connectTask, timeoutTask) != connectTask)
            {
                throw new TimeoutException("Timed out while connecting to pipette tool.");
            }

            // Awaiting the finished task rethrows a failed connect, such as a refused connection
            // as SocketException, which the retry loop catches.
            await connectTask;
            return _pipetteClient.GetStream();
        }
    }
}
