/*
 * Drives one or more AllMotion EZStepper controllers over a single TCP connection. Each ASCII
 * command is framed with STX, a device address byte, a sequence byte, ETX and a checksum, and the
 * framed reply is parsed. Most public operations build command text with Commands, send it through
 * WriteCommand, and decode the reply left in the shared receive buffer with ResponseParser. The
 * socket and that buffer are shared, so each operation takes a one-slot semaphore and holds it
 * until parsing is done; WaitForReadyResponseUnsafe and ReadResponse take no lock and run inside
 * callers that already hold it. ConfigureDevice terminates any running command until the device is
 * ready, then applies per-axis settings from configuration in a fixed order.
 */
using Calbetor.Hardware.MotorController.Devices.AllMotion.Configuration;
using Calbetor.Hardware.MotorController.Devices.AllMotion.Responses;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Calbetor.Hardware.MotorController.Devices.AllMotion;

/// <summary>
/// One instance reaches every configured device through one Host:Port connection. The address byte
/// in each frame selects the device, and _ioLock serializes exchanges so concurrent callers wait
/// rather than interleave frames on the socket.
/// </summary>
public sealed class EzStepperController

{

    // oem: all motion protocol formats:
    // http://www.allmotion.com/download/hard/hard_oemprot_ex.pdf
    // ezstepper
    // http://www.allmotion.com/download/storage/ezstepper-manual.pdf
    // examples
    // http://www.allmotion.com/download/hard/hard_oemexample_ex.pdf
    // http://www.allmotion.com/download/hard/hard_programmingexampes_ex.pdf
    // http://www.allmotion.com/download/hard/hard_exampleencoderinverter_ex.pdf
    // http://www.allmotion.com/download/soft/soft_exampleencoderinverter_v14.pdf
    // http://www.allmotion.com/download/hard/hard_exampleinverter-rs422-barrierstrip_ex.pdf

    private const int OemProtocolFieldsLength = 5; // [STX][Device Address][Sequence Number][ETX][Checksum]
    private const byte StartOfTextControlCharacter = 0x02; // STX = start of text (see https://en.wikipedia.org/wiki/Control_character)
    private const byte EndOfTextControlCharacter = 0x03; // ETX = end of text (see https://en.wikipedia.org/wiki/Control_character)
    /// <summary>
    /// Placed in the third byte of every outgoing frame; incoming replies are not checked against
    /// it.
    /// </summary>
    private const byte DefaultCommandSequenceNumber = 0x31; // 1 (set TCP to ON)

    /// <summary>
    /// Created by WriteCommand on first use or after Connected turns false. It is disposed and
    /// cleared after a timeout, socket or I/O failure, so the next attempt opens a new connection.
    /// </summary>
    private TcpClient? _client;

    private readonly ILogger<EzStepperController> _logger;
    private readonly EzStepperOptions _options;
    /// <summary>
    /// Initial and maximum count of 1 makes this a non-reentrant mutex. A method that holds it and
    /// then calls another locking method of this class waits for CommunicationTimeout and gets a
    /// TimeoutException, so helpers called from inside a locked method take no lock.
    /// </summary>
    private readonly SemaphoreSlim _ioLock = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Holds the latest reply frame. ReadResponse zeroes it before each read, and WriteCommand also
    /// drains stale socket bytes into it, so its contents are meaningful only between a
    /// WriteCommand return and the next command. A reply longer than 512 bytes without a complete
    /// frame ends in a buffer-exhausted IOException.
    /// </summary>
    private readonly byte[] _receiveBuffer = new byte[512];

    /// <summary>
    /// Only the options object obtained from Value here is used afterward; a null logger or null
    /// options wrapper fails construction at once.
    /// </summary>
    public EzStepperController(ILogger<EzStepperController> logger, IOptions<EzStepperOptions> options)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>
    /// Returns the shared array itself, not a copy. A caller reading it outside the lock may see
    /// bytes from a later exchange, or the zeroes written when the next read starts.
    /// </summary>
    public byte[] ReceiveBuffer => _receiveBuffer;

    /// <summary>
    /// Throws ArgumentException when no configured device has this address. Device errors surface
    /// as InvalidOperationException or IOException, and axes after the first failure are left
    /// unconfigured.
    /// </summary>
    public async Task ConfigureDevice(int address, CancellationToken cancelToken = default(CancellationToken))
    {
        _logger.LogInformation("Configuring motor controller with address: {address}", address);
        var configStopwatch = new System.Diagnostics.Stopwatch();
        configStopwatch.Start();

        // Only the first device entry with this address is used.
        var deviceOptions = _options.Devices?.FirstOrDefault(d => d.Address == address) ??
                            throw new ArgumentException($"Device with address {address} not configured.", nameof(address));

        // query the device, restore any 'unknown' state so we can configure it
        bool isBusy = true; // assume true so we always try terminate one time if device isn't actually busy yet
        // Counts only terminate replies that still report busy. With a limit of 3, the third busy
        // reply inside the loop throws, after four terminate commands in all, counting the one
        // sent before the loop.
        var terminateAttempts = 0;
        // The reply to this first terminate is ignored. The loop always runs at least once because
        // isBusy starts true, so readiness is judged only from a terminate sent after the wait.
        await TerminateCommand(address, cancelToken);
        Response response;
        // A canceled token ends the loop without error; if cancellation happens during the delay,
        // Task.Delay throws OperationCanceledException instead.
        while (isBusy && !cancelToken.IsCancellationRequested)
        {
            // WaitDurationAfterTerminate is taken as milliseconds, unlike CommunicationTimeout and
            // ReconnectionDelay, which are converted from seconds elsewhere.
            await Task.Delay(TimeSpan.FromMilliseconds(_options.WaitDurationAfterTerminate),
                cancelToken); // recommended duration to wait after sending terminate command
            response = await TerminateCommand(address, cancelToken);
            if (response.Status.IsError)
                throw new InvalidOperationException(
                    $"Failed to terminate command on device {address}: {response.Status.Error}");

            // Any reply that is neither an error nor ready counts as busy.
            isBusy = !response.Status.IsReadyForCommand;
            if (isBusy && ++terminateAttempts >= _options.TerminateWhenBusyMaxAttempts)
                throw new InvalidOperationException($"Cannot configure device {address}: " +
                                                    $"failed to restore ready state via 'terminate' command after {terminateAttempts} attempts " +
                                                    $"({nameof(_options.TerminateWhenBusyMaxAttempts)}: {_options.TerminateWhenBusyMaxAttempts}).");
        }

        // Clears every output before axis setup. The first argument is the device's axis count,
        // passed through to Commands.WriteSetDigitalOutputs; values for all four axes are supplied
        // even when the device has fewer.
        response = await SetDigitalOutputs(deviceOptions.AxisCount, address,
            new DigitalOutputs {AxisOne = AxisDigitalOutputs.Off, AxisTwo = AxisDigitalOutputs.Off, AxisThree = AxisDigitalOutputs.Off, AxisFour = AxisDigitalOutputs.Off}, cancelToken);
        if (response.Status.IsError)
            throw new InvalidOperationException($"Failed to clear digital outputs from device {address}");

        // configure the motor controller, see section 4.1, "Example Inquiry-Response Sequence During Initialization", pdf page 16
        for (var i = 0; i < deviceOptions.AxisCount && !cancelToken.IsCancellationRequested; i++)
        {
            // deviceOptions is indexed from zero while the device numbers axes from one, hence i +
            // 1 in every call below. A disabled axis receives none of the settings that follow.
            if (!deviceOptions[i].IsEnabled)
            {
                _logger.LogInformation("Skipping address {address}, axis {axisNum}; it is disabled in configuration.", address,
                    i + 1);
                continue;
            }

            _logger.LogInformation($"Configuring address {address}, axis {i + 1}...");

            // attempt to set direction even if configured postion is DirectionOfRotation.Unknown as it appears the
            // device is in a state where it always appears in motion
            // thus, it is critical that the device is configured in some way to pass the checks to issue commands requesting it to move
            response = await SetDirectionOfRotation(address, i + 1, deviceOptions[i].DirectionOfRotation, cancelToken);
            // Each setter has already waited for ready or returned an error, so checking after
            // each step stops configuration at the first setting the device rejects. Earlier
            // settings stay applied.
            if (response.Status.IsError)
                throw new IOException($"Failed to set direction of rotation ({deviceOptions[i].DirectionOfRotation}), " +
                                      $"address {address}, axis {i + 1}: {response.Status.Error}");

            response = await SetMicrostepResolution(address, i + 1, deviceOptions[i].MicrostepResolution, cancelToken);
            if (response.Status.IsError)
                throw new IOException($"Failed to set microstep resolution ({deviceOptions[i].MicrostepResolution}), " +
                                      $"address {address}, axis {i + 1}: {response.Status.Error}");

            response = await SetLimitPolarity(address, i + 1, deviceOptions[i].LimitPolarity, cancelToken);
            if (response.Status.IsError)
                throw new IOException($"Failed to set limit polarity ({deviceOptions[i].LimitPolarity}), " +
                                      $"address {address}, axis {i + 1}: {response.Status.Error}");

            // IsRangeLimited true maps to LimitMode.LimitSensors and false to LimitMode.Unlimited.
            // This setter is the only one that pauses 25 ms after its reply.
            response = await SetLimitEnablement(address, i + 1, deviceOptions[i].IsRangeLimited ? LimitMode.LimitSensors : LimitMode.Unlimited,
                cancelToken);
            if (response.Status.IsError)
                throw new IOException($"Failed to set limit enablement ({deviceOptions[i].IsRangeLimited}), " +
                                      $"address {address}, axis {i + 1}: {response.Status.Error}");

            // Inputs are numbered 1 and 2 here; the axis number selects which axis's input
            // receives the threshold.
            response = await SetInputAdcThreshold(address, i + 1, 1, deviceOptions[i].Input1AdcThreshold, cancelToken);
            if (response.Status.IsError)
                throw new IOException($"Failed to set input 1 ADC threshold ({deviceOptions[i].Input1AdcThreshold}), " +
                                      $"address {address}, axis {i + 1}: {response.Status.Error}");

            response = await SetInputAdcThreshold(address, i + 1, 2, deviceOptions[i].Input2AdcThreshold, cancelToken);
            if (response.Status.IsError)
                throw new IOException($"Failed to set input 2 ADC threshold ({deviceOptions[i].Input2AdcThreshold}), " +
                                      $"address {address}, axis {i + 1}: {response.Status.Error}");

            // only required if an encoder is being used
            if (deviceOptions[i].HasEncoder)
            {
                // The ratio is fixed at 1000 for every encoder axis rather than read from
                // configuration.
                response = await SetEncoderRatio(address, i + 1, 1000, cancelToken);
                if (response.Status.IsError)
                    throw new IOException(
                        $"Failed to set encoder ratio (1000), address {address}, axis {i + 1}: {response.Status.Error}");
            }

            // Hold and move currents are passed as configured, as percentages of the device
            // maximum per the setter parameter names.
            response = await SetHoldCurrent(address, i + 1, deviceOptions[i].HoldCurrent, cancelToken);
            if (response.Status.IsError)
                throw new IOException(
                    $"Failed to set hold current ({deviceOptions[i].HoldCurrent}), address {address}, axis {i + 1}: {response.Status.Error}");

            response = await SetMoveCurrent(address, i + 1, deviceOptions[i].MoveCurrent, cancelToken);
            if (response.Status.IsError)
                throw new IOException(
                    $"Failed to set move current ({deviceOptions[i].MoveCurrent}), address {address}, axis {i + 1}: {response.Status.Error}");

            // do acceleration and velocity last. velocity command checks for previously configured acceleration
            response = await SetAcceleration(address, i + 1, deviceOptions[i].StartingAcceleration, cancelToken);
            // From here on, acceleration is already on the device; a failed velocity leaves the
            // axis with the new acceleration and its old velocity.
            if (response.Status.IsError)
                throw new IOException(
                    $"Failed to set acceleration ({deviceOptions[i].StartingAcceleration}), address {address}, axis {i + 1}: {response.Status.Error}");

            response = await SetVelocity(address, i + 1, deviceOptions[i].StartingVelocity, cancelToken);
            if (response.Status.IsError)
                throw new IOException(
                    $"Failed to set velocity ({deviceOptions[i].StartingVelocity}), address {address}, axis {i + 1}: {response.Status.Error}");
        }

        // Elapsed time includes every terminate wait and any ready polling done inside the
        // setters.
        configStopwatch.Stop();
        _logger.LogInformation("Configured device with address {address} in {configTime:0.00}s.", address,
            configStopwatch.Elapsed.TotalSeconds);
    }

    /// <summary>
    /// Unlike the other setters, the first parameter comes before address and is handed to Commands
    /// unchanged; ConfigureDevice passes the axis count there.
    /// </summary>
    public async Task<Response> SetDigitalOutputs(int axis, int address, DigitalOutputs outputs,
        CancellationToken cancelToken = default(CancellationToken))
    {
        // The lock wait is bounded by CommunicationTimeout seconds. A false result means another
        // exchange held the lock that long, and the caller gets TimeoutException without anything
        // being sent.
        if (!await _ioLock.WaitAsync(TimeSpan.FromSeconds(_options.CommunicationTimeout), cancelToken))
            throw new TimeoutException("Failed to acquire I/O lock before timeout expired");

        try
        {
            using var commandWriter = new StringWriter();
            // write all 4 axis outputs so their state remains unchanged
            Commands.WriteSetDigitalOutputs(axis, commandWriter, outputs);
            Commands.WriteRun(commandWriter); // execute commands
            // Retry count 0 means one attempt. A lost reply to a state-changing command is not
            // resent; it surfaces as TimeoutException.
            var (maxIndex, length) = await WriteCommand(address, commandWriter.ToString(), 0, cancelToken);
            // Parses the frame that WriteCommand left in _receiveBuffer, at the returned STX index
            // and length.
            var response = ResponseParser.ParseStandardResponse(_receiveBuffer, maxIndex, length);
            // note that "ready" status can come back before the actual command completes, so explicitly wait for
            // ready before we return
            return response.Status.IsReadyForCommand || response.Status.IsError
                ? response
                : await WaitForReadyResponseUnsafe(address, cancelToken);
        }
        finally
        {
            // Released only after any ready polling, so the lock stays held for as long as the
            // device takes to become ready.
            _ioLock.Release();
        }
    }

    /// <summary>
    /// The device lookup happens before taking the lock; an unconfigured address throws
    /// InvalidOperationException from First. Queries pass 4 retries, so a timed-out query is sent
    /// up to five times.
    /// </summary>
    public async Task<DigitalInputsResponse> ReadDigitalInputs(int address, int axis, CancellationToken cancelToken = default(CancellationToken))
    {
        var device = _options.Devices.First(d => d.Address == address);
        if (!await _ioLock.WaitAsync(TimeSpan.FromSeconds(_options.CommunicationTimeout), cancelToken))
            throw new TimeoutException("Failed to acquire I/O lock before timeout expired");

        try
        {
            using var commandWriter = new StringWriter();
            Commands.WriteQueryDigitalInputs(device.AxisCount, commandWriter, axis);
            var (maxIndex, length) = await WriteCommand(address, commandWriter.ToString(), 4, cancelToken);

            return ResponseParser.ParseDigitalInputs(_receiveBuffer, maxIndex, length, axis);
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>
    /// Reads from clientStream into _receiveBuffer until a complete frame with a matching checksum
    /// is present. Returns the STX index and the length from STX through ETX inclusive; the
    /// checksum byte follows that range. Takes no lock, so callers must already hold _ioLock.
    /// </summary>
    public async Task<(int Index, int Length)> ReadResponse(Stream clientStream,
        CancellationToken cancelToken = default(CancellationToken))
    {
        var receivedBytesTotal = 0;
        var bytesRemaining = _receiveBuffer.Length;
        // Zeroing first ensures that no STX or ETX from drained or earlier bytes is matched again.
        for (var i = 0; i < _receiveBuffer.Length; i++) _receiveBuffer[i] = 0x00; // reset buffer

        var startOfTextIndex = -1;
        var endOfTextIndex = -1;
        while (!cancelToken.IsCancellationRequested)
        {
            // Each read appends after the bytes already received, and bytesRemaining shrinks so a
            // read never writes past the end of the buffer.
            var numBytesRead = await clientStream.ReadAsync(_receiveBuffer, receivedBytesTotal, bytesRemaining, cancelToken);

            receivedBytesTotal += numBytesRead;
            bytesRemaining = _receiveBuffer.Length - receivedBytesTotal;

            // The whole received range is rescanned after every read. Indices already found are
            // kept, so the rescan matters only for reaching the checksum branch.
            for (var i = 0; i < receivedBytesTotal; i++)
            {
                // Only the first STX and the first ETX are recorded. Once both are known, the next
                // byte visited (on this pass or on the rescan after the next read) reaches the
                // checksum branch, which needs ETX after STX and at least one byte after ETX.
                // Example: STX at 0 and ETX at 7 give length 8 and the checksum byte at index 8,
                // so at least 9 bytes must have arrived.
                if (startOfTextIndex == -1 && _receiveBuffer[i] == StartOfTextControlCharacter) // [STX]
                    startOfTextIndex = i;
                else if (endOfTextIndex == -1 && _receiveBuffer[i] == EndOfTextControlCharacter) // [ETX]
                    endOfTextIndex = i;
                else if (startOfTextIndex >= 0
                         && endOfTextIndex > startOfTextIndex
                         && receivedBytesTotal > endOfTextIndex + 1)
                {
                    // calculate checksum
                    // compare calculated to what is in the _receiveBuffer
                    // (checksum works on both read and write)
                    var length = 1 + (endOfTextIndex - startOfTextIndex);
                    // The checksum covers STX through ETX inclusive. This is the same range
                    // WriteCommand uses for outgoing frames: every byte before the checksum.
                    var calculatedChecksum = Commands.CalculateChecksum(_receiveBuffer, startOfTextIndex, length);
                    var responseChecksum = _receiveBuffer[endOfTextIndex + 1];
                    if (calculatedChecksum != responseChecksum)
                        throw new IOException(
                            $"Invalid checksum, expected '{calculatedChecksum}' but received '{responseChecksum}'.");

                    return (startOfTextIndex, length);
                }
            }

            // A full buffer without a complete frame ends the read with IOException rather than
            // waiting further.
            if (bytesRemaining == 0)
                throw new IOException( "Failed to read response, buffer exhausted");
        }

        // The loop exits only once cancellation is requested, for example by WriteCommand's
        // timeout source, so that case is reported as OperationCanceledException.
        if (cancelToken.IsCancellationRequested)
            throw new OperationCanceledException("Canceled reading response");
        throw new IOException("Failed to read response, unknown reason");
    }

    /// <summary>
    /// Maps addresses 1 to 16 to one byte by offset from the character zero. Address 1 gives 0x31
    /// ('1'), 9 gives 0x39 ('9'), 10 gives 0x3A (':') and 16 gives 0x40 ('@').
    /// </summary>
    private byte GetAddressByte(int address)
    {
        if (address < 1 || address > 16) // oem, section 3.6.3 "Using the Prefix Address Byte", pdf page 22
            throw new ArgumentOutOfRangeException(nameof(address), $"Invalid device address '{address}', must be 1-16.");
        return (byte) (address + '0'); // oem, 3.6.3, pdf page 23, number 3
    }

    /// <summary>
    /// The caller supplies the command text. parseResponse receives the standard parse plus the raw
    /// buffer, STX index and length. It runs while the lock is still held, so it must not call
    /// locking methods of this class, and bytes it needs later must be copied before it returns.
    /// Nothing here waits for ready.
    /// </summary>
    public async Task SendCustomCommand(int address, Action<TextWriter> writeCommand,
        Action<Response, byte[], int, int> parseResponse, int numRetries = Commands.NumRetriesDefault,
        CancellationToken cancelToken = default(CancellationToken))
    {
        if (!await _ioLock.WaitAsync(TimeSpan.FromSeconds(_options.CommunicationTimeout), cancelToken))
            throw new TimeoutException("Failed to acquire I/O lock before timeout expired");

        try
        {
            using var commandWriter = new StringWriter();
            writeCommand(commandWriter);
            var (maxIndex, length) = await WriteCommand(address, commandWriter.ToString(), numRetries, cancelToken);
            parseResponse(ResponseParser.ParseStandardResponse(_receiveBuffer, maxIndex, length), _receiveBuffer, maxIndex, length);
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>
    /// Ensures a connection, frames and sends the command for the given address, and returns the
    /// STX index and length of the reply frame in _receiveBuffer. It takes no lock; every caller
    /// holds _ioLock.
    /// </summary>
    private async Task<(int Index, int Length)> WriteCommand(int address, string command, int numRetries,
        CancellationToken cancelToken = default(CancellationToken))
    {
        // for oem/MS, section 3.7.2, pdf page 23
        // 1. Wait for any activity to clear : implementation-specific, depends on controller / commands in use
        // 2. Wait for command to be announced ready, or get appropriate error

        if (string.IsNullOrWhiteSpace(command))
            throw new ArgumentNullException(nameof(command));

        // Negative retries are rejected. With numRetries 4 the loop runs attempts 0 through 4,
        // five sends in all.
        if (numRetries < 0)
            throw new ArgumentOutOfRangeException(nameof(numRetries));

        var attempt = 0;
        // numRetries 0 means a single attempt. Only timeouts are retried; other errors rethrow at
        // once, and the last timeout is rethrown, so the loop never reaches the final throw.
        while (attempt < numRetries + 1)
        {
            // write the command
            _logger.LogInformation($"Sending command {command} to address {address}, attempt {attempt + 1}...");
            try
            {
                // A new connection is opened when none exists or the last one reported
                // disconnected, and any previous client is disposed first. Send and receive
                // timeouts on the socket both use CommunicationTimeout.
                if (_client is null || !_client.Connected)
                {
                    _logger.LogInformation($"Connecting to device {address} at {_options.Host}:{_options.Port}, attempt {attempt + 1}...");
                    _client?.Dispose();
                    _client = null;
                    _client = new TcpClient()
                    {
                        SendTimeout = (int)(TimeSpan.FromSeconds(_options.CommunicationTimeout)).TotalMilliseconds,
                        ReceiveTimeout =  (int)(TimeSpan.FromSeconds(_options.CommunicationTimeout)).TotalMilliseconds
                    };

                    // ConnectAsync gets no cancellation token here, so the caller's cancellation
                    // is not observed while connecting.
                    await _client.ConnectAsync(_options.Host, _options.Port);
                }

                // Before sending, bytes already waiting on the socket are read into _receiveBuffer
                // and dropped. This includes a late reply to an earlier timed-out command, so it
                // cannot be taken as this command's reply.
                var clientStream = _client.GetStream();

                // clear receive buffer first
                while (clientStream.DataAvailable)
                    await clientStream.ReadAsync(_receiveBuffer, 0, _receiveBuffer.Length, cancelToken);

                // The command text is ASCII-encoded; characters outside ASCII become '?' under
                // Encoding.ASCII's default replacement.
                var cmd = Encoding.ASCII.GetBytes(command);
                // Example: a 4-byte command gives a 9-byte frame. STX is at 0, the address at 1,
                // the sequence byte at 2, the command at 3 to 6, ETX at 7, and at 8 the checksum
                // computed over bytes 0 to 7.
                var message = new byte[cmd.Length + OemProtocolFieldsLength]; // add lead bytes, checksum, terminating bytes
                message[0] = StartOfTextControlCharacter; // [STX] = 2
                // Throws ArgumentOutOfRangeException for addresses outside 1 to 16. None of the
                // handlers below catch it, so it reaches the caller on the first attempt.
                message[1] = GetAddressByte(address);
                message[2] = DefaultCommandSequenceNumber; // 49, "Simple command, TCP = On, wait for answer 'rR', checksum" per oem/MS
                Array.Copy(cmd, 0, message, 3, cmd.Length);
                message[message.Length - 2] = EndOfTextControlCharacter; // [ETX] = 3
                // ReadResponse checks incoming frames with this same checksum function, over the
                // same STX-to-ETX span.
                message[message.Length - 1] = Commands.CalculateChecksum(message, 0, message.Length - 1);

                // write the command
                await clientStream.WriteAsync(message, 0, message.Length, cancelToken);
                await clientStream.FlushAsync(cancelToken);

                // read the response
                var timedOutCancellationTokenSource = new CancellationTokenSource();
                // This private source is canceled only on timeout. Linking it with the caller's
                // token below lets either one stop ReadResponse.
                var timedOutCancellationToken = timedOutCancellationTokenSource.Token;

                var cancelReadTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, timedOutCancellationToken);
                try
                {
                    // start a task to delay, and one to read the response
                    Task readTimeout = Task.Delay(TimeSpan.FromSeconds(_options.CommunicationTimeout), cancelToken);
                    // The read and the timeout delay run concurrently. The delay observes only the
                    // caller's token, so a caller cancellation also completes it.
                    Task<(int, int)> read = ReadResponse(clientStream, cancelReadTokenSource.Token);

                    // the first to complete is the timeout task
                    if (await Task.WhenAny(readTimeout, read) ==
                        readTimeout) // if this is the first, the read timed-out waiting for a response
                    {
                        // Without this cancel, the abandoned ReadResponse task would keep reading
                        // the stream and writing into _receiveBuffer while later attempts use
                        // them.
                        timedOutCancellationTokenSource
                            .Cancel(); // set the cancel token so the properly-linked ReadResponse task will terminate
                        // This TimeoutException is logged by the catch below and rethrown. It then
                        // reaches the outer TimeoutException handler, which drops the connection
                        // and retries.
                        throw new TimeoutException($"Timed out while waiting for response, attempt {attempt + 1}.");
                    }

                    // The read task has already completed at this point, so Result does not block.
                    return read.Result; // normal read response completion
                }
                catch (Exception e) // not a timeout, not a socket exception, do not retry
                {
                    _logger.LogError(e, $"Failed to get a valid response for command ({command}), attempt {attempt + 1}");
                    throw; // unknown
                }
                finally
                {
                    // Both sources are disposed on every path, including after a timeout cancel.
                    timedOutCancellationTokenSource.Dispose();
                    cancelReadTokenSource.Dispose();
                }
            }
            catch (TimeoutException e) // errors typically caused by firewall persisting a previously established connection
            {
                _logger.LogError(e, $"Failed to send command ({command}) due to TimeoutException ({e.Message}), " +
                                    $"attempt {attempt + 1}");
                // Dropping the client forces a fresh connection on the next attempt. The
                // ReconnectionDelay wait runs before the retry decision, so even the final failed
                // attempt waits before throwing.
                _client?.Dispose();
                _client = null;
                await Task.Delay((int)TimeSpan.FromSeconds(_options.ReconnectionDelay).TotalMilliseconds,
                    cancelToken); // avoid rapid reconnect failures (due to firewall scenario described above)
                if (attempt >= numRetries)
                    throw;
            }
            catch (SocketException e) // errors typically caused by firewall persisting a previously established connection
            {
                // Socket errors are not retried. After disposal and the reconnection delay the
                // exception goes to the caller, and the next command opens a new connection.
                _logger.LogError(e, $"Failed to send command ({command}) due to SocketException ({e.Message}), " +
                                    $"attempt {attempt + 1}; failing command");
                _client?.Dispose();
                _client = null;
                await Task.Delay((int)TimeSpan.FromSeconds(_options.ReconnectionDelay).TotalMilliseconds,
                    cancelToken); // avoid rapid reconnect failures (due to firewall scenario described above)
                throw;
            }
            catch (IOException e) // data/stream write issues
            {
                // Write and stream I/O failures take the same path as socket errors: disconnect,
                // wait, then rethrow without retry.
                _logger.LogError(e, $"Failed to send command ({command}) due to IoException ({e.Message}), " +
                                    $"attempt {attempt + 1}; failing command");
                _client?.Dispose();
                _client = null;
                await Task.Delay((int)TimeSpan.FromSeconds(_options.ReconnectionDelay).TotalMilliseconds,
                    cancelToken); // avoid rapid reconnect failures (due to firewall scenario described above)
                throw;
            }

            // Reached only after a handled timeout with attempts still remaining.
            attempt++;
        }

        throw new TimeoutException(
            $"Unable to send/receive attempts to send command ({command}) after {numRetries + 1} attempts.");
    }

    /// <summary>
    /// Polls status every PollingInterval milliseconds until the device reports ready or an error,
    /// and returns that reply. It takes no lock because its callers already hold _ioLock. There is
    /// no attempt limit, so a device that stays busy keeps it polling until cancellation or a
    /// WriteCommand exception.
    /// </summary>
    public async Task<Response> WaitForReadyResponseUnsafe(int address, CancellationToken cancelToken = default(CancellationToken))
    {
        while (true)
        {
            cancelToken.ThrowIfCancellationRequested();

            using var commandWriter = new StringWriter();
            Commands.WriteQueryStatus(commandWriter);
            // Each poll may be sent up to five times on timeout.
            var (maxIndex, length) = await WriteCommand(address, commandWriter.ToString(), 4, cancelToken);
            var response = ResponseParser.ParseStandardResponse(_receiveBuffer, maxIndex, length);
            // return the response if there is some error status, or the device becomes "ready" (move is finished, or the command is done)
            if (response.Status.IsError) return response;
            if (response.Status.IsReadyForCommand) return response;
            await Task.Delay(_options.PollingInterval, cancelToken);
        }
    }

    /// <summary>
    /// A single status query with no waiting; a busy reply is returned as it is.
    /// </summary>
    public async Task<Response> QueryStatus(int address, CancellationToken cancelToken = default(CancellationToken))
    {
        if (!await _ioLock.WaitAsync(TimeSpan.FromSeconds(_options.CommunicationTimeout), cancelToken))
            throw new TimeoutException("Failed to acquire I/O lock before timeout expired");

        try
        {
            using var commandWriter = new StringWriter();
            Commands.WriteQueryStatus(commandWriter);
            var (maxIndex, length) = await WriteCommand(address, commandWriter.ToString(), 4, cancelToken);
            return ResponseParser.ParseStandardResponse(_receiveBuffer, maxIndex, length);
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>
    /// Unlike WaitForReadyResponseUnsafe, this takes and releases the lock for each poll, so other
    /// operations can run between polls. An error status becomes IOException, and nothing is
    /// returned once the device is ready.
    /// </summary>
    public async Task WaitForReady(int address, CancellationToken cancelToken = default(CancellationToken))
    {
        while (!cancelToken.IsCancellationRequested)
        {
            if (!await _ioLock.WaitAsync(TimeSpan.FromSeconds(_options.CommunicationTimeout), cancelToken))
                throw new TimeoutException("Failed to acquire I/O lock before timeout expired");

            try
            {
                using var commandWriter = new StringWriter();
                Commands.WriteQueryStatus(commandWriter);
                var (maxIndex, length) = await WriteCommand(address, commandWriter.ToString(), 4, cancelToken);
                var response = ResponseParser.ParseStandardResponse(_receiveBuffer, maxIndex, length);
                if (response.Status.IsError)
                    throw new IOException($"Error code when waiting for ready: {response.Status.Error}");

                if (!response.Status.IsReadyForCommand)
                {
                    // The delay runs while the lock is still held; finally releases it after
                    // continue.
                    await Task.Delay(_options.PollingInterval, cancelToken);
                    continue;
                }

                // break leaves the loop only after finally has released the lock.
                break;
            }
            finally
            {
                _ioLock.Release();
            }
        }
    }

    /// <summary>
    /// The address must be configured (otherwise First throws InvalidOperationException) because
    /// the parser is given that device's axis count along with the frame.
    /// </summary>
    public async Task<PulseCountsResponse> ReadEncoderPulseCounts(int address, CancellationToken cancelToken = default(CancellationToken))
    {
        var device = _options.Devices.First(d => d.Address == address);
        if (!await _ioLock.WaitAsync(TimeSpan.FromSeconds(_options.CommunicationTimeout), cancelToken))
            throw new TimeoutException("Failed to acquire I/O lock before timeout expired");

        try
        {
            using var commandWriter = new StringWriter();
            Commands.WriteQueryEncoderPulseCounts(commandWriter);
            var (maxIndex, length) = await WriteCommand(address, commandWriter.ToString(), 4, cancelToken);

            return ResponseParser.ParsePulseCounts(device.AxisCount, _receiveBuffer, maxIndex, length);
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>
    /// As with the pulse counts, the configured axis count goes to the parser, so the address must
    /// exist in configuration.
    /// </summary>
    public async Task<PositionsResponse> ReadPositions(int address, CancellationToken cancelToken = default(CancellationToken))
    {
        var device = _options.Devices.First(d => d.Address == address);
        if (!await _ioLock.WaitAsync(TimeSpan.FromSeconds(_options.CommunicationTimeout), cancelToken))
            throw new TimeoutException("Failed to acquire I/O lock before timeout expired");

        try
        {
            using var commandWriter = new StringWriter();
            Commands.WriteQueryCommandedPositions(commandWriter);
            var (maxIndex, length) = await WriteCommand(address, commandWriter.ToString(), 4, cancelToken);

            return ResponseParser.ParsePositions(device.AxisCount, _receiveBuffer, maxIndex, length);
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>
    /// Sent once, without retry and without waiting for ready. ConfigureDevice calls this
    /// repeatedly to poll readiness.
    /// </summary>
    public async Task<Response> TerminateCommand(int address, CancellationToken cancelToken = default(CancellationToken))
    {
        if (!await _ioLock.WaitAsync(TimeSpan.FromSeconds(_options.CommunicationTimeout), cancelToken))
            throw new TimeoutException("Failed to acquire I/O lock before timeout expired");

        try
        {
            using var commandWriter = new StringWriter();
            Commands.WriteTerminateCurrentCommand(commandWriter);
            var (maxIndex, length) = await WriteCommand(address, commandWriter.ToString(), 0, cancelToken);

            return ResponseParser.ParseStandardResponse(_receiveBuffer, maxIndex, length);
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>
    /// Returns the parsed firmware text; a timed-out query is sent up to five times.
    /// </summary>
    public async Task<string> ReadFirmwareInfo(int address, CancellationToken cancelToken = default(CancellationToken))
    {
        if (!await _ioLock.WaitAsync(TimeSpan.FromSeconds(_options.CommunicationTimeout), cancelToken))
            throw new TimeoutException("Failed to acquire I/O lock before timeout expired");

        try
        {
            using var commandWriter = new StringWriter();
            Commands.WriteReportFirmwareVersion(commandWriter);
            var (maxIndex, length) = await WriteCommand(address, commandWriter.ToString(), 4, cancelToken);
            return ResponseParser.ParseFirmwareInfo(_receiveBuffer, maxIndex, length);
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>
    /// Each single-axis setter writes the axis designation, then the setting, then the run command,
    /// all in one frame. The designation needs the configured axis count.
    /// </summary>
    public async Task<Response> SetLimitEnablement(int address, int axis, LimitMode mode, CancellationToken cancelToken = default(CancellationToken))
    {
        var device = _options.Devices.First(d => d.Address == address);
        if (!await _ioLock.WaitAsync(TimeSpan.FromSeconds(_options.CommunicationTimeout), cancelToken))
            throw new TimeoutException("Failed to acquire I/O lock before timeout expired");

        try
        {
            using var commandWriter = new StringWriter();
            Commands.WriteDesignateTargetAxis(device.AxisCount, commandWriter, axis);
            Commands.WriteLimitEnablement(commandWriter, mode);
            Commands.WriteRun(commandWriter);
            var (responseIndex, responseLength) = await WriteCommand(address, commandWriter.ToString(), 0, cancelToken);
            // The pause comes after the reply is already in the buffer and before it is parsed, so
            // it only delays the status check and the lock release.
            await Task.Delay(25, cancelToken);
            var response = ResponseParser.ParseStandardResponse(_receiveBuffer, responseIndex, responseLength);
            // note that "ready" status can come back before the actual command completes, so explicitly wait for
            // ready before we return
            return response.Status.IsReadyForCommand || response.Status.IsError
                ? response
                : await WaitForReadyResponseUnsafe(address, cancelToken);
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>
    /// ConfigureDevice calls this only for axes marked HasEncoder, always with ratio 1000.
    /// </summary>
    public async Task<Response> SetEncoderRatio(int address, int axis, int ratio, CancellationToken cancelToken = default(CancellationToken))
    {
        var device = _options.Devices.First(d => d.Address == address);
        if (!await _ioLock.WaitAsync(TimeSpan.FromSeconds(_options.CommunicationTimeout), cancelToken))
            throw new TimeoutException("Failed to acquire I/O lock before timeout expired");

        try
        {
            using var commandWriter = new StringWriter();
            Commands.WriteDesignateTargetAxis(device.AxisCount, commandWriter, axis);
            Commands.WriteEncoderRatio(commandWriter, ratio);
            Commands.WriteRun(commandWriter);
            var (maxIndex, length) = await WriteCommand(address, commandWriter.ToString(), 0, cancelToken);
            var response = ResponseParser.ParseStandardResponse(_receiveBuffer, maxIndex, length);
            // note that "ready" status can come back before the actual command completes, so explicitly wait for
            // ready before we return
            return response.Status.IsReadyForCommand || response.Status.IsError
                ? response
                : await WaitForReadyResponseUnsafe(address, cancelToken);
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>
    /// ConfigureDevice sends this after SetAcceleration for the same axis.
    /// </summary>
    public async Task<Response> SetVelocity(int address, int axis, int velocity, CancellationToken cancelToken = default(CancellationToken))
    {
        var device = _options.Devices.First(d => d.Address == address);
        if (!await _ioLock.WaitAsync(TimeSpan.FromSeconds(_options.CommunicationTimeout), cancelToken))
            throw new TimeoutException("Failed to acquire I/O lock before timeout expired");

        try
        {
            using var commandWriter = new StringWriter();
            Commands.WriteDesignateTargetAxis(device.AxisCount, commandWriter, axis);
            Commands.WriteSetVelocity(commandWriter, velocity);
            Commands.WriteRun(commandWriter);
            var (maxIndex, length) = await WriteCommand(address, commandWriter.ToString(), 0, cancelToken);
            var response = ResponseParser.ParseStandardResponse(_receiveBuffer, maxIndex, length);
            // note that "ready" status can come back before the actual command completes, so explicitly wait for
            // ready before we return
            return response.Status.IsReadyForCommand || response.Status.IsError
                ? response
                : await WaitForReadyResponseUnsafe(address, cancelToken);
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>
    /// Like the other setters, this is sent once; a busy reply switches to status polling while the
    /// lock is held.
    /// </summary>
    public async Task<Response> SetAcceleration(int address, int axis, int acceleration, CancellationToken cancelToken = default(CancellationToken))
    {
        var device = _options.Devices.First(d => d.Address == address);
        if (!await _ioLock.WaitAsync(TimeSpan.FromSeconds(_options.CommunicationTimeout), cancelToken))
            throw new TimeoutException("Failed to acquire I/O lock before timeout expired");

        try
        {
            using var commandWriter = new StringWriter();
            Commands.WriteDesignateTargetAxis(device.AxisCount, commandWriter, axis);
            Commands.WriteSetAcceleration(commandWriter, acceleration);
            Commands.WriteRun(commandWriter);
            var (maxIndex, length) = await WriteCommand(address, commandWriter.ToString(), 0, cancelToken);
            var response = ResponseParser.ParseStandardResponse(_receiveBuffer, maxIndex, length);
            // note that "ready" status can come back before the actual command completes, so explicitly wait for
            // ready before we return
            return response.Status.IsReadyForCommand || response.Status.IsError
                ? response
                : await WaitForReadyResponseUnsafe(address, cancelToken);
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>
    /// No configured device is needed here, unlike the digital read, since the query takes only the
    /// axis.
    /// </summary>
    public async Task<AnalogInputsResponse> ReadAnalogInputs(int address, int axis, CancellationToken cancelToken = default(CancellationToken))
    {
        if (!await _ioLock.WaitAsync(TimeSpan.FromSeconds(_options.CommunicationTimeout), cancelToken))
            throw new TimeoutException("Failed to acquire I/O lock before timeout expired");

        try
        {
            using var commandWriter = new StringWriter();
            Commands.WriteQueryAnalogInputs(commandWriter, axis);
            var (maxIndex, length) = await WriteCommand(address, commandWriter.ToString(), 4, cancelToken);
            return ResponseParser.ParseAnalogInputs(_receiveBuffer, maxIndex, length, axis);
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>
    /// Axis and input number go into one Commands call that also takes the axis count, instead of a
    /// separate axis designation.
    /// </summary>
    public async Task<Response> SetInputAdcThreshold(int address, int axis, int inputNumber, int threshold, CancellationToken cancelToken = default(CancellationToken))
    {
        var device = _options.Devices.First(d => d.Address == address);
        if (!await _ioLock.WaitAsync(TimeSpan.FromSeconds(_options.CommunicationTimeout), cancelToken))
            throw new TimeoutException("Failed to acquire I/O lock before timeout expired");

        try
        {
            using var commandWriter = new StringWriter();
            Commands.WriteSetInputThreshold(device.AxisCount, commandWriter, axis, inputNumber, threshold);
            Commands.WriteRun(commandWriter);
            var (maxIndex, length) = await WriteCommand(address, commandWriter.ToString(), 0, cancelToken);
            var response = ResponseParser.ParseStandardResponse(_receiveBuffer, maxIndex, length);
            // note that "ready" status can come back before the actual command completes, so explicitly wait for
            // ready before we return
            return response.Status.IsReadyForCommand || response.Status.IsError
                ? response
                : await WaitForReadyResponseUnsafe(address, cancelToken);
        }
        finally
        {
            _ioLock.Release();
        }
    }

    // sends command to stop all moves by setting move currents to 0 (and terminates the current command, in-case any PLS is still attempting to move)
    public async Task EmergencyStop(CancellationToken cancelToken = default)
    {
        // All configured devices are handled under a single hold of the lock, so no other command
        // can run between devices.
        _logger.LogInformation("Emergency stopping all devices.");

        if (!await _ioLock.WaitAsync(TimeSpan.FromSeconds(_options.CommunicationTimeout), cancelToken))
            throw new TimeoutException("Failed to acquire I/O lock before timeout expired");

        try
        {
            // Each device has its own try, so a failure there, including a timeout, is logged and
            // the remaining devices are still processed.
            foreach (var device in _options.Devices)
                try
                {
                    using (var commandWriter = new StringWriter())
                    {
                        // A new int array starts with every element zero, so every axis of the
                        // device gets move current 0 in one command covering all axes.
                        var moveCurrents = new int[device.AxisCount];
                        foreach (var i in moveCurrents) moveCurrents[i] = 0; // set all values to 0 i.e., not moving
                        Commands.WriteSetMoveCurrent(device.AxisCount, commandWriter, moveCurrents);
                        Commands.WriteRun(commandWriter);
                        // Sent once without retry. An error status is only logged, and the
                        // terminate below is still sent.
                        var (maxIndex, length) = await WriteCommand(device.Address, commandWriter.ToString(), 0, cancelToken);
                        var response = ResponseParser.ParseStandardResponse(_receiveBuffer, maxIndex, length);
                        if (response.Status.IsError)
                            _logger.LogError(
                                $"Failed to emergency stop by zeroing move current (device {device.Address}): " +
                                $"{response.Status.Error}");
                    }

                    using (var commandWriter = new StringWriter())
                    {
                        // Sent even when zeroing the current returned an error status. If zeroing
                        // threw, the catch skips straight to the next device and no terminate is
                        // sent.
                        Commands.WriteTerminateCurrentCommand(commandWriter);
                        var (maxIndex, length) = await WriteCommand(device.Address, commandWriter.ToString(), 0, cancelToken);
                        var response = ResponseParser.ParseStandardResponse(_receiveBuffer, maxIndex, length);
                        if (response.Status.IsError)
                            _logger.LogError(
                                $"Failed to terminate command(s) during emergency stop (device {device.Address}): " +
                                $"{response.Status.Error}");
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError(e, $"Failed to emergency stop device {device.Address}: {e.Message}");
                }
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>
    /// The percentage is not range-checked here; it goes to Commands as given.
    /// </summary>
    public async Task<Response> SetHoldCurrent(int address, int axis, int percentOfMaxHoldCurrent,
        CancellationToken cancelToken = default(CancellationToken))
    {
        var device = _options.Devices.First(d => d.Address == address);
        if (!await _ioLock.WaitAsync(TimeSpan.FromSeconds(_options.CommunicationTimeout), cancelToken))
            throw new TimeoutException("Failed to acquire I/O lock before timeout expired");

        try
        {
            using var commandWriter = new StringWriter();
            Commands.WriteDesignateTargetAxis(device.AxisCount, commandWriter, axis);
            Commands.WriteSetHoldCurrent(commandWriter, percentOfMaxHoldCurrent);
            Commands.WriteRun(commandWriter);
            var (maxIndex, length) = await WriteCommand(address, commandWriter.ToString(), 0, cancelToken);
            var response = ResponseParser.ParseStandardResponse(_receiveBuffer, maxIndex, length);
            // note that "ready" status can come back before the actual command completes, so explicitly wait for
            // ready before we return
            return response.Status.IsReadyForCommand || response.Status.IsError
                ? response
                : await WaitForReadyResponseUnsafe(address, cancelToken);
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>
    /// This per-axis overload differs from the array overload EmergencyStop uses to set all axes at
    /// once.
    /// </summary>
    public async Task<Response> SetMoveCurrent(int address, int axis, int percentOfMaxMoveCurrent,
        CancellationToken cancelToken = default(CancellationToken))
    {
        var device = _options.Devices.First(d => d.Address == address);
        if (!await _ioLock.WaitAsync(TimeSpan.FromSeconds(_options.CommunicationTimeout), cancelToken))
            throw new TimeoutException("Failed to acquire I/O lock before timeout expired");

        try
        {
            using var commandWriter = new StringWriter();
            Commands.WriteDesignateTargetAxis(device.AxisCount, commandWriter, axis);
            Commands.WriteSetMoveCurrent(commandWriter, percentOfMaxMoveCurrent);
            Commands.WriteRun(commandWriter);
            var (maxIndex, length) = await WriteCommand(address, commandWriter.ToString(), 0, cancelToken);
            var response = ResponseParser.ParseStandardResponse(_receiveBuffer, maxIndex, length);
            // note that "ready" status can come back before the actual command completes, so explicitly wait for
            // ready before we return
            return response.Status.IsReadyForCommand || response.Status.IsError
                ? response
                : await WaitForReadyResponseUnsafe(address, cancelToken);
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>
    /// The resolution enum value is passed to Commands, which writes it as command text.
    /// </summary>
    public async Task<Response> SetMicrostepResolution(int address, int axis, StepsToMicrosteps resolution,
        CancellationToken cancelToken = default(CancellationToken))
    {
        var device = _options.Devices.First(d => d.Address == address);

        if (!await _ioLock.WaitAsync(TimeSpan.FromSeconds(_options.CommunicationTimeout), cancelToken))
            throw new TimeoutException("Failed to acquire I/O lock before timeout expired");

        try
        {
            using var commandWriter = new StringWriter();
            Commands.WriteDesignateTargetAxis(device.AxisCount, commandWriter, axis);
            Commands.WriteSetMicrosteppingResolution(commandWriter, resolution);
            Commands.WriteRun(commandWriter);
            var (maxIndex, length) = await WriteCommand(address, commandWriter.ToString(), 0, cancelToken);
            var response = ResponseParser.ParseStandardResponse(_receiveBuffer, maxIndex, length);
            // note that "ready" status can come back before the actual command completes, so explicitly wait for
            // ready before we return
            return response.Status.IsReadyForCommand || response.Status.IsError
                ? response
                : await WaitForReadyResponseUnsafe(address, cancelToken);
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>
    /// ConfigureDevice sends this first for each axis, even when the configured direction is
    /// Unknown.
    /// </summary>
    public async Task<Response> SetDirectionOfRotation(int address, int axis, DirectionOfRotation direction,
        CancellationToken cancelToken = default(CancellationToken))
    {
        var device = _options.Devices.First(d => d.Address == address);
        if (!await _ioLock.WaitAsync(TimeSpan.FromSeconds(_options.CommunicationTimeout), cancelToken))
            throw new TimeoutException("Failed to acquire I/O lock before timeout expired");

        try
        {
            using var commandWriter = new StringWriter();
            Commands.WriteDesignateTargetAxis(device.AxisCount, commandWriter, axis);
            Commands.WriteSetDirectionOfRotation(commandWriter, direction);
            Commands.WriteRun(commandWriter);
            var (maxIndex, length) = await WriteCommand(address, commandWriter.ToString(), 0, cancelToken);
            var response = ResponseParser.ParseStandardResponse(_receiveBuffer, maxIndex, length);
            // note that "ready" status can come back before the actual command completes, so explicitly wait for
            // ready before we return
            return response.Status.IsReadyForCommand || response.Status.IsError
                ? response
                : await WaitForReadyResponseUnsafe(address, cancelToken);
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>
    /// The polarity is applied to the designated axis only; ConfigureDevice follows it with the
    /// limit enablement for the same axis.
    /// </summary>
    public async Task<Response> SetLimitPolarity(int address, int axis, LimitPolarity polarity,
        CancellationToken cancelToken = default(CancellationToken))
    {
        var device = _options.Devices.First(d => d.Address == address);
        if (!await _ioLock.WaitAsync(TimeSpan.FromSeconds(_options.CommunicationTimeout), cancelToken))
            throw new TimeoutException("Failed to acquire I/O lock before timeout expired");

        try
        {
            using var commandWriter = new StringWriter();
            Commands.WriteDesignateTargetAxis(device.AxisCount, commandWriter, axis);
            Commands.WriteSetLimitPolarity(commandWriter, polarity);
            Commands.WriteRun(commandWriter);
            var (maxIndex, length) = await WriteCommand(address, commandWriter.ToString(), 0, cancelToken);
            var response = ResponseParser.ParseStandardResponse(_receiveBuffer, maxIndex, length);
            // note that "ready" status can come back before the actual command completes, so explicitly wait for
            // ready before we return
            return response.Status.IsReadyForCommand || response.Status.IsError
                ? response
                : await WaitForReadyResponseUnsafe(address, cancelToken);
        }
        finally
        {
            _ioLock.Release();
        }
    }
}
