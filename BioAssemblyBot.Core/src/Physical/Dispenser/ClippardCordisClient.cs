using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using JetBrains.Annotations;

using log4net;

namespace BioAssemblyBot.Core.Physical.Dispenser
{
    /// <summary>
    /// Provides a client for interacting with the Clippard Cordis pressure regulator via its TCP/IP socket interface.
    /// </summary>
    public sealed class ClippardCordisClient
    {
        /// <summary>
        /// The host name or IP address upon which the command socket is exposed.
        /// </summary>
        private readonly String host;

        /// <summary>
        /// The TCP port number on which the command socket is exposed.
        /// </summary>
        private readonly Int32 port;

        /// <summary>
        /// The command socket receive timeout, in milliseconds.
        /// </summary>
        private readonly Int32 receiveTimeoutMs;

        /// <summary>
        /// The command socket send timeout, in milliseconds.
        /// </summary>
        private readonly Int32 sendTimeoutMs;

        /// <summary>
        /// The wrapped TCP socket client used to communicate with the pressure regulator device.
        /// </summary>
        private TcpClient client;

        /// <summary>
        /// The stream that can be used to write requests to, and read responses from, the underlying socket client.
        /// </summary>
        private NetworkStream stream;

        /// <summary>
        /// The logging instance to which to log socket client events.
        /// </summary>
        private readonly ILog log = LogManager.GetLogger(typeof(ClippardCordisClient));

        /// <summary>
        /// The sephamore guarding reentrancy when sending commands to the device.
        /// </summary>
        private readonly SemaphoreSlim commandLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The command structure to which to encode requests.
        /// </summary>
        private readonly Byte[] buffer = new Byte[256];

        /// <summary>
        /// Creates a new pressure generator client.
        /// </summary>
        /// <param name="serviceHost">             The host name or IP address upon which the command socket is exposed.</param>
        /// <param name="servicePort">             The TCP port number on which the command socket is exposed.</param>
        /// <param name="sendTimeout">             The timeout interval to set for socket send operations.</param>
        /// <param name="receiveTimeout">          The timeout interval to set for socket receive operations.</param>
        /// <exception cref="ArgumentNullException"><paramref name="serviceHost"/> is <see langword="null"/>.</exception>
        /// <exception cref="ArgumentException">    <paramref name="serviceHost"/> is empty or consists only of whitespace.</exception>
        // ReSharper disable once UnusedMember.Global
        public ClippardCordisClient(
            [NotNull] String serviceHost,
            Int32 servicePort,
            TimeSpan sendTimeout,
            TimeSpan receiveTimeout)
        {
            this.host = serviceHost ?? throw new ArgumentNullException(nameof(serviceHost));

            if (String.IsNullOrWhiteSpace(this.host))
            {
                throw new ArgumentException($"{nameof(serviceHost)} value '{serviceHost}' cannot be empty or consist only of whitespace characters.", nameof(serviceHost));
            }

            this.port = servicePort;

            // Port 0 is rejected even though it is numerically a port, since a remote service
            // cannot be reached on it.
            if (servicePort <= 0 || servicePort > 65_535)
            {
                throw new ArgumentException($"{nameof(servicePort)} value '{servicePort}' is invalid; value must be a valid TCP port number.", nameof(servicePort));
            }

            // Timeouts are truncated to whole milliseconds, so anything under 1 ms becomes 0 and
            // is rejected. A value over Int32.MaxValue milliseconds does not fit the cast.
            this.sendTimeoutMs = (Int32)sendTimeout.TotalMilliseconds;

            if (this.sendTimeoutMs <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(sendTimeout), $"{nameof(sendTimeout)} value is too small; value must be greater than 0.");
            }

            this.receiveTimeoutMs = (Int32)receiveTimeout.TotalMilliseconds;

            if (this.receiveTimeoutMs <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(receiveTimeout), $"{nameof(receiveTimeout)} value is too small; value must be greater than 0.");
            }
        }

        /// <summary>
        /// Synchronously queries the model number of the pressure regulator device.
        /// </summary>
        /// <returns>The model number of the pressure regulator device.</returns>
        // ReSharper disable once UnusedMember.Global
        public String QueryModelNumber()
        {
            // Blocking on Result can deadlock if called on a thread with a single-threaded
            // synchronization context, because the awaits inside do not use ConfigureAwait(false).
            // Failures arrive wrapped in an AggregateException. The other synchronous wrappers
            // share both points.
            return this.QueryModelNumberAsync().Result;
        }

        /// <summary>
        /// Asynchronously queries the model number of the pressure regulator device.
        /// </summary>
        /// <param name="cancelToken">Supplies a token that can be used to abort the execution of the method.</param>
        /// <returns>A future providing the model number of the pressure regulator device.</returns>
        // ReSharper disable once UnusedMember.Global
        public async Task<String> QueryModelNumberAsync(CancellationToken cancelToken = default)
        {
            const String queryCmd = "T 1.0 ? 1";

            String queryResp = await this.SendCommandAsync(queryCmd, cancelToken);

            // The model number is everything after the first space in the reply. For a reply "T1
            // ABC" this gives "ABC". The check rejects a reply with no space (IndexOf returns -1,
            // so refPos is 0) and a reply whose first space is its last character.
            Int32 refPos = queryResp.IndexOf(' ') + 1;

            if (refPos <= 0 || refPos >= queryResp.Length)
            {
                throw new IOException($"Could not parse the value '{queryResp}' received from device '{this.host}:{this.port}' into a valid model number string.");
            }

            return queryResp.Substring(refPos);
        }

        /// <summary>
        /// Synchronously queries the serial number of the pressure regulator device.
        /// </summary>
        /// <returns>The serial number of the pressure regulator device.</returns>
        // ReSharper disable once UnusedMember.Global
        public String QuerySerialNumber()
        {
            return this.QuerySerialNumberAsync().Result;
        }

        /// <summary>
        /// Asynchronously queries the serial number of the pressure regulator device.
        /// </summary>
        /// <param name="cancelToken">Supplies a token that can be used to abort the execution of the method.</param>
        /// <returns>A future providing the serial number of the pressure regulator device.</returns>
        // ReSharper disable once UnusedMember.Global
        public async Task<String> QuerySerialNumberAsync(CancellationToken cancelToken = default)
        {
            String queryResp = await this.SendCommandAsync("U 1.0 ? 1", cancelToken);

            // Parsed like the model number: the serial number is the text after the first space,
            // and a reply with no space or nothing after it throws IOException.
            Int32 refPos = queryResp.IndexOf(' ') + 1;

            if (refPos <= 0 || refPos >= queryResp.Length)
            {
                throw new IOException($"Could not parse the value '{queryResp}' received from device '{this.host}:{this.port}' into a valid serial number string.");
            }

            return queryResp.Substring(refPos);
        }

        /// <summary>
        /// Synchronously queries the proportional gain of the pressure regulator device.
        /// </summary>
        /// <returns>The proportional gain of the pressure regulator device.</returns>
        // ReSharper disable once UnusedMember.Global
        public Double QueryProportionalGain()
        {
            return this.QueryProportionalGainAsync().Result;
        }

        /// <summary>
        /// Asynchronously queries the proportional gain of the pressure regulator device.
        /// </summary>
        /// <param name="cancelToken">Supplies a token that can be used to abort the execution of the method.</param>
        /// <returns>A future providing the proportional gain of the pressure regulator device.</returns>
        // ReSharper disable once UnusedMember.Global
        public async Task<Double> QueryProportionalGainAsync(CancellationToken cancelToken = default)
        {
            String queryResp = await this.SendCommandAsync("SP1.0 ? 1", cancelToken);

            Int32 refPos = queryResp.IndexOf(' ') + 1;

            // The gain is the text after the first space, parsed with Double.TryParse under the
            // invariant culture, since the device replies with a dot as decimal separator.
            if (refPos <= 0 || refPos >= queryResp.Length || !Double.TryParse(queryResp.Substring(refPos), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out Double value))
            {
                throw new IOException($"Could not parse the value '{queryResp}' received from device '{this.host}:{this.port}' into a valid floating-point number.");
            }

            return value;
        }

        /// <summary>
        /// Synchronously queries the integral gain of the pressure regulator device.
        /// </summary>
        /// <returns>The integral gain of the pressure regulator device.</returns>
        // ReSharper disable once UnusedMember.Global
        public Double QueryIntegralGain()
        {
            return this.QueryIntegralGainAsync().Result;
        }

        /// <summary>
        /// Asynchronously queries the integral gain of the pressure regulator device.
        /// </summary>
        /// <param name="cancelToken">Supplies a token that can be used to abort the execution of the method.</param>
        /// <returns>A future providing the integral gain of the pressure regulator device.</returns>
        // ReSharper disable once UnusedMember.Global
        public async Task<Double> QueryIntegralGainAsync(CancellationToken cancelToken = default)
        {
            String queryResp = await this.SendCommandAsync("SI1.0 ? 1", cancelToken);

            Int32 refPos = queryResp.IndexOf(' ') + 1;

            // Same parsing rule as the proportional gain: the text after the first space must
            // parse as a Double under the invariant culture.
            if (refPos <= 0 || refPos >= queryResp.Length || !Double.TryParse(queryResp.Substring(refPos), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out Double value))
            {
                throw new IOException($"Could not parse the value '{queryResp}' received from device '{this.host}:{this.port}' into a valid floating-point number.");
            }

            return value;
        }

        /// <summary>
        /// Synchronously queries the pressure delivered at the pressure regulator device's output.
        /// </summary>
        /// <returns>The current pressure delivered at the pressure regulator device's output.</returns>
        // ReSharper disable once UnusedMember.Global
        public Double QueryOutputSignal()
        {
            return this.QueryOutputSignalAsync().Result;
        }

        /// <summary>
        /// Asynchronously queries the pressure delivered at the pressure regulator device's output.
        /// </summary>
        /// <param name="cancelToken">Supplies a token that can be used to abort the execution of the method.</param>
        /// <returns>A future providing the current pressure delivered at the pressure regulator device's output.</returns>
        // ReSharper disable once UnusedMember.Global
        public async Task<Double> QueryOutputSignalAsync(CancellationToken cancelToken = default)
        {
            String queryResp = await this.SendCommandAsync("OS 1.0 ? 1", cancelToken);

            Int32 refPos = queryResp.IndexOf(' ') + 1;

            // Same parsing rule as the gains: the text after the first space must parse as a
            // Double under the invariant culture.
            if (refPos <= 0 || refPos >= queryResp.Length || !Double.TryParse(queryResp.Substring(refPos), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out Double value))
            {
                throw new IOException($"Could not parse the value '{queryResp}' received from device '{this.host}:{this.port}' into a valid floating-point number.");
            }

            return value;
        }

        /// <summary>
        /// Synchronously sets the requested output pressure of the pressure regulator device.
        /// </summary>
        /// <param name="percentOfFullScale">The requested output pressure, specified as a percentage of full scale.</param>
        /// <returns>The actual value returned from the pressure gauge attached to the pressure regulator's output.</returns>
        // ReSharper disable once UnusedMember.Global
        public Double SetPressure(Double percentOfFullScale)
        {
            return this.SetPressureAsync(percentOfFullScale).Result;
        }

        /// <summary>
        /// Asynchronously sets the requested output pressure of the pressure regulator device.
        /// </summary>
        /// <param name="percentOfFullScale">The requested output pressure, specified as a percentage of full scale.</param>
        /// <param name="cancelToken">                          Supplies a token that can be used to abort the execution of
        ///                              the method.</param>
        /// <returns>A future providing the
        /// actual value
        /// returned from
        /// the pressure
        /// gauge attached
        /// to the pressure
        /// regulator's output.
        /// </returns>
        // ReSharper disable once UnusedMember.Global
        public async Task<Double> SetPressureAsync(Double percentOfFullScale, CancellationToken cancelToken = default)
        {
            // Only values from 0 to 100 inclusive are accepted. NaN fails both comparisons, so it
            // passes this check and is sent to the device.
            if (percentOfFullScale < 0 || percentOfFullScale > 100)
            {
                throw new ArgumentOutOfRangeException(nameof(percentOfFullScale), $"The value {percentOfFullScale} for device '{this.host}:{this.port}' is invalid: Percent of full tank cannot be outside the range [0, 100].");
            }

            // The value is formatted under the invariant culture, so 12.5 is always sent as
            // "12.5".
            String queryResp = await this.SendCommandAsync($"PS 1.0 = {percentOfFullScale.ToString(CultureInfo.InvariantCulture)}", cancelToken);

            Int32 refPos = queryResp.IndexOf(' ') + 1;

            if (refPos <= 0 || refPos >= queryResp.Length)
            {
                throw new IOException($"Could not parse the value '{queryResp}' received from device '{this.host}:{this.port}' into a valid pressure value.");
            }

            if (!Double.TryParse(queryResp.Substring(refPos), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out Double value))
            {
                throw new IOException($"Could not parse the value '{queryResp}' received from device '{this.host}:{this.port}' into a valid pressure value.");
            }

            return value;
        }

        /// <summary>
        /// Asynchronously issues a command to the pressure regulator device and returns the response issued.
        /// </summary>
        /// <param name="commandText">The text of the command to issue to the pressure regulator device.</param>
        /// <param name="cancelToken">Supplies a token that can be used to abort the execution of the method.</param>
        /// <returns>
        /// A future providing the pressure regulator device's response.
        /// </returns>
        /// <exception cref="TimeoutException">
        /// Either a timeout occurred while establishing the connection pressure generator device or
        /// while waiting to send or receive information via the underlying socket.
        /// </exception>
        /// <exception cref="IOException">
        /// Either not all bytes of the supplied command could be immediately written to the stream or
        /// the pressure regulator device closed the connection while processing the command.
        /// </exception>
        /// <exception cref="Exception">
        /// An otherwise unanticipated error occurred.
        /// </exception>
        [ItemNotNull]
        private async Task<String> SendCommandAsync([CanBeNull] String commandText, CancellationToken cancelToken)
        {
            {
                // Wait for the lock for at most one send plus one receive timeout, because that is
                // roughly how long one command can hold it once connected. A cancelled token
                // raises OperationCanceledException here, before the try block, so Release in
                // finally never runs for a lock that was not taken.
                Boolean semaphoreEntered = await this.commandLock.WaitAsync(this.sendTimeoutMs + this.receiveTimeoutMs, cancelToken);

                if (!semaphoreEntered)
                {
                    throw new TimeoutException($"Timed out waiting to send command to device '{this.host}:{this.port}' -- operation timed out.");
                }
            }

            // On any failure the stream and client are disposed and set to null, so the next
            // command reconnects from scratch. A timed-out or half-read exchange would otherwise
            // leave stale reply bytes on the socket, and the next command would read them as its
            // own reply.
            try
            {
                // Lazy connect on first call
                if (this.client == null)
                {
                    this.client = new TcpClient
                    {
                        SendTimeout = this.sendTimeoutMs,
                        ReceiveTimeout = this.receiveTimeoutMs
                    };

                    this.log.Info($"Connecting to device '{this.host}:{this.port}'.");

                    // Connecting has its own timeout, taken from the receive timeout. ConnectAsync
                    // gets no token, so the attempt may go on after the timeout fires. The client
                    // is still disposed in the catch block, which ends that attempt.
                    Task timeoutSignal = Task.Delay(TimeSpan.FromMilliseconds(this.receiveTimeoutMs), cancelToken);
                    Task connectSignal = this.client.ConnectAsync(this.host, this.port);

                    Task resultTask = await Task.WhenAny(timeoutSignal, connectSignal);

                    // If the token is cancelled, the delay task finishes as cancelled and wins
                    // WhenAny. That case is reported as a TimeoutException, not an
                    // OperationCanceledException. The send and receive waits below behave the same
                    // way.
                    if (ReferenceEquals(resultTask, timeoutSignal))
                    {
                        throw new TimeoutException($"Timed out sending command to device '{this.host}:{this.port}' -- connection attempt timed out.");
                    }

                    // Rethrow exception
                    if (connectSignal.IsFaulted)
                    {
                        // The inner exception is rethrown so callers see the SocketException or
                        // IOException itself, not an AggregateException. Rethrowing it this way
                        // resets its stack trace.
                        Exception connectSignaledException = connectSignal.Exception?.InnerException;

                        if (connectSignaledException != null)
                        {
                            throw connectSignaledException;
                        }

                        throw new IOException($"Could not connect to device '{this.host}:{this.port}'.");
                    }

                    this.log.Info($"Connected to '{this.host}:{this.port}'.");

                    this.stream = this.client.GetStream();
                    this.stream.WriteTimeout = this.sendTimeoutMs;
                    this.stream.ReadTimeout = this.receiveTimeoutMs;
                }

                {
                    // The command is encoded as ASCII into the shared 256-byte buffer and ended
                    // with a carriage return (0x0D). A command longer than 255 characters has no
                    // room for that terminator. It fails here, and the connection is then torn
                    // down. Reusing the buffer relies on commandLock letting only one command run
                    // at a time.
                    Int32 commandBytesTotal = Encoding.ASCII.GetBytes(commandText, 0, commandText.Length, this.buffer, 0);
                    this.buffer[commandBytesTotal] = 0x0D;

                    Task sendTimeout = Task.Delay(TimeSpan.FromMilliseconds(this.sendTimeoutMs), cancelToken);
                    // ContinueWith hands the write task to FlushStreamAsync, so a faulted write
                    // resurfaces as a fault of the flush. sendTask completes with the continuation
                    // itself, a Task<Task>, not with the flush. The IsFaulted check below
                    // therefore covers faults raised inside the continuation, but it does not wait
                    // for the flush to finish.
                    Task sendTask = this.stream.WriteAsync(this.buffer, 0, commandBytesTotal + 1, cancelToken)
                                        .ContinueWith(this.FlushStreamAsync);

                    Task resultTask = await Task.WhenAny(sendTimeout, sendTask);

                    if (ReferenceEquals(resultTask, sendTimeout))
                    {
                        throw new TimeoutException($"Timed out sending command to device '{this.host}:{this.port}' -- send operation timed out.");
                    }

                    if (sendTask.IsFaulted)
                    {
                        Exception sendTaskException = sendTask.Exception?.InnerException;

                        if (sendTaskException != null)
                        {
                            throw sendTaskException;
                        }

                        throw new IOException($"Could not send command to device '{this.host}:{this.port}'.");
                    }
                }

                // The reply is read into the same buffer the command used, starting at offset 0,
                // and the command bytes are overwritten. Each read appends after the bytes already
                // received. The reply is complete at the first 0x0D.
                Int32 totalBytesReceived = 0;
                while (true)
                {
                    Task receiveTimeout = Task.Delay(TimeSpan.FromMilliseconds(this.receiveTimeoutMs), cancelToken);
                    // Once 256 bytes have arrived with no carriage return, the count passed to
                    // ReadAsync becomes 0. A read of zero bytes returns 0, which is then reported
                    // as the device closing the connection.
                    Task<Int32> receiveTask = this
                                             .stream
                                             .ReadAsync(this.buffer, totalBytesReceived, this.buffer.Length - totalBytesReceived, cancelToken);

                    Task resultTask = await Task.WhenAny(receiveTimeout, receiveTask);

                    if (ReferenceEquals(resultTask, receiveTimeout))
                    {
                        throw new TimeoutException($"Timed out receiving response from device '{this.host}:{this.port}'.");
                    }

                    if (receiveTask.IsFaulted)
                    {
                        Exception receiveTaskException = receiveTask.Exception?.InnerException;

                        if (receiveTaskException != null)
                        {
                            throw receiveTaskException;
                        }

                        throw new IOException($"Could not receive response from device '{this.host}:{this.port}'.");
                    }

                    Int32 receivedBytesCount = receiveTask.Result;

                    // A zero-byte read means the peer closed its side of the connection. Without
                    // this check the loop would keep reading a closed stream until the receive
                    // timeout ran out.
                    if (receivedBytesCount <= 0)
                    {
                        throw new IOException($"Device '{this.host}:{this.port}' terminated the connection.");
                    }

                    // Only the bytes from this read are scanned, because earlier bytes were
                    // already checked. The returned text stops before the carriage return. Any
                    // bytes after it in the same read are thrown away, not kept for the next
                    // command.
                    for (Int32 byteNum = totalBytesReceived; byteNum < totalBytesReceived + receivedBytesCount; byteNum++)
                    {
                        if (this.buffer[byteNum] == 0x0D)
                        {
                            return Encoding.ASCII.GetString(this.buffer, 0, byteNum);
                        }
                    }

                    totalBytesReceived += receivedBytesCount;
                }
            }
            catch (Exception e)
            {
                this.log.Error($"Failed to perform request {commandText} on device {this.host}:{this.port}: {e.Message}", e);

                // Both objects are disposed and set to null together, because the lazy-connect
                // check tests client alone. A leftover stream from a dead client would be reused
                // otherwise.
                this.stream?.Dispose();
                this.stream = null;
                this.client?.Dispose();
                this.client = null;

                throw;
            }
            finally
            {
                // This release only runs once the lock was actually taken, because the wait and
                // its timeout throw sit outside the try block.
                this.commandLock.Release();
            }
        }

        /// <summary>
        /// Asynchronously flushes the stream distributed to the pressure regulator device.
        /// </summary>
        /// <param name="t">The existing task to extend.</param>
        /// <returns>
        /// A future which flushes the stream distributed to the pressure regulator device once
        /// <paramref name="t"/> resolves.
        /// </returns>
        /// <exception cref="Exception"><paramref name="t"/> faulted.</exception>
        private async Task FlushStreamAsync([NotNull] Task t)
        {
            if (t.IsFaulted)
            {
                // Throwing the AggregateException makes the continuation fault, so the sender's
                // IsFaulted check sees the write failure and takes its inner exception. A
                // cancelled write is not faulted, so a flush is still attempted after it.
                throw t.Exception;
            }

            await this.stream.FlushAsync();
        }
    }
}
