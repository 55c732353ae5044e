/*
 * Drives a syringe dispenser tool controller over TCP by sending ASCII commands and parsing its
 * framed replies into ready flags, error codes and data strings. Each public command method takes
 * commandLock within the configured timeout and opens the connection lazily when client is null.
 * It then talks through SendCommandAsync or SendCommandWhenReadyAsync, each of which writes one
 * command and reads exactly one reply with ReceiveResponseAsync. ConnectAsync opens the socket,
 * sends an initialization sequence and keeps retrying until a startup time limit passes.
 * PhysicalProvider must be assigned before the first command, because connecting checks the
 * currently equipped tool through it.
 */
using BioAssemblyBot.Core.Calibration;
using log4net;
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.Physical.Dispenser
{
    /// <summary>
    /// TCP/IP client for the AmbientViproHead500 extrusion tool controller.
    /// </summary>
    public sealed class ViscotecViproDispenser
    {
        private readonly ILog log = LogManager.GetLogger(typeof(ViscotecViproDispenser));

        /// <summary>
        /// Supplies every timeout, the host and port, the motor currents and thresholds, and the
        /// steps-per-rotation and microliters-per-rotation factors used to turn volumes into motor
        /// units.
        /// </summary>
        private readonly AmbientViproHead500Calibration config;
        /// <summary>
        /// Guards ConnectAsync only; it is taken with a zero wait, so a second concurrent connect
        /// attempt returns at once instead of queuing.
        /// </summary>
        private readonly SemaphoreSlim connectionLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Serializes the public command methods so that only one request/reply exchange uses the
        /// shared stream and receiveBuffer at a time; the private send and receive helpers take no
        /// lock of their own.
        /// </summary>
        private readonly SemaphoreSlim commandLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Reused by every ReceiveResponseAsync call, which starts filling it from index 0 each
        /// time; one framed reply must fit within its 1024 bytes.
        /// </summary>
        private readonly byte[] receiveBuffer = new byte[1024];
        /// <summary>
        /// Single slot read by GetPressureAsync for dispenser index 0.
        /// </summary>
        private readonly double[] pressure = new double[1];

        /// <summary>
        /// A null client means "not connected"; the public methods check it to decide whether to
        /// call ConnectAsync first, and DisconnectFromTool resets it to null.
        /// </summary>
        private TcpClient client;
        private NetworkStream stream;

        private IPhysicalProvider physicalProvider;

        public ViscotecViproDispenser(
            AmbientViproHead500Calibration config)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// Must be set before any command that connects, since ConnectAsync throws
        /// InvalidOperationException when it is null and otherwise asks it for the robot's current
        /// tool.
        /// </summary>
        public IPhysicalProvider PhysicalProvider
        {
            get
            {
                return this.physicalProvider;
            }
            set
            {
                this.physicalProvider = value;
            }
        }


        /// <inheritdoc cref="IAmbientViproHead500.PingControllerAsync()" />
        public async Task<bool> PingControllerAsync()
        {
            // Reports failure as false rather than throwing, both when the lock cannot be taken in
            // time and when connecting or the status query throws. True means only that a reply
            // frame was received and parsed, whatever its ready or error bits say.
            if (! await commandLock.WaitAsync(TimeSpan.FromSeconds(config.TimeoutSeconds)))
            {
                return false;
            }

            try
            {
                if (client is null)
                {
                    await ConnectAsync();
                }

                await SendCommandAsync("#00D\r");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                commandLock.Release();
            }
        }

        #region AMBIENT_VIPROHEAD_500 TOOL CONTROLLER METHODS


        /// <inheritdoc cref="IAmbientViproHead500.SetMechanicalDispensingParametersAsync(double, double, double, double, double)" />
        public async Task SetMechanicalDispensingParametersAsync(
            double extendLength,
            double extendRate,
            double dispenseRate,
            double retractLength,
            double retractRate)
        {
            // All argument checks run before the lock is taken, so invalid values throw without
            // touching the connection. A rate is only checked against MaximumDispenseRate when its
            // matching length is positive; with a zero length any rate is accepted.
            if (extendLength < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(extendLength),
                    $"Failed to move dispenser syringe rod. Amount of {extendLength.ToString("0.000")} uL is not valid. Value cannot be less than zero.");
            }

            if (extendLength > 0 && extendRate > config.MaximumDispenseRate)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(extendRate),
                    $"Failed to move dispenser syringe rod. Extend rate specified is greater than machine limit of {config.MaximumDispenseRate.ToString("0.000")} uL/s (uL per s). If specifying retract values of zero are intended, set extendLength to zero instead.");
            }

            if (retractLength < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(retractLength),
                    $"Failed to move dispenser syringe rod. Amount of {retractLength.ToString("0.000")} uL is not valid. Value cannot be less than zero.");
            }

            if (retractLength > 0 && retractRate > config.MaximumDispenseRate)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(retractRate),
                    $"Failed to move dispenser syringe rod. Retract rate specified is greater than machine limit of {config.MaximumDispenseRate.ToString("0.000")} uL/s (uL per s). If specifying retract values of zero are intended, set retractLength to zero instead.");
            }

            // The dispense rate alone must be strictly positive; zero or a negative value is
            // rejected even though the extend and retract values may be zero.
            if (dispenseRate <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(dispenseRate),
                    $"Failed to move dispenser syringe rod. Dispense value cannot be less than or equal to zero.");
            }

            // Unlike GetStatusAsync, this method throws on a lock timeout, and it has no catch, so
            // connection or send failures propagate to the caller after the lock is released.
            if (!await commandLock.WaitAsync(TimeSpan.FromSeconds(config.TimeoutSeconds)))
            {
                throw new TimeoutException($"Failed to acquire control of the Dispenser within a timeout period");
            }

            try
            {
                if (client is null)
                {
                    // Open a TCP connection to the Visoctec tool controller
                    await ConnectAsync();
                }

                log.Info($"{nameof(SetMechanicalDispensingParametersAsync)} :: Setting mechanical dispensing parameters.");

                log.Info($"Setting dispensing parameter values into calibration file.");
                log.Info($"Tip movement before dispense: distance - {extendLength}, distance per second - {extendRate}");
                log.Info($"Dispensed volume [uL]: rate [uL/s] - {dispenseRate}");
                log.Info($"Tip movement after dispense: distance - {retractLength}, distance per second - {retractRate}");
                log.Info($"Setting dispensing parameter values in units into calibration file.");

                // Motor units per microliter. For example, with StepsPerRotation 200 and
                // MicrolitersPerRotation 50 this is 4, so extendLength 2.5 uL becomes 10 steps and
                // dispenseRate 12 uL/s becomes 48 units per second.
                double unitsPerMicroliter = config.StepsPerRotation / config.MicrolitersPerRotation;

                // The int casts truncate toward zero, so a small volume can round to nothing: with
                // 4 units per microliter, 0.2 uL gives 0.8, which becomes 0 steps.
                int extendSteps = (int)(extendLength * unitsPerMicroliter);
                int maxExtendSteps = (int)(extendRate * unitsPerMicroliter);
                int dispenseStepRate = (int)(dispenseRate * unitsPerMicroliter);
                int retractSteps = (int)(retractLength * unitsPerMicroliter);
                int maxRetractSteps = (int)(retractRate * unitsPerMicroliter);

                log.Info($"Tip movement before dispense: distance units - {extendSteps}, units per second - {maxExtendSteps}");
                log.Info($"Dispensed volume: units per second - {dispenseStepRate}");
                log.Info($"Tip movement after dispense: distance units - {retractSteps}, units per second - {maxRetractSteps}");

                await SetMechanicalDispensingParametersUnitsAsync(
                    maxRetractSteps: maxRetractSteps,
                    retractSteps: retractSteps,
                    dispenseStepRate: dispenseStepRate,
                    maxExtendSteps: maxExtendSteps,
                    extendSteps: extendSteps);
            }
            finally
            {
                commandLock.Release();
            }
        }


        /// <summary>
        /// Waits until the controller reports ready and sends INITIALIZE, then assembles the whole
        /// dispense profile into one command string and sends it once the controller is ready
        /// again. The caller must already hold commandLock and have an open stream.
        /// </summary>
        private async Task SetMechanicalDispensingParametersUnitsAsync(int maxRetractSteps, int retractSteps, int dispenseStepRate, int maxExtendSteps, int extendSteps)
        {
            await SendCommandWhenReadyAsync(AmbientViproHead500Command.INITIALIZE);

            var commandBuilder = new StringBuilder();

            commandBuilder.Clear();
            commandBuilder.Append(AmbientViproHead500Command.ADDRESS);
            commandBuilder.Append('g');
            commandBuilder.Append(AmbientViproHead500Command.NO_MEASUREMENT);
            commandBuilder.Append(AmbientViproHead500Command.DISPENSE_SIGNAL_LIMIT);
            commandBuilder.AppendFormat(AmbientViproHead500Command.DISPENSE_SIGNAL_DELAY, config.DispenseSignalDelayMs);
            // The extend segment is included only when both converted values are positive. For
            // example, 0.2 uL at 4 units per microliter truncates to 0 steps, so this segment is
            // dropped even though extendLength was above zero.
            if (maxExtendSteps > 0 && extendSteps > 0)
            {
                commandBuilder.AppendFormat(AmbientViproHead500Command.DISPENSE_MOTION_SPEED, maxExtendSteps);
                commandBuilder.AppendFormat(AmbientViproHead500Command.DISPENSE_MOTION_DEADBAND, extendSteps);
            }
            // The dispense speed segment is always present, since the public method rejects
            // non-positive dispense rates. Its converted value can still truncate to 0 for rates
            // below one unit per second.
            commandBuilder.AppendFormat(AmbientViproHead500Command.DISPENSE_MOTION_SPEED, dispenseStepRate);
            commandBuilder.Append(AmbientViproHead500Command.MOTION_OUTPUT_ONLY);
            // The retract segment follows the same rule as the extend segment and is left out when
            // either converted retract value is zero.
            if (maxRetractSteps > 0 && retractSteps > 0)
            {
                commandBuilder.Append(AmbientViproHead500Command.NO_MEASUREMENT);
                commandBuilder.AppendFormat(AmbientViproHead500Command.DISPENSE_MOTION_SPEED, maxRetractSteps);
                commandBuilder.AppendFormat(AmbientViproHead500Command.DISPENSE_MOTION_ACCELERATION, retractSteps);
            }
            // The literal 'g' after the address and the trailing 'R' are appended as they stand;
            // together with the constants they form the controller's command sequence in this
            // order.
            commandBuilder.Append(AmbientViproHead500Command.GO_RETURN_POSITION);
            commandBuilder.Append('R');

            await SendCommandWhenReadyAsync(commandBuilder.ToString());
        }

        /// <inheritdoc cref="IAmbientViproHead500.GetPressureAsync()" />
        public Task<double> GetPressureAsync(int dispenserIndex)
        {
            log.Debug("Querying pressure...");

            // Index 0 returns the value held in the one-element pressure array; any other index
            // yields 0 rather than an error.
            if (dispenserIndex == 0)
            {
                return Task.FromResult(pressure[0]);
            }
            else
            {
                return Task.FromResult(0d);
            }
        }

        /// <inheritdoc cref="IAmbientViproHead500.GetStatus()" />
        public AllMotionStatus GetStatus()
        {
            // Blocks the calling thread on GetStatusAsync. That method turns lock timeouts and
            // exceptions into a status with IsServiceError set, so Result normally returns a
            // status object rather than throwing.
            return this.GetStatusAsync().Result;
        }


        /// <inheritdoc cref="IAmbientViproHead500.GetStatusAsync()" />
        public async Task<AllMotionStatus> GetStatusAsync()
        {
            // try to connect and execute, with timeout
            if (!await commandLock.WaitAsync(TimeSpan.FromSeconds(config.TimeoutSeconds)))
            {
                // A lock timeout is reported inside the returned status instead of throwing, so
                // callers must check IsServiceError.
                return new AllMotionStatus()
                {
                    IsServiceError = true,
                    ServiceErrorMessage = $"Failed to acquire control of the Viscotec Tool within a {config.TimeoutSeconds} timeout period",
                };
            }

            // Created before the try block so that the catch can return whatever fields were
            // filled before a failure, flagged with IsServiceError and the exception message.
            var status = new AllMotionStatus();

            try
            {
                if (client is null)
                {
                    // Open a TCP connection to the Visoctec tool controller
                    await ConnectAsync();
                }

                // Each query below sends one command and parses its Data field. A parse failure
                // throws IOException, which the catch turns into a service error, and the
                // remaining queries are skipped.
                var motionResponse = await SendCommandAsync(AmbientViproHead500Command.REPORT);

                if (!int.TryParse(motionResponse.Data, out var commandedPosition))
                {
                    throw new IOException($"Failed to {nameof(GetStatusAsync)}. Response data did not include valid commanded position: {motionResponse.Data}");
                }

                status.CommandedPosition = commandedPosition;

                motionResponse = await SendCommandAsync(AmbientViproHead500Command.REPORT_MAX_SPEED);

                if (!int.TryParse(motionResponse.Data, out var maxSpeed))
                {
                    throw new IOException($"Failed to {nameof(GetStatusAsync)}. Response data did not include valid max speed: {motionResponse.Data}");
                }

                status.MaxSpeed = maxSpeed;

                motionResponse = await SendCommandAsync(AmbientViproHead500Command.REPORT_DIGITAL_INPUTS);

                if (!int.TryParse(motionResponse.Data, out var digitalInputs))
                {
                    throw new IOException($"Failed to {nameof(GetStatusAsync)}. Response data did not include valid digital inputs: {motionResponse.Data}");
                }

                status.DigitalInputs = digitalInputs;

                motionResponse = await SendCommandAsync(AmbientViproHead500Command.REPORT_ANALOG_INPUTS);

                // The analog reply must hold exactly four comma-separated integers; any other
                // count or a non-numeric field is treated as a service error.
                var analogInputStringValues = motionResponse.Data.Split(new[] { ',' });

                if (analogInputStringValues.Length != 4)
                {
                    throw new IOException($"Failed to {nameof(GetStatusAsync)}. Response data did not include valid analog input values: {motionResponse.Data}");
                }

                int[] analogInputValues = new int[4];

                for (int i = 0; i < 4; i++)
                {
                    if (!int.TryParse(analogInputStringValues[i], out analogInputValues[i]))
                    {
                        throw new IOException($"Failed to {nameof(GetStatusAsync)}. Response data did not include valid analog input values: {motionResponse.Data}");
                    }
                }

                // The fields map in reverse order. For a reply "a,b,c,d", d becomes AnalogInput1,
                // c AnalogInput2, b the lower limit and a the upper limit.
                status.AnalogInput1 = analogInputValues[3];
                status.AnalogInput2 = analogInputValues[2];
                status.AnalogInputLowerLimit = analogInputValues[1];
                status.AnalogInputUpperLimit = analogInputValues[0];

                motionResponse = await SendCommandAsync(AmbientViproHead500Command.REPORT_ANALOG_THRESHOLDS);

                var analogThresholdStringValues = motionResponse.Data.Split(new[] { ',' });

                if (analogThresholdStringValues.Length != 4)
                {
                    throw new IOException($"Failed to {nameof(GetStatusAsync)}. Response data did not include valid analog input threshold values: {motionResponse.Data}");
                }

                int[] analogInputThresholdValues = new int[4];

                for (int i = 0; i < 4; i++)
                {
                    if (!int.TryParse(analogThresholdStringValues[i], out analogInputThresholdValues[i]))
                    {
                        throw new IOException($"Failed to {nameof(GetStatusAsync)}. Response data did not include valid analog input threshold values: {motionResponse.Data}");
                    }
                }

                // The thresholds follow the same reverse mapping as the analog inputs above.
                status.AnalogThreshold1 = analogInputThresholdValues[3];
                status.AnalogThreshold2 = analogInputThresholdValues[2];
                status.AnalogThresholdLowerLimit = analogInputThresholdValues[1];
                status.AnalogThresholdUpperLimit = analogInputThresholdValues[0];

                motionResponse = await SendCommandAsync(AmbientViproHead500Command.REPORT_VELOCITY_MODE_SPEED);

                if (!int.TryParse(motionResponse.Data, out var velocityModeSpeed))
                {
                    throw new IOException($"Failed to {nameof(GetStatusAsync)}. Response data did not include valid velocity mode speed: {motionResponse.Data}");
                }

                status.VelocityModeSpeed = velocityModeSpeed;

                motionResponse = await SendCommandAsync(AmbientViproHead500Command.REPORT_MICROSTEPS_PER_STEP);

                if (!int.TryParse(motionResponse.Data, out var microstepsPerStep))
                {
                    throw new IOException($"Failed to {nameof(GetStatusAsync)}. Response data did not include valid microsteps per step: {motionResponse.Data}");
                }

                status.MicrostepsPerStep = microstepsPerStep;

                motionResponse = await SendCommandAsync(AmbientViproHead500Command.REPORT_ENCODER_POSITION);

                if (!int.TryParse(motionResponse.Data, out var encoderPosition))
                {
                    throw new IOException($"Failed to {nameof(GetStatusAsync)}. Response data did not include valid encoder position {motionResponse.Data}");
                }
                status.EncoderPosition = encoderPosition;

                motionResponse = await SendCommandAsync(AmbientViproHead500Command.REPORT_FIRMWARE_INFO);
                // The firmware data is stored as the raw string with no parsing, so an empty reply
                // gives an empty FirmwareInfo rather than an error.
                status.FirmwareInfo = motionResponse.Data;

                // The final status query supplies State and ErrorCode from the reply's status byte
                // rather than its data.
                motionResponse = await SendCommandAsync("#00D\r");
                status.State = motionResponse.Status;
                status.ErrorCode = motionResponse.Error;

                return status;
            }
            catch (Exception exception)
            {
                status.IsServiceError = true;
                status.ServiceErrorMessage = exception.Message;

                return status;
            }
            finally
            {
                commandLock.Release();
            }
        }
        #endregion

        #region CONTROLLER METHODS

        /// <summary>
        /// Disposes the stream before its client and clears both fields, so the next public command
        /// reconnects through its "client is null" check. This is also called from
        /// ReceiveResponseAsync on a read timeout.
        /// </summary>
        public void DisconnectFromTool()
        {
            this.stream?.Dispose();
            this.stream = null;

            this.client?.Dispose();
            this.client = null;
        }

        /// <summary>
        /// Polls the controller status until it reports ready, then sends the command.
        /// </summary>
        private async Task<AllMotionResponse> SendCommandWhenReadyAsync(string command)
        {
            // Polls the status query back-to-back with no delay and no count limit. The loop ends
            // only when a reply has the ready bit set, or when a receive throws, for example after
            // the per-read timeout.
            AllMotionResponse statusResponse;

            do
            {
                statusResponse = await SendCommandAsync("#00D\r");
            }
            while (!statusResponse.IsReady);

            return await SendCommandAsync(command);
        }

        /// <summary>
        /// Appends a carriage return to the given text, sends it as ASCII, flushes, and reads
        /// exactly one reply. It requires a live stream from ConnectAsync and relies on the caller
        /// to keep exchanges from overlapping.
        /// </summary>
        private async Task<AllMotionResponse> SendCommandAsync(string command)
        {
            var request = Encoding.ASCII.GetBytes(command + "\r");
            log.Debug($"Sending Motion Controller command: {command}");

            await stream.WriteAsync(request, 0, request.Length);

            // Flush ensures the command is sent immediately
            await stream.FlushAsync();

            // Read the response
            return await ReceiveResponseAsync();
        }

        /// <summary>
        /// Receives a response from the Viscotec Dispenser.
        ///
        /// The Viscotec Dispenser responds to queries with a string of the form:
        /// /0 STATUS MACHINE_DATA [ETX] ... [LF]
        ///
        /// The header ("/0") is followed by the STATUS byte which encodes the status (ready or busy), and error codes.
        /// This is followed by the data, which ends at the ETX character.
        /// </summary>
        private async Task<AllMotionResponse> ReceiveResponseAsync()
        {
            // NOTE >> ThisI/O is not compatible with cancellation tokens

            int startIndex = -1;
            // startIndex marks the '/' that begins the frame and endIndex the terminating LF; -1
            // means not found yet. received counts the bytes accumulated in receiveBuffer so far
            // in this call.
            int endIndex = -1;
            int received = 0;
            Task<int> readTask = null;
            Task delayTask = null;

            // The response is terminated with a LF (\n = 0X0A = 10), but we can't
            //  use the stream.ReadLine() method, unfortunately, because that will split
            //  lines on both a \r OR a \n -- it doesn't distiguish between CR and LF.

            while (true)
            {
                // Each read appends after the bytes already received, so a reply split across
                // several TCP reads is reassembled in place. A fresh timeout applies to every
                // individual read.
                readTask = this.stream.ReadAsync(receiveBuffer, received, receiveBuffer.Length - received);
                delayTask = Task.Delay(TimeSpan.FromSeconds(config.TimeoutSeconds));

                // The read is raced against a timer because, per the note above, this I/O does not
                // take cancellation tokens. On timeout, closing the underlying socket leaves the
                // stale ReadAsync to fail on its own. The client object is cleared, so later
                // calls will reconnect through the "client is null" check.
                if ((await Task.WhenAny(delayTask, readTask)) == delayTask)
                {
                    DisconnectFromTool();
                    throw new TimeoutException($"Viscotec Tool response timed out");
                }

                // For a faulted read, the original inner exception is rethrown when one is
                // available, so callers see the socket error itself rather than an
                // AggregateException.
                if (readTask.IsFaulted)
                {
                    if (readTask.Exception is null)
                    {
                        throw new IOException($"Failed to receive response from Viscotec Tool");
                    }

                    if (readTask.Exception.InnerException is null)
                    {
                        throw new IOException($"Failed to receive response from Viscotec Tool");
                    }

                    throw readTask.Exception.InnerException;
                }

                var result = readTask.Result;

                // A zero-byte result means the peer closed the connection. It also occurs once the
                // buffer is full, because the requested count is then zero.
                if (result <= 0)
                {
                    throw new IOException($"Syringe tool controller did not respond");
                }

                // Only the newly received bytes are searched for the frame start (47, the '/' of
                // the "/0" header), so any bytes before it are skipped.
                if (startIndex == -1)
                {
                    // Read until start of response
                    for (int i = received; i < received + result; i++)
                    {
                        if (receiveBuffer[i] == 47)
                        {
                            startIndex = i;
                            break;
                        }
                    }
                }

                // The LF search restarts from the frame start on every pass. For example, if one
                // read brings "/0" and a later read brings the rest up to LF, the second pass
                // finds endIndex in the appended bytes.
                if (startIndex >= 0)
                {
                    // Read until end of response
                    for (int i = startIndex; i < received + result; i++)
                    {
                        if (receiveBuffer[i] == 10)
                        {
                            endIndex = i;
                            break;
                        }
                    }
                }

                received += result;

                // The loop keeps reading until both the '/' start and the LF end have been seen.
                if (startIndex < 0 || endIndex <= 0)
                {
                    readTask = null;
                    delayTask = null;
                    continue;
                }

                break;
            }

            // The status byte follows the two-byte "/0" header. Bit 0x20 is the ready flag, and
            // the low four bits carry the error code.
            byte firstCharStatus = this.receiveBuffer[startIndex + 2];
            var IsReady = (firstCharStatus & 0x20) == 0x20;

            var firstCharError = firstCharStatus & 0b1111;

            log.Debug($"{nameof(ReceiveResponseAsync)} :: Error binary: " + Convert.ToString(firstCharStatus, 2).PadLeft(8, '0'));
            log.Debug($"{nameof(ReceiveResponseAsync)} :: Error bits masked: " + Convert.ToString(firstCharError, 2).PadLeft(8, '0'));

            AllMotionError errorCode = AllMotionError.NoError;

            // For example, a status byte of 0x62 gives IsReady true and error bits 0b0010, which
            // is BadCommand. Error values not listed here, such as 0b0100, leave errorCode as
            // NoError.
            switch (firstCharError)
            {
                case 0b0001:
                    errorCode = AllMotionError.InitializationError;
                    break;
                case 0b0010:
                    errorCode = AllMotionError.BadCommand;
                    break;
                case 0b0011:
                    errorCode = AllMotionError.BadOperand;
                    break;
                case 0b0101:
                    errorCode = AllMotionError.CommunicationError;
                    break;
                case 0b0111:
                    errorCode = AllMotionError.NotInitialized;
                    break;
                case 0b1001:
                    errorCode = AllMotionError.Overload;
                    break;
                case 0b1011:
                    errorCode = AllMotionError.NotAllowed;
                    break;
                case 0b1111:
                    errorCode = AllMotionError.Overflow;
                    break;
            }

            // All of the real data comes after the error code, delimeted by comma
            var rawDataStartIndex = startIndex + 3;
            // The data runs from just after the status byte up to the first ETX (byte 3) at or
            // after the frame start. If no ETX is found, IndexOf returns -1, the length is
            // negative and the data becomes an empty string.
            var rawDataLength = Array.IndexOf(this.receiveBuffer, (byte)3, startIndex) - rawDataStartIndex;
            var data = rawDataLength > 0 ? Encoding.ASCII.GetString(this.receiveBuffer, rawDataStartIndex, (int)rawDataLength) : string.Empty;

            var response = new AllMotionResponse(
                IsReady,
                firstCharStatus,
                errorCode,
                data);

            log.Debug($"{nameof(ReceiveResponseAsync)} :: Response: {response}");

            return response;
        }

        /// <summary>
        /// Tries to establish a connection to the Viscotec Dispenser Tool Controller.
        /// </summary>
        private async Task ConnectAsync()
        {
            // This check runs before the lock and outside the retry loop, so a missing provider
            // fails immediately instead of being retried.
            if (this.PhysicalProvider is null)
            {
                throw new InvalidOperationException($"Cannot open connection, serevr must be assigned before connecting");
            }

            // If another connect is already running, this call returns immediately without waiting
            // for that attempt to finish.
            if (! await this.connectionLock.WaitAsync(0))
            {
                log.Debug($"{nameof(ConnectAsync)} :: Connection is already in progress..");
                return;
            }

            try
            {
                // The startup deadline is measured from here across all reconnect attempts, not
                // per attempt.
                var startupTime = DateTime.Now;

                while (true)
                {
                    try
                    {
                        // A tool mismatch throws inside the outer try, so it is only logged and
                        // retried. An unequipped tool therefore ends in the startup
                        // TimeoutException rather than an immediate failure.
                        if (this.physicalProvider.Robot.CurrentTool(false)?.ToolType != ToolType.AmbientViproHead500)
                        {
                            throw new InvalidOperationException($"Cannot open connection, the Viscotec Tool is not equipped");
                        }

                        // Make sure any previous connection is cleaned up
                        this.stream?.Dispose();
                        this.stream = null;

                        this.client?.Dispose();

                        // Socket-level send and receive timeouts use the same configured value as
                        // the read race in ReceiveResponseAsync.
                        this.client = new TcpClient()
                        {
                            SendTimeout = (int)TimeSpan.FromSeconds(config.TimeoutSeconds).TotalMilliseconds,
                            ReceiveTimeout = (int)TimeSpan.FromSeconds(config.TimeoutSeconds).TotalMilliseconds,
                        };

                        log.Info($"{nameof(ConnectAsync)} :: Connecting to Viscotec Tool Controller...");

                        await this.client.ConnectAsync(config.Host, config.Port);

                        // Required delay before first command is sent.
                        await Task.Delay(TimeSpan.FromSeconds(config.FirstCommandDelaySeconds));

                        log.Info($"{nameof(ConnectAsync)} :: Connected to Viscotec Tool Controller.");

                        // The stream is taken only after the post-connect delay, and it is what
                        // SendCommandAsync and ReceiveResponseAsync use from here on.
                        this.stream = client.GetStream();

                        this.stream.WriteTimeout = (int)TimeSpan.FromSeconds(config.TimeoutSeconds).TotalMilliseconds;
                        this.stream.ReadTimeout = (int)TimeSpan.FromSeconds(config.TimeoutSeconds).TotalMilliseconds;

                        // This inner loop retries initialization on the same connection. An
                        // IOException, including the response-error checks below, leaves the loop
                        // at once for a full reconnect. Other exceptions are counted, with a delay
                        // between attempts, and after five the loop exits into the reconnect path.
                        var connectionRetryCount = 0;
                        var connectionRetryAttempts = 5;
                        while (connectionRetryCount < connectionRetryAttempts)
                        {
                            try
                            {
                                log.Info($"{nameof(ConnectAsync)} :: Initializing remote...");

                                // INITIALIZE is sent without first waiting for the ready bit;
                                // every later setup command goes through SendCommandWhenReadyAsync
                                // and waits for the controller to report ready.
                                var response = await SendCommandAsync(AmbientViproHead500Command.INITIALIZE);

                                if (response.Error != AllMotionError.NoError)
                                {
                                    // Response returns OK (soft error)
                                    throw new IOException($"Initialize command returned a response error of {response}");
                                }

                                response = await SendCommandWhenReadyAsync(AmbientViproHead500Command.DEPARTURE_CURRENT);

                                if (response.Error != AllMotionError.NoError)
                                {
                                    // Response returns OK (soft error)
                                    throw new IOException($"Departure current command returned a response error of {response}");
                                }

                                response = await SendCommandWhenReadyAsync(AmbientViproHead500Command.MOTOR_SETUP);

                                if (response.Error != AllMotionError.NoError)
                                {
                                    // Response returns OK (soft error)
                                    throw new IOException($"Motor setup command returned a response error of {response}");
                                }

                                response = await SendCommandWhenReadyAsync(AmbientViproHead500Command.POSITION_SETUP);

                                if (response.Error != AllMotionError.NoError)
                                {
                                    // Response returns OK (soft error)
                                    throw new IOException($"Position setup command returned a response error of {response}");
                                }

                                // The current, threshold and acceleration commands are format
                                // strings filled from the calibration values.
                                response = await SendCommandWhenReadyAsync(string.Format(AmbientViproHead500Command.HOLDING_CURRENT, config.HoldCurrent));

                                if (response.Error != AllMotionError.NoError)
                                {
                                    // Response returns OK (soft error)
                                    throw new IOException($"Holding current command returned a response error of {response}");
                                }

                                response = await SendCommandWhenReadyAsync(string.Format(AmbientViproHead500Command.MOVEMENT_CURRENT, config.MoveCurrent));

                                if (response.Error != AllMotionError.NoError)
                                {
                                    // Response returns OK (soft error)
                                    throw new IOException($"Move current command returned a response error of {response}");
                                }

                                response = await SendCommandWhenReadyAsync(string.Format(AmbientViproHead500Command.ANALOG_THRESHOLD, config.DispenseSignalThreshold));

                                if (response.Error != AllMotionError.NoError)
                                {
                                    // Response returns OK (soft error)
                                    throw new IOException($"Analog threshold command returned a response error of {response}");
                                }

                                response = await SendCommandWhenReadyAsync(AmbientViproHead500Command.ETA);

                                if (response.Error != AllMotionError.NoError)
                                {
                                    // Response returns OK (soft error)
                                    throw new IOException($"Eta command returned a response error of {response}");
                                }

                                response = await SendCommandWhenReadyAsync(string.Format(AmbientViproHead500Command.ACCELERATION, config.Acceleration));

                                if (response.Error != AllMotionError.NoError)
                                {
                                    // Response returns OK (soft error)
                                    throw new IOException($"Acceleration command returned a response error of {response}");
                                }

                                log.Info($"{nameof(ConnectAsync)} :: Remote initialized.");

                                // Success leaves the client and stream open for the caller; this
                                // is the only path that skips the cleanup below.
                                return;
                            }
                            catch (IOException exception)
                            {
                                log.Warn($"{nameof(ConnectAsync)} :: Failed to connect or initialize remote. Will retry.. -- " + exception.Message);
                                break;
                            }
                            catch (Exception exception)
                            {
                                log.Warn($"Initialization attempt {connectionRetryCount + 1} of {connectionRetryAttempts} failed -- {exception.Message}");

                                connectionRetryCount++;

                                if (connectionRetryCount < connectionRetryAttempts)
                                {
                                    await Task.Delay(TimeSpan.FromSeconds(config.ConnectionRetrySeconds));
                                }
                            }
                        }
                    }
                    catch (Exception exp)
                    {
                        log.Error($"{nameof(ConnectAsync)} :: Failure to connect or communicate with Viscotec Dispenser Tool Controller.", exp);
                    }

                    // Close the current connection
                    this.stream?.Dispose();
                    this.stream = null;

                    this.client?.Dispose();
                    this.client = null;

                    var endTime = DateTime.Now.Subtract(startupTime);

                    // The deadline is checked after each failed attempt and before the retry
                    // delay. For example, with a 30-second limit and 5-second retries, attempts
                    // continue until more than 30 seconds have passed since the start, and then a
                    // TimeoutException ends the loop.
                    if (config.ToolControllerStartUpTimeoutSeconds < endTime.TotalSeconds)
                    {
                        throw new TimeoutException($"Failed to in a timely manner connect and initialize with the Viscotec Dispenser Tool Controller");
                    }

                    await Task.Delay(TimeSpan.FromSeconds(config.ConnectionRetrySeconds));
                }
            }
            finally
            {
                // Released in finally, so a timeout or any other exception escaping the loop lets
                // the next caller try to connect.
                this.connectionLock.Release();
            }
        }


        #endregion
    }
}
