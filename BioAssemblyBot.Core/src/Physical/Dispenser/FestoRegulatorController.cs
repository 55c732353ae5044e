using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Provider;

namespace BioAssemblyBot.Core.Physical.Dispenser
{
    /// <summary>
    /// Controls the BioPearl Dispenser (Festo Door)
    /// </summary>
    public class FestoRegulatorController : IDispenserProvider
    {
        private const int MaxConnectionAttempts = 4;
        private const int PressureTimeout = 1000; // Milliseconds

        private readonly log4net.ILog _log = log4net.LogManager.GetLogger(
            System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private readonly int[] _currentPressureSettings = new int[2];
        private readonly int[] _desiredPressureSettings = new int[2];
        private readonly DateTime[] _lastDesiredPressureSetting = new DateTime[2];

        private readonly int _minimumPressureTenthsPsi;
        private readonly int _maximumPressureTenthsPsi;
        private readonly IRobotProvider _robotProvider;
        private readonly IEnumerable<OutputDigitalChannel> _outputChannels;
        private readonly IPEndPoint _endPoint;
        private readonly UdpClient _classUdpClient;
        private DispenserState _state;
        private readonly bool _warnOnPressureProblems;
        private readonly bool _flipOutputs;
        private readonly OutputDigitalChannel _dispenserResetChannel;
        private DateTime _lastPressureProblemWarning = DateTime.MinValue;

        /// <summary>
        /// FestoRegulatorController constructor
        /// </summary>
        /// <param name="endPoint">Net.EndPoint containing local port number and IP address to 
        /// connect to the dispenser electronic regulator.</param>
        /// <param name="minPressure">Minimum acceptable pressure for the air line(s), in PSI.</param>
        /// <param name="maxPressure">Maximum acceptable pressure for the air line(s), in PSI.</param>
        /// <param name="robot">Physical interface used to retract/maintain/release the 
        /// dispenser.</param>
        /// <param name="channels">The channel indices set to retract/maintain/release the 
        /// dispenser(s).</param>
        /// <param name="warnOnPressureProblems">If true, reports pressure problems after the first 
        /// 3 seconds of consistent problems, or if false, ignores pressure problems</param>
        /// <param name="flipOutputs">Workaround for incorrect outputs using V2 controller</param>
        /// <param name="dispenserResetChannel">Output channel used to reset the dispenser, or null.</param>
        public FestoRegulatorController(IPEndPoint endPoint, double minPressure, double maxPressure,
            IRobotProvider robot, IEnumerable<OutputDigitalChannel> channels,
            bool warnOnPressureProblems, bool flipOutputs,
            OutputDigitalChannel dispenserResetChannel)
        {
            // Validate inputs
            if (channels == null)
                throw new ArgumentNullException("channels");
            // Exactly AirLineCount (2) non-null channels are required. Later code indexes them by
            // dispenser position.
            if (channels.Count() != AirLineCount)
                throw new ArgumentException(string.Format(
                    "Parameter must be of length {0}.", AirLineCount));
            if (channels.Any(c => c == null))
                throw new ArgumentNullException("channels", "Individual channels cannot be null.");
            if (minPressure < 0)
                throw new ArgumentException("Value must not be negative.", "minPressure");
            // Both limits are converted to integer tenths of a PSI. For example, 0.5 to 30 PSI is
            // stored as 5 to 300, and those integers are sent to the device.
            if (maxPressure <= minPressure)
                throw new ArgumentException("Value must exceed minPressure.", "maxPressure");

            // Assign input parameters to members
            _minimumPressureTenthsPsi = DoubleToInt(minPressure);
            _maximumPressureTenthsPsi = DoubleToInt(maxPressure);
            _robotProvider = robot ??
                             throw new ArgumentNullException(nameof(robot));
            // The channels are copied once so that later changes to the caller's sequence cannot
            // change which outputs get switched.
            _outputChannels = channels.ToArray();
            _dispenserResetChannel = dispenserResetChannel;
            _endPoint = endPoint ??
                        throw new ArgumentNullException(nameof(endPoint));
            _classUdpClient = new UdpClient();
            // A 100 ms receive timeout with up to 4 attempts bounds one request at roughly 400 ms.
            // That time is then multiplied by every request in a polling pass.
            _classUdpClient.Client.SendTimeout =
                _classUdpClient.Client.ReceiveTimeout = 100; // Milliseconds

            _warnOnPressureProblems = warnOnPressureProblems;
            _flipOutputs = flipOutputs;

            // Set to default state no pressure before accepting settings
            ResetCachedValues();
        }

        /// <summary>
        /// Raised when a measured pressure changes.
        /// </summary>
        public event EventHandler<DispenserEventArgs> PressureChanged;

        /// <summary>
        /// Raised when the dispenser state changes.
        /// </summary>
        public event EventHandler<DispenserEventArgs> StateChanged;

        /// <summary>
        /// Indicates the number of air lines the dispenser has.
        /// </summary>
        public int AirLineCount => 2;

        /// <summary>
        /// State of the dispenser provider
        /// </summary>
        public DispenserState DispenserState => _state;

        /// <summary>
        /// Returns the maximum supported pressure in PSI or 0.0 if the provider is not 
        /// alive.
        /// </summary>
        public double MaximumPressure => IntToDouble(_maximumPressureTenthsPsi);

        /// <summary>
        /// Returns the minimum supported pressure in PSI or 0.0 if the provider is not 
        /// alive.
        /// </summary>
        public double MinimumPressure => IntToDouble(_minimumPressureTenthsPsi);

        /// <summary>
        /// The desired pressure settings in PSI, as set by a set pressure function, and cleared 
        /// upon reset.
        /// </summary>
        public System.Collections.Generic.IEnumerable<double> PressureSettings =>
            _desiredPressureSettings.Select(IntToDouble);

        /// <summary>
        /// Returns a copy of the safety valve channel(s) associated with each dispenser, or 
        /// null if they are not used.
        /// </summary>
        /// <returns>OutputChannel[] of length AirLineCount.</returns>
        public System.Collections.Generic.IEnumerable<OutputDigitalChannel> OutputChannels =>
            _outputChannels;

        /// <summary>
        /// Returns a copy of the pressure monitoring log, or 0x0 if logging is not available or not 
        /// used.
        /// </summary>
        /// <returns>The pressure monitoring log.</returns>
        public PressureMonitoringLogEntry[,] PressureMonitoringLog =>
            new PressureMonitoringLogEntry[0, 0];

        // Reset regulator controller cached pressures to zero
        private void ResetCachedValues()
        {
            foreach (var i in Enumerable.Range(0, AirLineCount))
            {
                _desiredPressureSettings[i] = 0;
                _currentPressureSettings[i] = 0;
            }
        }

        /// <summary>
        /// Resets the state of the device.
        /// </summary>
        public void ResetDispenser(IRobotProvider robotProvider)
        {
            try
            {
                if (_dispenserResetChannel == null)
                {
                    _log.Info("Reset dispenser requested, but no reset channel set. Skipping.");
                    return;
                }
                _log.Info("Resetting bioprinter dispenser...");
                // The reset line is held high for 100 ms and then released. This blocks the
                // calling thread, including the communication thread when it is called from the
                // error path.
                robotProvider.SetDigitalOutput(_dispenserResetChannel.Channel, true);
                Thread.Sleep(100);
                robotProvider.SetDigitalOutput(_dispenserResetChannel.Channel, false);
                _log.Info("Resetting bioprinter dispenser completed.");
            }
            catch (Exception e)
            {
                _log.Error("Problem resetting dispenser! Exception Info: Data=" + e.Data + ", InnerException=" + e.InnerException + ", Message=" + e.Message + ", Source=" + e.Source + ", StackTrace=" + e.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Starts the background thread communicating with the regulator.
        /// </summary>
        public void StartCommunicationThread(IPhysicalProvider physicalProvider)
        {
            // It is a background thread, so it does not keep the process alive. The loop never
            // exits, and there is no call here to stop it.
            var thread = new Thread(CommunicationThread) { Name = "Festo Communication", IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// Utility function to convert pressure in PSI to 10ths of PSI, then to integer. This 
        /// is useful, because pressure input is in PSI (float), while communication takes 
        /// place in 10ths of PSI, and comparison happens in 10ths of PSI.
        /// </summary>
        /// <param name="pressure"></param>
        /// <returns></returns>
        private static int DoubleToInt(double pressure)
        {
            // There exists a possibility that rounding down results in a pressure outside of the 
            // dispenser's range, which is bad.
            return (int)(Math.Round(pressure, 1) * 10);
        }

        /// <summary>
        /// Utility function to convert tenths of PSI received from packets and convert to float 
        /// for pressure change notifications. This is useful, because pressure 
        /// input is in PSI (float), while communication takes place in 10ths of PSI.
        /// </summary>
        private static double IntToDouble(int pressure)
        {
            // Trailing 0 is wanted, on true division (of ints)
            return pressure / 10.0;
        }

        /// <summary>
        /// Handles communication between provider and device via Thread
        /// </summary>
        // ReSharper disable once FunctionComplexityOverflow
        private void CommunicationThread()
        {
            while (true)
            {
                try
                {
                    // Communication step

                    var lastState = _state;
                    // The state starts as Good on every pass and is lowered by the checks below.
                    // It is compared with lastState at the end, so StateChanged fires only on a
                    // real transition.
                    _state = DispenserState.Good;

                    // The device is confirmed before each setpoint resend. This lets a regulator
                    // that was power-cycled or switched out of local control get its limits
                    // restored within one loop.
                    ConfirmDevice();

                    // In case device could not reach pressures on last send, we resend here
                    SetPressure();

                    // Get device status
                    for (var i = 0; i < AirLineCount; i++)
                    {
                        var currentAirLine = i;
                        if (_flipOutputs)
                        {
                            if (currentAirLine == 0)
                            {
                                currentAirLine = 1;
                            }
                            else if (currentAirLine == 1)
                            {
                                currentAirLine = 0;
                            }
                        }
                        var response = CommunicateWithServer($"P{currentAirLine + 1}.S.V.R");
                        // The first character of the reply is skipped and the rest must parse as
                        // an integer in tenths of a PSI. Any other reply throws into the error
                        // path below.
                        if (int.TryParse(response.Substring(1), out var pressure))
                        {
                            // Update pressure on change
                            if (_currentPressureSettings[currentAirLine] != pressure)
                            {
                                _currentPressureSettings[currentAirLine] = pressure;
                                // Notify main that pressure has changed
                                Utilities.HandleBeginInvoke(this, PressureChanged, new DispenserEventArgs(
                                    PressureSettings, _currentPressureSettings.Select(IntToDouble),
                                    MaximumPressure, MinimumPressure, _state, _outputChannels));
                            }
                        }
                        else
                        {
                            throw new Exception("Unexpected response to pressure request of '" + response + "'.");
                        }
                    }

                    // Do not raise error if we are ramping to a new setting
                    for (var i = 0; i < AirLineCount; i++)
                    {
                        // Issue: if installer connects wrong tube to P1 vs. P2, we serve insufficient 
                        // pressure, thus pass back RampingTooManySeconds (if enabled) since we never get 
                        // to our current pressure.
                        var startRamp = DateTime.UtcNow;
                        var currentAirLine = i;
                        if (_flipOutputs)
                        {
                            if (currentAirLine == 0)
                            {
                                currentAirLine = 1;
                            }
                            else if (currentAirLine == 1)
                            {
                                currentAirLine = 0;
                            }
                        }

                        // Desired values are indexed by dispenser, but actual values are indexed
                        // by regulator line. That is why the index is flipped for the current
                        // reading only. The tolerance is 10 tenths, which is 1.0 PSI. A MinValue
                        // timestamp means this line was never commanded, so it is never reported
                        // as ramping too long.
                        if (Math.Abs(_currentPressureSettings[currentAirLine] - _desiredPressureSettings[i]) > 10 && _lastDesiredPressureSetting[i] != DateTime.MinValue)
                        {
                            // The ramp time is measured from the last setpoint or valve change.
                            // DispenseAsync and StopDispensingAsync restart it as well, so opening
                            // or closing a valve gives the regulator a fresh 3 s window.
                            var timeRamping = startRamp.Subtract(_lastDesiredPressureSetting[i]);
                            if (timeRamping.TotalMilliseconds > 3000) // > 3 seconds
                            {
                                if (_warnOnPressureProblems)
                                {
                                    // The state is only marked here when warnings are enabled. The
                                    // log message below is still written, rate limited, either
                                    // way.
                                    _state = DispenserState.InconsistentPressure;
                                }

                                // When ramping has gone too long, 
                                // - Write warning to log
                                // - Set error state for dispenser
                                // - Past warn-only timeout, write Warning to log once every 30 seconds to prevent 
                                //   flooding log
                                timeRamping = DateTime.Now.Subtract(_lastPressureProblemWarning);
                                if (timeRamping.TotalSeconds > 30.0)
                                {
                                    // The "{1}" and "{3000}" parts are interpolated constants.
                                    // They do not report the actual elapsed time.
                                    _log.Warn($"Ramping to {currentAirLine} took too long for actual / desired"
                                        + $" pressure {_currentPressureSettings[currentAirLine] / 10.0f} /"
                                        + $" {_desiredPressureSettings[i] / 10.0f} by {1} ms."
                                        + $" Max ramp time {3000} ms.");
                                    _lastPressureProblemWarning = DateTime.Now;
                                }
                            }
                        }
                    }

                    // Notify main that dispenser state has changed to error, if it has
                    if (lastState != _state)
                    {
                        Utilities.HandleBeginInvoke(this, StateChanged, new DispenserEventArgs(
                            PressureSettings, _currentPressureSettings.Select(IntToDouble),
                            MaximumPressure, MinimumPressure, _state, _outputChannels));
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("Dispenser is in an error state!", ex);
                    // StateChanged for Error is raised only on entry into Error, not on every
                    // failed pass. The next good pass sets Good and raises it again.
                    if (_state != DispenserState.Error)
                    {
                        _state = DispenserState.Error;
                        Utilities.HandleBeginInvoke(this, StateChanged, new DispenserEventArgs(
                            PressureSettings, _currentPressureSettings.Select(IntToDouble),
                            MaximumPressure, MinimumPressure, _state, _outputChannels));
                    }
                    // Every failure pulses the reset output, including plain communication
                    // timeouts. If no reset channel is configured, this only logs.
                    try
                    {
                        ResetDispenser(_robotProvider);
                    }
                    catch (Exception resetEx)
                    {
                        _log.Error("Dispenser reset failed in communication loop.", resetEx);
                    }
                    Thread.Sleep(20); // Delay slightly to potentially resolve connection issues
                }
                // This is a fixed 25 ms pause between polling passes. WaitForPressureAsync uses
                // the same interval when it checks the cached readings.
                Thread.Sleep(25);
            }
        }

        private string CommunicateWithServer(string message)
        {
            // ReSharper disable once LocalVariableHidesMember
            var endPoint = new IPEndPoint(_endPoint.Address, _endPoint.Port); // Value changes during Receive
            byte[] input;
            int attemptNo;

            // Clear outstanding packet(s) 
            for (attemptNo = 0; attemptNo < MaxConnectionAttempts; ++attemptNo)
            {
                try
                {
                    var numberOfBytesWaiting = _classUdpClient.Available;
                    if (numberOfBytesWaiting != 0)
                    {
                        _log.Warn(string.Format("Clearing packet left on stack before transmitting, of size {0}.",
                            (uint)numberOfBytesWaiting));
                        input = _classUdpClient.Receive(ref endPoint);
                        _log.Warn(input.Length == 0
                            ? "Packet left on stack has 0 length."
                            : $"Cleared packet left on stack has length of {(uint)input.Length}, and contains " +
                              $"\"{Encoding.ASCII.GetString(input)}\".");
                    }
                }
                catch (SocketException)
                {
                    _log.Warn("Clearing packet left on stack timed out."); // This is perfectly fine, do nothing
                }

                // Send data and make sure it reached the destination
                var sendBytes = Encoding.ASCII.GetBytes(message);
                if (_classUdpClient.Send(sendBytes, sendBytes.Length, _endPoint) != sendBytes.Length)
                {
                    throw new Exception("Unable to send message!");
                }

                // Read data into buffer
                try
                {
                    input = _classUdpClient.Receive(ref endPoint);
                    // An empty datagram throws a plain Exception, which this catch does not
                    // handle. So it ends the call at once instead of being retried.
                    if (input.Length == 0)
                    {
                        throw new Exception("Received UDP packet of size 0.");
                    }
                    return Encoding.ASCII.GetString(input);
                }
                catch (SocketException ex)
                {
                    // A timeout on the first attempt is retried without logging. Later timeouts
                    // log a warning, and after MaxConnectionAttempts attempts in total (4) the
                    // method throws.
                    if (attemptNo == 0)
                    {
                        continue;
                    }
                    _log.Warn(string.Format(
                        "Socket Error Code {0} after '{1}' communication attempt #{2} of {3}.",
                        ex.SocketErrorCode, message, attemptNo + 1, MaxConnectionAttempts));
                }
            }
            throw new Exception(
                $"Failed to communicate with Festo Controller after {MaxConnectionAttempts} attempts");
        }

        /// <summary>
        /// Confirm that the device on the other side is indeed our device
        /// </summary>
        private void ConfirmDevice()
        {
            string response;
            foreach (var i in Enumerable.Range(1, AirLineCount))
            {
                // Workaround: flip outputs if configured
                var currentAirLine = i;
                if (_flipOutputs)
                {
                    if (currentAirLine == 1)
                    {
                        currentAirLine = 2;
                    }
                    else if (currentAirLine == 2)
                    {
                        currentAirLine = 1;
                    }
                }

                // With flipped outputs, dispenser line 1 is talked to as P2 and line 2 as P1. Both
                // lines are still checked in every pass.
                if ((response = CommunicateWithServer($"P{currentAirLine}.G.P.L")) != "OK")
                {
                    // Switch to local control.
                    if ((response = CommunicateWithServer($"P{currentAirLine}.G.C.L")) != "OK")
                        throw new Exception($"Unable to take local control of P{currentAirLine}. " +
                                            $"Response: \"{response}\".");
                }
                // The reply to a limit query is expected as "02=" followed by four zero-padded
                // digits. For example, 5.0 PSI is 50 tenths and is expected as "02=0050". Any
                // other reply causes the limit to be rewritten.
                if ((response = CommunicateWithServer($"P{currentAirLine}.S.L.MIN")) !=
                    $"02={_minimumPressureTenthsPsi:0000}")
                {
                    if ((response = CommunicateWithServer($"P{currentAirLine}.S.L={_minimumPressureTenthsPsi:0000}")) !=
                        "OK")
                        throw new Exception($"Unable to set min pressure on P{currentAirLine}. " +
                                            $"Response: \"{response}\".");
                }
                if ((response = CommunicateWithServer($"P{currentAirLine}.S.L.MAX")) !=
                    $"02={_maximumPressureTenthsPsi:0000}")
                {
                    if ((response = CommunicateWithServer($"P{currentAirLine}.S.L={_maximumPressureTenthsPsi:0000}")) !=
                        "OK")
                        throw new Exception($"Unable to set max pressure on P{currentAirLine}. " +
                                            $"Response: \"{response}\".");
                }
            }
            // Validate sample hold time
            if ((response = CommunicateWithServer("M1.S.SH.R")) != "SEC")
            {
                if ((response = CommunicateWithServer("M1.S.SH.SEC")) != "OK")
                {
                    throw new Exception("Sample Hold Timer is not set to seconds. Response: " + response);
                }
            }
        }

        /// <summary>
        /// Sends provider's desired pressure setting(s) to device.
        /// </summary>
        public void SetPressure()
        {
            foreach (var i in Enumerable.Range(1, AirLineCount))
            {
                var currentAirLine = i;
                if (_flipOutputs)
                {
                    if (currentAirLine == 1)
                    {
                        currentAirLine = 2;
                    }
                    else if (currentAirLine == 2)
                    {
                        currentAirLine = 1;
                    }
                }

                // Query current pressure setting from device
                var response = CommunicateWithServer($"P{currentAirLine}.S.W");
                // The setpoint is only rewritten when the device's echo differs, which avoids a
                // write on every poll. The flipped line number addresses the device, but the
                // desired value stays indexed by dispenser (i - 1).
                if (response != $"02={_desiredPressureSettings[i - 1]:0000}")
                {
                    if ((response = CommunicateWithServer($"P{currentAirLine}.S.W={_desiredPressureSettings[i - 1]:0000}")) != "OK")
                    {
                        throw new Exception($"Unable to set P{currentAirLine} pressure. Pressure not set. " +
                                            $"Response: \"{response}\".");
                    }
                }
            }
        }

        /// <summary>
        /// This returns the cached value from the last poll. It does not query the device, and the
        /// index is flipped the same way as in the polling loop.
        /// </summary>
        public Task<double> GetPressureAsync(int dispenserIndex)
        {
            var airLine = !_flipOutputs ? dispenserIndex
                : dispenserIndex == 0 ? 1 : dispenserIndex == 1 ? 0 : dispenserIndex;
            return Task.FromResult(IntToDouble(_currentPressureSettings[airLine]));
        }

        /// <summary>
        /// Sets a pressure for the given dispenser
        /// </summary>
        /// <param name="pressure">Pressure in PSI</param>
        /// <param name="dispenserIndex">Index of the dispenser</param>
        /// <returns>True if the pressure was set</returns>
        public Task<bool> SetPressureAsync(double pressure, int dispenserIndex)
        {
            // The value is rounded to one decimal and then scaled to tenths, so 12.34 PSI is
            // stored as 123. It is not checked against the min and max limits. The communication
            // thread sends it on its next pass.
            _desiredPressureSettings[dispenserIndex] = DoubleToInt(pressure);
            _lastDesiredPressureSetting[dispenserIndex] = DateTime.UtcNow;
            // The result is false if the reading is still more than 1.0 PSI away after
            // PressureTimeout (1000 ms). The setpoint stays in place either way.
            return WaitForPressureAsync(dispenserIndex);
        }

        /// <summary>
        /// Dispenses a material from the dispenser
        /// </summary>
        /// <param name="dispenserIndex">Index of the dispenser</param>
        /// <returns>Task completed when the dispenser is in dispensing state</returns>
        public async Task DispenseAsync(int dispenserIndex)
        {
            // ElementAt follows the constructor's channel order, which is not flipped. Dispenser
            // index 0 always drives the first channel given.
            var channel = _outputChannels.ElementAt(dispenserIndex);
            if (!await _robotProvider.SetOutputAsync(channel.Channel, true))
                throw new InvalidOperationException($"SetDigitalOutput failed on channel {channel.Channel}.");
            _lastDesiredPressureSetting[dispenserIndex] = DateTime.UtcNow;
        }

        /// <summary>
        /// Stops dispensing from the dispenser
        /// </summary>
        /// <param name="dispenserIndex">Index of the dispenser</param>
        /// <returns></returns>
        public async Task StopDispensingAsync(int dispenserIndex)
        {
            var channel = _outputChannels.ElementAt(dispenserIndex);
            if (!await _robotProvider.SetDigitalOutputRetryAsync(channel.Channel, false))
            {
                var error = $"SetDigitalOutput failed on channel {channel.Channel}.";
                _log.Error(error);
                throw new InvalidOperationException(error);
            }

            _lastDesiredPressureSetting[dispenserIndex] = DateTime.UtcNow;
        }

        /// <summary>
        /// Reset pressure to 0psi
        /// </summary>
        /// <returns></returns>
        public async Task ResetPressureAsync()
        {
            for (int i = 0; i < _desiredPressureSettings.Length; i++)
            {
                await SetPressureAsync(0.0, i);
            }
        }

        /// <summary>
        /// Reset the dispenser to a known state
        /// </summary>
        /// <returns></returns>
        public async Task ResetAsync()
        {
            // The cached actual values are also zeroed. A wait that follows can therefore see a
            // stale 0 until the next poll updates it.
            ResetCachedValues();
            await ResetPressureAsync();
        }

        public Task SetMechanicalDispensingParametersAsync(double extendLength, double extendRate,
            double dispenseRate, double retractLength, double retractRate) =>
            throw new NotSupportedException("Mechanical dispensing parameters are not supported by this dispenser.");

        public void SetNextDispenseDuration(double dispenseDurationMilliseconds)
        {
        }

        /// <summary>
        /// Wait for the pressure to reach the desired state
        /// </summary>
        private async Task<bool> WaitForPressureAsync(int dispenserIndex)
        {
            var airLine = dispenserIndex;
            // The desired value is indexed by dispenser and the cached actual value by physical
            // line. The same swap is used as in the polling loop.
            if (_flipOutputs)
            {
                if (airLine == 0)
                {
                    airLine = 1;
                }
                else if (airLine == 1)
                {
                    airLine = 0;
                }
            }
            var timeout = DateTime.Now.AddMilliseconds(PressureTimeout);
            while (Math.Abs(_desiredPressureSettings[dispenserIndex] - _currentPressureSettings[airLine]) >
                10 && DateTime.Now < timeout)
            {
                await Task.Delay(25);
            }

            // This rechecks after the loop, so the loop can also end by timing out and the result
            // still reflects whether the pressure was reached.
            return Math.Abs(_desiredPressureSettings[dispenserIndex] -
                _currentPressureSettings[airLine]) <= 10;
        }
    }
}
