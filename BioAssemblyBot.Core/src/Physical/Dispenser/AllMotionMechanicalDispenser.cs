/*
 * Drives a single-line mechanical dispenser whose motor controller is reached over one TCP
 * connection, while dispensing itself is switched by a robot digital output. A tool-change event
 * or any failed send or read starts EstablishConnectionAsync, which rebuilds the socket and runs
 * an initialization sequence, retrying until it succeeds or the mechanical dispense tool is no
 * longer mounted; initComplete gates pressure and parameter calls on that. Every exchange is a
 * SendCommandAsync followed by a ProcessResponse that parses the controller's framed reply, and
 * callers hold motorAccessSemaphore across the pair so that no other caller can read their reply.
 * Pressure is turned into a step rate, and motion programs built from that rate and cached extend
 * and retract parameters are sent only when they change or, in fixed-volume mode, once the next
 * dispense duration is known.
 */
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.AllMotionMechanicalDispenser;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Provider;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.Physical.Dispenser
{
    /// <summary>
    /// Mechanical dispenser driven by an AllMotion motor controller over a TCP connection.
    /// </summary>
    public sealed class AllMotionMechanicalDispenser : IDispenserProvider
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(AllMotionMechanicalDispenser));
        /// <summary>
        /// Held across each command and the read of its reply. SemaphoreSlim is not reentrant, so a
        /// method holding it must call only the private helpers that do not take it:
        /// ApplyMechanicalDispensingParametersAsync, SyncSetMechanicalDispensingParametersAsync,
        /// SendCommandAsync and ProcessResponse.
        /// </summary>
        private readonly SemaphoreSlim motorAccessSemaphore = new SemaphoreSlim(1, 1); // Serves as a mutex, because we only have one network connection
        /// <summary>
        /// Taken with a zero wait in EstablishConnectionAsync, so overlapping reconnect requests
        /// return at once instead of queueing.
        /// </summary>
        private readonly SemaphoreSlim connectionSemaphore = new SemaphoreSlim(1, 1); // Manages connections only
        
        private readonly AllMotionMechanicalDispenseCalibration config;
        private readonly IReadOnlyList<OutputDigitalChannel> outputChannels;
        private readonly IRobotProvider robot;
        /// <summary>
        /// Replaced on every connection attempt and null before the first, so a send before any
        /// attempt fails and that failure itself starts a connection.
        /// </summary>
        private TcpClient client;
        /// <summary>
        /// Set by StartCommunicationThread and used to read which tool is mounted before any motor
        /// exchange.
        /// </summary>
        private IPhysicalProvider physicalProvider;
        /// <summary>
        /// Cache of the last motion parameters sent, compared by
        /// ApplyMechanicalDispensingParametersAsync to skip resending; all zero means nothing is
        /// known to be loaded. In fixed-volume mode these hold requested values instead, which
        /// SetNextDispenseDuration sends.
        /// </summary>
        private int retractSpeed = 0;
        private int retractLength = 0;
        private int dispenseSpeed = 0;
        private int extendSpeed = 0;
        private int extendLength = 0;
        /// <summary>
        /// Set by SetNextDispenseDuration and multiplied by the dispense rate in
        /// SyncSetMechanicalDispensingParametersAsync to size the dispense move.
        /// </summary>
        private double nextDispenseDurationMilliseconds = 0.0;
        /// <summary>
        /// Cleared when a connection attempt begins and set only after the whole initialization
        /// sequence succeeds; while false, SetPressureAsync returns false and
        /// SetMechanicalDispensingParametersAsync throws.
        /// </summary>
        private bool initComplete = false;
        /// <summary>
        /// One slot because AirLineCount is 1. It holds the last requested pressure, not a hardware
        /// reading, and the same array is passed as both pressure arguments of the event.
        /// </summary>
        private readonly double[] pressureSettings = new double[1];
        private readonly double maximumPressure;
        private readonly double minimumPressure;

        /// <summary>
        /// Backing delegate updated without a lock by the accessors below; raised through
        /// Utilities.HandleBeginInvoke each time SetPressureAsync records a pressure.
        /// </summary>
        private EventHandler<DispenserEventArgs> pressureChangedDelegate;
        public event EventHandler<DispenserEventArgs> PressureChanged
        {
            add
            {
                // Optimistic update: the combined delegate is built from a snapshot and swapped in
                // only if the field still holds that snapshot. If another thread changed it
                // meanwhile, CompareExchange returns the newer value and the loop retries against
                // it, so no concurrent add or remove is lost.
                var handler = this.pressureChangedDelegate;
                EventHandler<DispenserEventArgs> testHandler;
                do
                {
                    testHandler = handler;
                    EventHandler<DispenserEventArgs> newHandler = (EventHandler<DispenserEventArgs>)Delegate.Combine(testHandler, value);
                    handler = Interlocked.CompareExchange(ref this.pressureChangedDelegate, newHandler, testHandler);
                } while (handler != testHandler);
            }
            remove
            {
                // Same compare-and-swap retry as add, using Delegate.Remove; removing a handler
                // that is not present leaves the list unchanged and the swap still succeeds.
                var handler = this.pressureChangedDelegate;
                EventHandler<DispenserEventArgs> testHandler;
                do
                {
                    testHandler = handler;
                    EventHandler<DispenserEventArgs> newHandler = (EventHandler<DispenserEventArgs>)Delegate.Remove(testHandler, value);
                    handler = Interlocked.CompareExchange(ref this.pressureChangedDelegate, newHandler, testHandler);
                } while (handler != testHandler);
            }
        }

        /// <summary>
        /// Raised by EstablishConnectionAsync once the mechanical dispense tool is seen, before the
        /// socket is opened, always with DispenserState.Good.
        /// </summary>
        private EventHandler<DispenserEventArgs> stateChangedDelegate;
        public event EventHandler<DispenserEventArgs> StateChanged
        {
            add
            {
                // Lock-free add, the same pattern as the PressureChanged accessor.
                var handler = this.stateChangedDelegate;
                EventHandler<DispenserEventArgs> testHandler;
                do
                {
                    testHandler = handler;
                    EventHandler<DispenserEventArgs> newHandler = (EventHandler<DispenserEventArgs>)Delegate.Combine(testHandler, value);
                    handler = Interlocked.CompareExchange(ref this.stateChangedDelegate, newHandler, testHandler);
                } while (handler != testHandler);
            }
            remove
            {
                // Lock-free remove, mirroring the PressureChanged accessor.
                var handler = this.stateChangedDelegate;
                EventHandler<DispenserEventArgs> testHandler;
                do
                {
                    testHandler = handler;
                    EventHandler<DispenserEventArgs> newHandler = (EventHandler<DispenserEventArgs>)Delegate.Remove(testHandler, value);
                    handler = Interlocked.CompareExchange(ref this.stateChangedDelegate, newHandler, testHandler);
                } while (handler != testHandler);
            }
        }

        /// <summary>
        /// Only one output channel is accepted, matching AirLineCount. The pressure checks run
        /// after the fields are stored and read them back through the properties: minPressure 0
        /// with maxPressure 0 throws for maxPressure, while 0 and 10 pass.
        /// </summary>
        public AllMotionMechanicalDispenser(AllMotionMechanicalDispenseCalibration config, double minPressure, double maxPressure, IRobotProvider robot, OutputDigitalChannel channel)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.outputChannels = new OutputDigitalChannel[] { channel ?? throw new ArgumentNullException(nameof(channel)) };
            this.robot = robot ?? throw new ArgumentNullException(nameof(robot));
            this.minimumPressure = minPressure;
            this.maximumPressure = maxPressure;
            if (this.MinimumPressure < 0)
            {
                throw new ArgumentException("Argument cannot be less than zero.", "minPressure");
            }

            if (this.MaximumPressure <= minPressure)
            {
                throw new ArgumentException("Argument must be greater than minPressure.", "maxPressure");
            }
        }

        /// <summary>
        /// Gets the maximum pressure which can be provided by this <see cref="IDispenserProvider"/>.
        /// </summary>
        public double MaximumPressure => this.maximumPressure;

        /// <summary>
        /// Gets the minimum pressure which can be provided by this <see cref="IDispenserProvider"/>.
        /// </summary>
        public double MinimumPressure => this.minimumPressure;

        /// <summary>
        /// Number of lines this dispenser controls
        /// </summary>
        public int AirLineCount => 1;

        /// <summary>
        /// Gets the pressures active on this <see cref="IDispenserProvider"/>.
        /// </summary>
        public IEnumerable<double> PressureSettings => this.pressureSettings;

        /// <summary>
        /// Status of the dispenser, as a whole.
        /// </summary>
        public DispenserState DispenserState => DispenserState.Good;

        /// <summary>
        /// Gets the output channels represented by this <see cref="IDispenserProvider"/>.
        /// </summary>
        public IEnumerable<OutputDigitalChannel> OutputChannels => this.outputChannels;

        /// <summary>
        /// AllMotionMechanicalDispense interface does not support logging.
        /// </summary>
        public PressureMonitoringLogEntry[,] PressureMonitoringLog => new PressureMonitoringLogEntry[0,0];

        /// <summary>
        /// Stores the physical provider so we can monitor tool changes and automatically reconnect when the mechanical dispenser is attached.
        /// </summary>
        public void StartCommunicationThread(IPhysicalProvider physicalProvider)
        {
            log.Debug($"{nameof(StartCommunicationThread)}()");
           
            // The provider is only stored and subscribed to here; no connection is opened until a
            // tool change is reported or a send or read fails.
            this.physicalProvider = physicalProvider ?? throw new ArgumentNullException(nameof(physicalProvider));
            this.physicalProvider.RobotToolChanged += HandleRobotToolChanged;
        }

        private void HandleRobotToolChanged(object sender, RobotToolIdentifiedEventArgs e)
        {
            // Every tool change starts an attempt without awaiting it, so this handler returns at
            // once; the attempt exits early if one is already running or if the mounted tool is
            // not the mechanical dispenser.
            var task = Task.Run(this.EstablishConnectionAsync);
        }

        /// <summary>
        /// Gets the current motion status of the motor.
        /// </summary>
        public AllMotionStatus GetStatus() => GetStatusAsync().Result;
            
        /// <summary>
        /// Gets the current motion status of the motor.
        /// </summary>
        public async Task<AllMotionStatus> GetStatusAsync()
        {
            // Unlike the other public calls, a lock timeout here and every failure below are
            // returned inside the status object as IsServiceError with a message rather than
            // thrown; the synchronous GetStatus blocks on this same task.
            if (!(await this.motorAccessSemaphore.WaitAsync(TimeSpan.FromSeconds(this.config.TimeoutSeconds))))
            {
                return new AllMotionStatus { IsServiceError = true, ServiceErrorMessage = $"Unable to acquire the motor access semaphore within {this.config.TimeoutSeconds} seconds." };
            }

            // Filled field by field as each query succeeds; if one throws, the catch marks this
            // partial result as a service error and returns what had been read.
            AllMotionStatus ret = new AllMotionStatus { };
            try
            {
                // These early returns sit inside the try, so the finally still releases the
                // semaphore.
                if (!(this.robot.IsConnected))
                {
                    log.Error("GetStatusAsync() robot is not connected.");
                    return new AllMotionStatus { IsServiceError = true, ServiceErrorMessage = "GetStatusAsync() robot is not connected." };
                }

                if (this.physicalProvider == null)
                {
                    log.Error("GetStatusAsync() physical provider is not connected.");
                    return new AllMotionStatus { IsServiceError = true, ServiceErrorMessage = "GetStatusAsync() physical provider is not connected." };
                }

                var currentTool = this.physicalProvider.Robot.CurrentTool(false);
                // A null tool fails this check too, because the null-conditional yields null,
                // which is never equal to AmbientMechanicalDispense.
                if (currentTool?.ToolType != ToolType.AmbientMechanicalDispense)
                {
                    log.Error("GetStatusAsync() current robot tool is not compatible.");
                    return new AllMotionStatus { IsServiceError = true, ServiceErrorMessage = "GetStatusAsync() current robot tool is not compatible." };
                }

                // Grab the CP (commanded position)
                await this.SendCommandAsync($"Z{this.config.MotorAxisNumber}", true);
                // SendCommandAsync polls RS until ready and then sends; the reply to the command
                // itself is read here, and it must be read before the next send.
                var response = this.ProcessResponse();
                if (!int.TryParse(response.Data, out int cp))
                {
                    throw new IOException("Unable to parse CP data: " + response.Data);
                }

                ret.CommandedPosition = cp;
                log.Info($"Motor #{this.config.MotorAxisNumber} position: {cp}");

                // Grab the IP (Digital inputs)
                await this.SendCommandAsync($"IP{this.config.MotorAxisNumber}", true);
                response = this.ProcessResponse();
                if (!int.TryParse(response.Data, out int ip))
                {
                    throw new IOException("Unable to parse IP data: " + response.Data);
                }

                ret.DigitalInputs = ip;
                
                // Grab the AL (analog limits)
                await this.SendCommandAsync($"AL{this.config.MotorAxisNumber}", true);
                response = this.ProcessResponse();
                var rawResults = response.Data.Split(',');
                if (rawResults.Length != 4)
                {
                    throw new IOException("Unable to parse analog limit data: " + response.Data);
                }

                var results = new int[4];
                for (int i = 0; i < 4; i++)
                {
                    if (!int.TryParse(rawResults[i], out results[i]))
                    {
                        throw new IOException("Unable to parse analog limit data: " + response.Data);
                    }
                }

                // The four values arrive in reverse of how they are stored: the first is the upper
                // limit and the last is analog input 1.
                ret.AnalogInput1 = results[3];
                ret.AnalogInput2 = results[2];
                ret.AnalogInputLowerLimit = results[1];
                ret.AnalogInputUpperLimit = results[0];

                // Now grab the AN (analog thresholds)
                await this.SendCommandAsync($"AN{this.config.MotorAxisNumber}", true);
                response = this.ProcessResponse();
                rawResults = response.Data.Split(',');
                if (rawResults.Length != 8)
                {
                    throw new IOException("Unable to parse analog input data: " + response.Data);
                }

                var values = new int[2];
                // The reply has eight values, two per axis, and the loop takes the configured
                // axis's pair. For MotorAxisNumber 2, i runs over 2 and 3, so values[0] = raw[2]
                // and values[1] = raw[3], then stored swapped into thresholds 2 and 1. An axis
                // outside 1 to 4 indexes past the array, and the catch turns that into a service
                // error.
                for (int i = (this.config.MotorAxisNumber - 1) * 2; i < (this.config.MotorAxisNumber - 1) * 2 + 2; i++)
                {
                    if (!int.TryParse(rawResults[i], out values[i - ((this.config.MotorAxisNumber - 1) * 2)]))
                    {
                        throw new IOException("Unable to parse analog input data: " + response.Data);
                    }
                }

                ret.AnalogThreshold1 = values[1];
                ret.AnalogThreshold2 = values[0];

                // Get the VE (vel mode speed)
                await this.SendCommandAsync($"VE{this.config.MotorAxisNumber}", true);
                response = this.ProcessResponse();
                if (!int.TryParse(response.Data, out int ve))
                {
                    throw new IOException("Unable to parse VE data: " + response.Data);
                }

                ret.VelocityModeSpeed = ve;

                // Get the VR (firmware version)
                await this.SendCommandAsync("VR", true);
                response = this.ProcessResponse();
                // The VR reply is not parsed; its data text is stored as it arrived.
                ret.FirmwareInfo = response.Data;

                // Get the RS
                await this.SendCommandAsync("RS", true);
                response = this.ProcessResponse();
                // For RS only the status byte is used: its decoded state and error code are kept
                // and the data is ignored.
                ret.State = response.Status;
                ret.ErrorCode = response.Error;
            }
            catch(Exception ex)
            {
                // Parse failures thrown here do not start a reconnect; failures raised inside
                // SendCommandAsync or ProcessResponse already did before reaching this catch.
                ret.IsServiceError = true;
                ret.ServiceErrorMessage = ex.Message;
            }
            finally
            {
                this.motorAccessSemaphore.Release();
            }

            return ret;
        }

        /// <summary>
        /// Reads one framed reply: a frame starts at the first 0x2F byte and ends at the next 0x0A
        /// byte after it, the status byte is two past the start, and data begins one byte later.
        /// Reads append into a fresh 1024-byte buffer until both markers are found or
        /// TimeoutSeconds pass.
        /// </summary>
        private AllMotionResponse ProcessResponse()
        {
            try
            {
                var networkStream = this.client.GetStream();
                // Overall deadline for the loop; each single read is also raced against its own
                // full-length delay, so one stalled read throws TimeoutException even when time is
                // left.
                var timer = DateTime.Now;
                int startIndex = -1;
                int endIndex = -1;
                int bytesRead = 0;
                var buffer = new byte[1024];
                while (DateTime.Now.Subtract(timer).TotalSeconds < this.config.TimeoutSeconds)
                {
                    var task = networkStream.ReadAsync(buffer, bytesRead, buffer.Length- bytesRead);
                    var delayTask = Task.Delay(TimeSpan.FromSeconds(this.config.TimeoutSeconds));
                    // Blocks the calling thread on WhenAny; when the delay wins, the pending read
                    // is left running and the timeout goes to the catch below.
                    if (Task.WhenAny(task, delayTask).Result == delayTask)
                    {
                        throw new TimeoutException("Timeout while processing response.");
                    }
                    else
                    {
                        // The offset advances by each read's count so later reads append after
                        // earlier ones.
                        bytesRead += task.Result;
                    }

                    // The start marker is searched only until found; after that, each pass rescans
                    // from it for the end marker over all bytes read so far.
                    if (startIndex == -1)
                    {
                        for (int i = 0; i < bytesRead; i++)
                        {
                            if (buffer[i] == 0x2F)
                            {
                                startIndex = i;
                                break;
                            }
                        }
                    }

                    if (startIndex >= 0)
                    {
                        for (int i = startIndex; i < bytesRead; i++)
                        {
                            if (buffer[i] == 0x0A)
                            {
                                endIndex = i;
                                break;
                            }
                        }
                    }

                    if (startIndex >= 0 && endIndex > 0)
                    {
                        break;
                    }
                }

                // Time ran out without a complete frame; the message says whether nothing arrived
                // or includes the partial text received.
                if (startIndex < 0 || endIndex < 0)
                {
                    if (bytesRead <= 0)
                    {
                        throw new TimeoutException("Timeout while waiting for any response.");
                    }
                    else
                    {
                        var response = Encoding.ASCII.GetString(buffer, 0, bytesRead).TrimEnd();
                        throw new TimeoutException("Data not found in response: " + response);
                    }
                }

                // Example: a status byte of 0b00100011 gives isBusy true from bit 5 and error bits
                // 3, which the switch maps to BadOperand.
                byte statusByte = buffer[startIndex + 2];
                bool isBusy = (statusByte & 0b00100000) == 0b00100000;
                int errorbits = statusByte & 0b00001111;
                log.Debug("Raw status byte: " + Convert.ToString(statusByte, 2).PadLeft(8, '0'));
                log.Debug("Raw error bits: " + Convert.ToString(errorbits, 2).PadLeft(8, '0'));
                var error = AllMotionError.NoError;
                // Codes with no case, such as 0x04, leave the result at NoError.
                switch(errorbits)
                {
                    case 0x01: error = AllMotionError.InitializationError; break;
                    case 0x02: error = AllMotionError.BadCommand; break;
                    case 0x03: error = AllMotionError.BadOperand; break;
                    case 0x05: error = AllMotionError.CommunicationError; break;
                    case 0x07: error = AllMotionError.NotInitialized; break;
                    case 0x09: error = AllMotionError.Overload; break;
                    case 0x0B: error = AllMotionError.NotAllowed; break;
                    case 0x0F: error = AllMotionError.Overflow; break;
                }

                // Data ends at the first 0x03 byte after the status byte if one exists, otherwise
                // at the end marker. Example: start at 4 and end at 12 with no 0x03 gives data
                // from index 7, five bytes long.
                int dataStart = startIndex + 3;
                int etx = Array.IndexOf<byte>(buffer, 0x03, startIndex + 3);
                string responseData;
                if (etx > 0)
                {
                    responseData = Encoding.ASCII.GetString(buffer, dataStart, etx - dataStart);
                }
                else
                {
                    responseData = Encoding.ASCII.GetString(buffer, dataStart, endIndex - dataStart);
                }

                var parsedResponse = new AllMotionResponse(isBusy, statusByte, error, responseData);
                log.Debug($"{nameof(ProcessResponse)} success: {parsedResponse}");
                return parsedResponse;
            }
            catch (Exception)
            {
                // Every read failure, a plain timeout included, starts a background reconnect
                // before rethrowing; if one is already running it returns at once.
                var task = Task.Run(this.EstablishConnectionAsync);
                throw;
            }
        }

        /// <summary>
        /// Pressure times PressureToStepRateScalar, truncated to int, is the step rate: 2.5 with a
        /// scalar of 400 gives 1000. A bad index throws before any task starts, a lock timeout
        /// faults the returned task, and other failures or a missing connection return false.
        /// </summary>
        public Task<bool> SetPressureAsync(double pressure, int dispenserIndex)
        {
            if (dispenserIndex != 0)
            {
                throw new ArgumentException($"Only dispenser index of 0 is supported (index {dispenserIndex} was requested.)", nameof(dispenserIndex));
            }

            return Task.Run(async () =>
            {
                if (!this.initComplete)
                {
                    log.Warn($"Will not process {nameof(SetPressureAsync)}() because we have not successfully connected to the dispenser.");
                    return false;
                }

                if (!(await this.motorAccessSemaphore.WaitAsync(TimeSpan.FromSeconds(this.config.TimeoutSeconds))))
                {
                    throw new TimeoutException("Unable to acquire the motor access semaphore in a timely fashion.");
                }

                try
                {
                    // With another tool mounted the motor is not contacted; the value is only
                    // stored and announced.
                    var currentTool = this.physicalProvider.Robot.CurrentTool(false);
                    if (currentTool?.ToolType != ToolType.AmbientMechanicalDispense)
                    {
                        this.pressureSettings[dispenserIndex] = pressure;
                        Utilities.HandleBeginInvoke(this.pressureChangedDelegate, new DispenserEventArgs(this.pressureSettings, this.pressureSettings, this.MaximumPressure, this.MinimumPressure, DispenserState.Good, this.outputChannels));
                        return true;
                    }

                    // The robot's output for the dispense channel tells whether a dispense is
                    // running and picks the path: zero stops, nonzero while dispensing changes the
                    // running speed, nonzero while idle loads a full program.
                    bool isDispensing = this.robot.GetDigitalOutput(this.outputChannels[0].Channel);
                    if (pressure == 0.0)
                    {
                        // When the output is on, it is switched off and WaitForRetractSeconds
                        // waited before %CLEAR, which is sent without polling RS for ready.
                        if (isDispensing)
                        {
                            log.Debug($"{nameof(SetPressureAsync)}(0) - doing retract, sleeping for {this.config.WaitForRetractSeconds} seconds...");
                            await this.robot.SetOutputAsync(this.outputChannels[0].Channel, false);
                            await Task.Delay(TimeSpan.FromSeconds(this.config.WaitForRetractSeconds));
                        }

                        await this.SendCommandAsync("%CLEAR", false);
                        this.ProcessResponse();
                    }
                    else if (isDispensing)
                    {
                        // Only the running velocity changes on this path; the cached program
                        // parameters stay as they were.
                        double speed = pressure * this.config.PressureToStepRateScalar; // Convert pressure to units "steps/second"
                        await this.SendCommandAsync($"VA{(int)speed}", true);
                        this.ProcessResponse();
                    }
                    else
                    {
                        // MA comes first; the program then uses the configured default extend and
                        // retract values with the derived rate and is sent only if these differ
                        // from the cache.
                        await this.SendCommandAsync("MA", true);
                        this.ProcessResponse();
                        await this.ApplyMechanicalDispensingParametersAsync(
                                this.config.DefaultRetractVelocity,
                                this.config.DefaultRetractSteps,
                                (int)(pressure * this.config.PressureToStepRateScalar),
                                this.config.DefaultExtendVelocity,
                                this.config.DefaultExtendSteps);
                    }

                    // Stored and announced only after the motor exchange succeeds; on an exception
                    // the previous value stays and false is returned.
                    this.pressureSettings[dispenserIndex] = pressure;
                    Utilities.HandleBeginInvoke(this.pressureChangedDelegate, new DispenserEventArgs(this.pressureSettings, this.pressureSettings, this.MaximumPressure, this.MinimumPressure, DispenserState.Good, this.outputChannels));
                    return true;
                }
                catch (Exception ex)
                {
                    log.Error($"{nameof(SetPressureAsync)} - failure", ex);
                    return false;
                }
                finally
                {
                    this.motorAccessSemaphore.Release();
                }
            });
        }

        /// <summary>
        /// Resets the last set extend and retract positions.
        /// </summary>
        private void ResetMechanicalDepositionParameters()
        {
            // Zeroing forces the next ApplyMechanicalDispensingParametersAsync call to resend,
            // unless that call also asks for all zeros.
            this.retractSpeed = 0;
            this.retractLength = 0;
            this.dispenseSpeed = 0;
            this.extendSpeed = 0;
            this.extendLength = 0;
        }

        /// <summary>
        /// Sends the extend, dispense and retract parameters to the motor when they differ from the last ones sent.
        /// </summary>
        private async Task ApplyMechanicalDispensingParametersAsync(int retractRate, int retractLength, int dispenseRate, int extendRate, int extendLength)
        {
            // We only try to set the parameters if they're different
            if (retractRate == this.retractSpeed &&
                retractLength == this.retractLength &&
                dispenseRate == this.dispenseSpeed &&
                extendRate == this.extendSpeed &&
                extendLength == this.extendLength)
            {
                // Callers hold motorAccessSemaphore, so the cache comparison and the sends below
                // are not interleaved with another exchange.
                return;
            }

            // Extend and retract segments are added only when both their rate and length are above
            // zero; the dispense segment is always present, using StepsPerMove as its length.
            var format = new StringBuilder();
            format.Append("SY");
            format.Append("SA");
            format.AppendFormat("SJC{0}=);", this.config.MotorAxisNumber);
            if (retractRate > 0 && retractLength > 0)
            {
                format.AppendFormat("SDC{0}=", retractRate);
                format.AppendFormat("SEC=-{0}", retractLength);
            }

            format.AppendFormat("SNL1,{0}", this.config.MotorAxisNumber);
            if (extendRate > 0 && extendLength > 0)
            {
                format.AppendFormat("SDC{0}=", extendRate);
                format.AppendFormat("SBC{0}=#", extendLength);
            }

            format.AppendFormat("SDC{0}=", dispenseRate);
            format.Append('g');
            format.AppendFormat("SBC{0}=#", this.config.StepsPerMove);
            format.AppendFormat("SNL0,{0}", this.config.MotorAxisNumber);
            format.Append("SZ");
            format.Append("SQ");
            format.Append('R');
            await this.SendCommandAsync(format.ToString(), true);
            // Two seconds pass before the first program's reply is read.
            await Task.Delay(2000);
            this.ProcessResponse();

            // Second program: the same extend and dispense segments, without SA and without the
            // retract segment.
            format.Clear();
            format.Append("SY");
            format.AppendFormat("SJC{0}=);", this.config.MotorAxisNumber);
            format.AppendFormat("SNL1,{0}", this.config.MotorAxisNumber);
            if (extendRate > 0 && extendLength > 0)
            {
                format.AppendFormat("SDC{0}=", extendRate);
                format.AppendFormat("SBC{0}=#", extendLength);
            }

            format.AppendFormat("SDC{0}=", dispenseRate);
            format.Append('g');
            format.AppendFormat("SBC{0}=#", this.config.StepsPerMove);
            format.AppendFormat("SNL0,{0}", this.config.MotorAxisNumber);
            format.Append("SZ");
            format.Append("SQ");
            format.Append('R');
            await this.SendCommandAsync(format.ToString(), true);
            this.ProcessResponse();

            // The cache is updated only after both replies are read, so a failed exchange keeps
            // the old values and the next call sends again.
            this.retractSpeed = retractRate;
            this.retractLength = retractLength;
            this.dispenseSpeed = dispenseRate;
            this.extendSpeed = extendRate;
            this.extendLength = extendLength;
        }

        /// <summary>
        /// Sets the AllMotion motor extend and retract parameters for dispensing operations.
        /// </summary>
        public async Task SetMechanicalDispensingParametersAsync(double extendLength, double extendRate, double dispenseRate, double retractLength, double retractRate)
        {
            // Arguments arrive in a different order from the private helpers and are mapped by
            // name; each cast truncates, so 99.9 becomes 99. In fixed-volume mode the values are
            // only cached, with no init check or lock, for SetNextDispenseDuration to send.
            if (this.config.EnableFixedVolumeDispense)
            {
                this.retractSpeed = (int)retractRate;
                this.retractLength = (int)retractLength;
                this.dispenseSpeed = (int)dispenseRate;
                this.extendSpeed = (int)extendRate;
                this.extendLength = (int)extendLength;
                return;
            }

            if (!this.initComplete)
            {
                throw new Exception("Cannot set dispensing parameters, connection is not complete");
            }

            // The lock covers the whole compare-and-send so no other exchange reads these replies.
            if (!(await this.motorAccessSemaphore.WaitAsync(TimeSpan.FromSeconds(this.config.TimeoutSeconds))))
            {
                throw new TimeoutException("Unable to acquire the connection semaphore in a timely fashion.");
            }

            try
            {
                log.Debug($"{nameof(SetMechanicalDispensingParametersAsync)} processing needed updates.");
                await this.ApplyMechanicalDispensingParametersAsync((int)retractRate, (int)retractLength, (int)dispenseRate, (int)extendRate, (int)extendLength);
            }
            finally
            {
                this.motorAccessSemaphore.Release();
            }
        }

        public Task<double> GetPressureAsync(int dispenserIndex)
        {
            log.Debug($"{nameof(GetPressureAsync)}");
            // Returns the last requested value rather than a hardware reading; any index other
            // than 0 gives 0.0 without error.
            return Task.FromResult(dispenserIndex == 0 ? this.pressureSettings[0] : 0.0);
        }

        /// <summary>
        /// Starts a dispense operation.
        /// </summary>
        /// <param name="dispenserIndex">Dispenser index to start.</param>
        public Task DispenseAsync(int dispenserIndex)
        {
            log.Debug($"{nameof(DispenseAsync)}");
            // Dispensing is switched only through the robot's digital output; the index is ignored
            // and the motor is not contacted here.
            return this.robot.SetOutputAsync(this.outputChannels[0].Channel, true);
        }

        /// <summary>
        /// Stops a dispense operation.
        /// </summary>
        /// <param name="dispenserIndex">Dispenser index to stop.</param>
        public Task StopDispensingAsync(int dispenserIndex)
        {
            log.Debug($"{nameof(StopDispensingAsync)}");
            // Switches the same output off; unlike SetPressureAsync(0), there is no retract wait
            // or %CLEAR.
            return this.robot.SetOutputAsync(this.outputChannels[0].Channel, false);
        }

        public Task ResetPressureAsync()
        {
            log.Debug($"{nameof(ResetPressureAsync)}");
            // Takes the zero-pressure path of SetPressureAsync, including the retract wait when
            // the output is still on.
            return this.SetPressureAsync(0.0, 0);
        }

        public Task ResetAsync()
        {
            log.Debug($"{nameof(ResetAsync)}");

            // Both tasks start without waiting on each other; the combined task completes when
            // both do and faults if either faults.
            var dispenseTask = this.robot.SetOutputAsync(this.outputChannels[0].Channel, false);
            var pressureDeactivateTask = this.SetPressureAsync(0.0, 0);

            return Task.WhenAll(dispenseTask, pressureDeactivateTask);
        }

        /// <summary>
        /// Moves the plunger up the specified number of steps.
        /// </summary>
        /// <param name="steps">Number of steps to travel</param>
        public async Task JogPlungerUpAsync(long steps)
        {
            if (!(await this.motorAccessSemaphore.WaitAsync(TimeSpan.FromSeconds(this.config.TimeoutSeconds))))
            {
                throw new TimeoutException("Unable to acquire the motor access semaphore in a timely fashion.");
            }

            try
            {
                // The AL reply is only logged. Up sends a negative step count at DefaultVelocity
                // and down sends it positive; the count goes out as given, with no range check.
                await this.SendCommandAsync($"AL{this.config.MotorAxisNumber}", true);
                var response = this.ProcessResponse();
                log.Debug($"{nameof(JogPlungerUpAsync)}({steps}) - {response.Data}");
                await this.SendCommandAsync($"JA{this.config.MotorAxisNumber}, {this.config.DefaultVelocity}, -{steps}", true);
                this.ProcessResponse();
            }
            finally
            {
                this.motorAccessSemaphore.Release();
            }
        }

        /// <summary>
        /// Moves the plunger down the specified number of steps.
        /// </summary>
        /// <param name="steps">Number of steps to travel</param>
        public async Task JogPlungerDownAsync(long steps)
        {
            if (!(await this.motorAccessSemaphore.WaitAsync(TimeSpan.FromSeconds(this.config.TimeoutSeconds))))
            {
                throw new TimeoutException("Unable to acquire the motor access semaphore in a timely fashion.");
            }

            try
            {
                await this.SendCommandAsync($"AL{this.config.MotorAxisNumber}", true);
                var response = this.ProcessResponse();
                log.Debug($"{nameof(JogPlungerDownAsync)}({steps}) - {response.Data}");
                // Same sequence as JogPlungerUpAsync, with the step count sent positive.
                await this.SendCommandAsync($"JA{this.config.MotorAxisNumber}, {this.config.DefaultVelocity}, {steps}", true);
                this.ProcessResponse();
            }
            finally
            {
                this.motorAccessSemaphore.Release();
            }
        }

        /// <summary>
        /// Synchronous. The duration is stored in every case; in fixed-volume mode only, the cached
        /// parameters are then sent with a dispense length of duration times dispense rate, so 1500
        /// ms at 800 steps per second gives 1200 steps.
        /// </summary>
        public void SetNextDispenseDuration(double dispenseDurationMilliseconds)
        {
            this.nextDispenseDurationMilliseconds = dispenseDurationMilliseconds;
            if (!this.config.EnableFixedVolumeDispense)
            {
                log.Info($"{nameof(SetNextDispenseDuration)} - fixed volume dispense is disabled, skipping volume calculation");
                return;
            }

            // Blocks until the program is sent, holding motorAccessSemaphore for the exchange.
            if (!this.motorAccessSemaphore.Wait(TimeSpan.FromSeconds(this.config.TimeoutSeconds)))
            {
                throw new TimeoutException("Unable to acquire the motor access semaphore in a timely fashion.");
            }

            try
            {
                // Blocks until the send and its delayed reply read finish; an exception from the
                // task surfaces wrapped in AggregateException.
                this.SyncSetMechanicalDispensingParametersAsync(this.retractSpeed, this.retractLength, this.dispenseSpeed, this.extendSpeed, this.extendLength).Wait();
            }
            finally
            {
                this.motorAccessSemaphore.Release();
            }
        }

        /// <summary>
        /// Connects to the motor and initializes it, retrying after errors until it succeeds
        /// or the dispensing tool is no longer attached.
        /// </summary>
        private async Task EstablishConnectionAsync()
        {
            // Zero timeout: a second caller returns at once. This also covers reconnects started
            // by failing sends and reads inside this method, which exit here because the semaphore
            // is still held.
            if (!(await this.connectionSemaphore.WaitAsync(0)))
            {
                log.Debug($"{nameof(EstablishConnectionAsync)} - a connection attempt is already in progress.");
                return;
            }

            // Pressure and parameter calls are refused from here until the sequence completes.
            this.initComplete = false;
            try
            {
                // Retries every ConnectionRetrySeconds after any failure; the loop ends only by
                // returning, when initialization succeeds or the mechanical dispense tool is not
                // mounted.
                while (true)
                {
                    try
                    {
                        if (!(await this.motorAccessSemaphore.WaitAsync(TimeSpan.FromSeconds(this.config.TimeoutSeconds))))
                        {
                            throw new TimeoutException("Unable to acquire the connection semaphore in a timely fashion.");
                        }

                        try
                        {
                            // Clears the parameter cache, because the controller may have lost its
                            // program. In fixed-volume mode the cached values are the requested
                            // ones and are always resent in full, so they are kept.
                            if (!this.config.EnableFixedVolumeDispense)
                            {
                                this.ResetMechanicalDepositionParameters();
                            }
                            var currentTool = this.physicalProvider.Robot.CurrentTool(false);
                            if (currentTool?.ToolType != ToolType.AmbientMechanicalDispense)
                            {
                                // Leaves initComplete false; a later tool change starts a new
                                // attempt.
                                return;
                            }

                            // Raised before the socket is opened, so listeners see Good even if
                            // this attempt then fails.
                            Utilities.HandleBeginInvoke(this.stateChangedDelegate, new DispenserEventArgs(this.pressureSettings, this.pressureSettings, this.MaximumPressure, this.MinimumPressure, DispenserState.Good, this.outputChannels));
                            // The old socket is disposed before the new one is made; timeouts are
                            // in milliseconds, so TimeoutSeconds 5 gives 5000.
                            this.client?.Dispose();
                            this.client = new TcpClient
                            {
                                SendTimeout = (int)TimeSpan.FromSeconds(this.config.TimeoutSeconds).TotalMilliseconds,
                                ReceiveTimeout = (int)TimeSpan.FromSeconds(this.config.TimeoutSeconds).TotalMilliseconds
                            };

                            log.Info("Connection attempting...");
                            await this.client.ConnectAsync(this.config.Host, this.config.Port);
                            log.Info("Connection established!");

                            // %CLEAR goes first without polling RS for ready; each later command
                            // polls until ready, and every reply must carry NoError or the attempt
                            // fails with IOException.
                            await this.SendCommandAsync("%CLEAR", false);
                            var response = this.ProcessResponse();
                            if(response.Error != AllMotionError.NoError)
                            {
                                throw new IOException($"%CLEAR command response is not NoError: {response}.");
                            }

                            await this.SendCommandAsync("EF2,5", true);
                            // Two seconds pass before the EF2,5 reply is read.
                            await Task.Delay(2000);
                            response = this.ProcessResponse();
                            if(response.Error != AllMotionError.NoError)
                            {
                                throw new IOException($"'EF2,5' command response is not NoError: {response}.");
                            }

                            // Any other LimitPolarity value throws, which is caught and retried
                            // like a communication failure.
                            switch (this.config.LimitPolarity)
                            {
                                case LimitPolarity.NormallyClosed:
                                    await this.SendCommandAsync($"SL1,{this.config.MotorAxisNumber}", true);
                                    break;
                                case LimitPolarity.NormallyOpen:
                                    await this.SendCommandAsync($"SL0,{this.config.MotorAxisNumber}", true);
                                    break;
                                default:
                                    throw new ArgumentOutOfRangeException();
                            }

                            response = this.ProcessResponse();
                            if(response.Error != AllMotionError.NoError)
                            {
                                throw new IOException($"SL...1 command response is not NoError: {response}.");
                            }

                            // DisableAxisLimits chooses LD2, otherwise LD3.
                            if (this.config.DisableAxisLimits)
                            {
                                await this.SendCommandAsync($"LD2,{this.config.MotorAxisNumber}", true);
                                response = this.ProcessResponse();
                                if (response.Error != AllMotionError.NoError)
                                {
                                    throw new IOException($"LD2...1 command response is not NoError: {response}.");
                                }
                            }
                            else
                            {
                                await this.SendCommandAsync($"LD3,{this.config.MotorAxisNumber}", true);
                                response = this.ProcessResponse();
                                if(response.Error != AllMotionError.NoError)
                                {
                                    throw new IOException($"LD3...1 command response is not NoError: {response}.");
                                }
                            }

                            // Set the Motor Hold Current
                            await this.SendCommandAsync($"HC{this.config.MotorAxisNumber},{this.config.HoldCurrent}", true);
                            response = this.ProcessResponse();
                            if(response.Error != AllMotionError.NoError)
                            {
                                throw new IOException($"HC...1 command response is not NoError: {response}.");
                            }

                            // Set the Motor Move Current
                            await this.SendCommandAsync($"CC{this.config.MotorAxisNumber},{this.config.MoveCurrent}", true);
                            response = this.ProcessResponse();
                            if(response.Error != AllMotionError.NoError)
                            {
                                throw new IOException($"CC...1 command response is not NoError: {response}.");
                            }

                            await this.SendCommandAsync($"IO{this.config.MotorAxisNumber},{this.config.DispenseSignalThreshold}", true);
                            response = this.ProcessResponse();
                            if(response.Error != AllMotionError.NoError)
                            {
                                throw new IOException($"IO...1 command response is not NoError: {response}.");
                            }

                            // Set AC<axisnumber>,acceleration
                            await this.SendCommandAsync($"AC{this.config.MotorAxisNumber},{this.config.Acceleration}", true);
                            response = this.ProcessResponse();
                            if(response.Error != AllMotionError.NoError)
                            {
                                throw new IOException($"AC...1 command response is not NoError: {response}.");
                            }

                            log.Info("Connection initialization complete.");
                            // Set only after the AC reply passes; returning runs both finally
                            // blocks, releasing motorAccessSemaphore and then connectionSemaphore.
                            this.initComplete = true;
                            return;
                        }
                        finally
                        {
                            this.motorAccessSemaphore.Release();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged and swallowed; the inner finally has already released
                        // the motor lock, so the retry delay does not block other callers.
                        log.Error(nameof(EstablishConnectionAsync), ex);
                    }

                    await Task.Delay(TimeSpan.FromSeconds(this.config.ConnectionRetrySeconds));
                }
            }
            finally
            {
                this.connectionSemaphore.Release();
            }
        }

        /// <summary>
        /// Sends the stored dispensing parameters to the motor, using the next dispense duration for the dispensed length.
        /// </summary>
        private async Task SyncSetMechanicalDispensingParametersAsync(int retractRate, int retractLength, int dispenseRate, int extendRate, int extendLength)
        {
            // Builds one program in the order extend, dispense, retract, with ';' after each rate.
            // Unlike ApplyMechanicalDispensingParametersAsync it never skips on an unchanged
            // cache; SetNextDispenseDuration passes the cached values, so the update at the end
            // rewrites the same numbers.
            var format = new StringBuilder("SY");
            format.AppendFormat("SJC{0}=);", this.config.MotorAxisNumber);
            format.AppendFormat("SNL1,{0}", this.config.MotorAxisNumber);
            if (extendRate > 0 && extendLength > 0)
            {
                format.AppendFormat("SDC{0}=", extendRate);
                format.Append(";");
                format.AppendFormat("SBC{0}=#", extendLength);
            }

            format.AppendFormat("SDC{0}=", dispenseRate);
            format.Append(";");
            // Steps per second times seconds, truncated. A zero duration or zero rate gives 0, and
            // the length segment is then omitted.
            var dispensedLength = (int)(this.nextDispenseDurationMilliseconds / 1000.0 * dispenseRate);
            if (dispensedLength > 0)
            {
                log.Info($"Assigning dispense length of {dispenseRate} steps/sec * " +
                    $"{this.nextDispenseDurationMilliseconds/1000} seconds = {dispensedLength}.");
                format.AppendFormat("SBC{0}=#", dispensedLength);
            }

            if (retractRate > 0 && retractLength > 0)
            {
                format.AppendFormat("SDC{0}=", retractRate);
                format.Append(";");
                format.AppendFormat("SEC=-{0}", retractLength);
            }

            format.Append("R"); // Run
            await this.SendCommandAsync(format.ToString(), true);

            // Two seconds pass before the reply is read; the caller holds the motor lock
            // throughout.
            await Task.Delay(2000);

            this.ProcessResponse();
            this.retractSpeed = retractRate;
            this.retractLength = retractLength;
            this.dispenseSpeed = dispenseRate;
            this.extendSpeed = extendRate;
            this.extendLength = extendLength;
        }

        /// <summary>
        /// Sends the specified command, optionally polling the motor status until it reports ready first.
        /// Reconnects on failure.
        /// </summary>
        private async Task SendCommandAsync(string command, bool waitUntilReady)
        {
            try
            {
                // Polls RS back to back until the status reports ready. Each poll is bounded by
                // ProcessResponse's timeout, but the loop has no limit while the controller keeps
                // answering busy.
                if (waitUntilReady)
                {
                    bool isReady;
                    do
                    {
                        await this.SendRawCommandAsync("RS");
                        isReady = this.ProcessResponse().IsReady;
                    } while (!isReady);
                }

                // Only the command is sent; its reply stays on the stream for the caller's
                // ProcessResponse.
                await this.SendRawCommandAsync(command);
            }
            catch (Exception)
            {
                // Starts a background reconnect and rethrows to the caller.
                var task = Task.Run(this.EstablishConnectionAsync);
                throw;
            }
        }

        /// <summary>
        /// Writes the specified command with its line terminator to the network stream.
        /// </summary>
        private async Task SendRawCommandAsync(string command)
        {
            try
            {
                // Encoding.ASCII replaces any non-ASCII character in the command with '?'.
                var buffer = Encoding.ASCII.GetBytes(command + "\r\n");
                log.Debug("AM sent: " + command);
                var stream = this.client.GetStream();
                await stream.WriteAsync(buffer, 0, buffer.Length);
                await stream.FlushAsync();
            }
            catch (Exception)
            {
                // When called from SendCommandAsync, both catches start a reconnect; the second
                // exits at once on connectionSemaphore.
                var task = Task.Run(this.EstablishConnectionAsync);
                throw;
            }
        }
    }
}
