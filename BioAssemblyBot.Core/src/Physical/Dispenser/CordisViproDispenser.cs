/*
 * Presents a Cordis pressure dispenser and a Vipro controller as one IDispenserProvider, choosing
 * per call by the robot's current tool. When the tool is AmbientViproHead500, pressure on
 * dispenser index 1 plus output channel 98 powers the head, and the Vipro controller is pinged
 * until it answers. With any other tool, most calls go straight to the Cordis dispenser.
 * StartCommunicationThread must run first; until then most actions return early and the feed
 * methods throw. Robot connection and tool-change events, and failed starts, end in
 * RefreshToolChange, which puts pressure and output back into a resting state.
 */
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Provider;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.Physical.Dispenser
{
    /// <summary>
    /// Holds no dispensing logic of its own beyond tool checks. Pressure, state and the pressure
    /// log come from _cordisDispenser, while piston motion and status come from _vipro.
    /// </summary>
    public sealed class CordisViproDispenser : IDispenserProvider
    {
        #region Class variables

        private readonly ILog _logger;
        /// <summary>
        /// Supplies the power-on pressure and the controller start-up timeout used by
        /// GetStatusAsync and StartMaterialFeedAsync.
        /// </summary>
        private readonly AmbientViproHead500Calibration _calibration;
        private readonly ClippardCordisDispenser _cordisDispenser;
        /// <summary>
        /// Number of the digital output switched on to power the head and off in RefreshToolChange;
        /// the constructor takes it from the channel list.
        /// </summary>
        private readonly int _dispenserChannel;
        private readonly IRobotProvider _robot;
        /// <summary>
        /// Cache of the last parameters sent to the Vipro controller, so
        /// SetMechanicalDispensingParametersAsync can skip resending identical values; each feed
        /// start and stop clears it.
        /// </summary>
        private readonly MechanicalDispensingParameters _mechanicalDispensingParameters;
        /// <summary>
        /// Stays null until StartCommunicationThread runs; IsInvalidState and RefreshToolChange
        /// test it to tell whether the dispenser has been started.
        /// </summary>
        private IPhysicalProvider _physicalProvider;
        private readonly IEnumerable<OutputDigitalChannel> _dispenserChannels;
        /// <summary>
        /// Backing delegates for the two events below; OnDispenserPressureChanged and
        /// OnDispenserStateChanged invoke them.
        /// </summary>
        private EventHandler<DispenserEventArgs> _pressureChanged;
        private EventHandler<DispenserEventArgs> _stateChanged;
        private readonly ViscotecViproDispenser _vipro;

        #endregion Class variables
        #region Events
        public event EventHandler<DispenserEventArgs> PressureChanged
        {
            // Adding and removing go through Delegate.Combine and Delegate.Remove, so several
            // subscribers can be attached and removing an unknown handler leaves the list as it
            // was.
            add { _pressureChanged = (EventHandler<DispenserEventArgs>)Delegate.Combine(_pressureChanged, value); }
            remove { _pressureChanged = (EventHandler<DispenserEventArgs>)Delegate.Remove(_pressureChanged, value); }
        }
        public event EventHandler<DispenserEventArgs> StateChanged
        {
            add { _stateChanged = (EventHandler<DispenserEventArgs>)Delegate.Combine(_stateChanged, value); }
            remove { _stateChanged = (EventHandler<DispenserEventArgs>)Delegate.Remove(_stateChanged, value); }
        }


        /// <summary>
        /// Handles the robot's ConnectionStateChanged event wired in the constructor; a connect or
        /// disconnect is treated the same as a tool change.
        /// </summary>
        private void OnRobotToolChanged(object sender, EventArgs e) => RefreshToolChange();

        #endregion Events

        #region Constructors

        public CordisViproDispenser
            (
            AmbientViproHead500Calibration calibration,
            ClippardCordisDispenser cordisDispenser,
            ViscotecViproDispenser viproDispenser,
            IEnumerable<OutputDigitalChannel> dispenserChannels,
            IRobotProvider robot
            )
        {
            // Null arguments throw ArgumentNullException, except dispenserChannels, which is
            // materialised once with ToList so the check and OutputChannels see the same list.
            _logger = LogManager.GetLogger(typeof(CordisViproDispenser));
            _mechanicalDispensingParameters = new MechanicalDispensingParameters();
            _calibration = calibration ?? throw new ArgumentNullException(nameof(calibration));
            _cordisDispenser = cordisDispenser ?? throw new ArgumentNullException(nameof(cordisDispenser));
            _vipro = viproDispenser ?? throw new ArgumentNullException(nameof(viproDispenser));

            var channels = dispenserChannels.ToList();
            _dispenserChannels = channels;
            // A channel whose number is 98 must be in the list, otherwise an ArgumentException is
            // thrown; only its number is kept for later SetRobotDigitalOutput calls.
            _dispenserChannel = channels.FirstOrDefault(d => d.Channel == 98)?.Channel ?? throw new ArgumentException(nameof(calibration));

            _robot = robot ?? throw new ArgumentNullException(nameof(robot));
            // Subscribing here means RefreshToolChange can run before StartCommunicationThread, in
            // which case its null-provider check makes it return at once.
            _robot.ConnectionStateChanged += OnRobotToolChanged;
        }

        #endregion Constructors

        #region Public properties

        /// <summary>
        /// All of these except OutputChannels and Vipro read straight from the Cordis dispenser,
        /// whatever tool is mounted.
        /// </summary>
        public double MaximumPressure => _cordisDispenser.MaximumPressure;
        public double MinimumPressure => _cordisDispenser.MinimumPressure;
        public int AirLineCount => _cordisDispenser.AirLineCount;
        public IEnumerable<double> PressureSettings => _cordisDispenser.PressureSettings;
        public DispenserState DispenserState => _cordisDispenser.DispenserState;
        public IEnumerable<OutputDigitalChannel> OutputChannels => _dispenserChannels;
        public PressureMonitoringLogEntry[,] PressureMonitoringLog => _cordisDispenser.PressureMonitoringLog;
        public ViscotecViproDispenser Vipro => _vipro;


        #endregion Public properties
        #region Public methods

        /// <summary>
        /// Must be called before any dispensing action. Event handlers are attached before the
        /// Cordis thread starts, so pressure and state changes raised on start-up already reach
        /// this object. Vipro receives the same provider so it can talk through the robot.
        /// </summary>
        public void StartCommunicationThread(IPhysicalProvider physicalProvider)
        {
            _physicalProvider = physicalProvider ?? throw new ArgumentNullException(nameof(physicalProvider));
            _physicalProvider.RobotToolChanged += OnRobotToolChanged;

            Vipro.PhysicalProvider = _physicalProvider;

            _cordisDispenser.StateChanged += CordisDispenserOnStateChange;
            _cordisDispenser.PressureChanged += CordisDispenserOnPressureChange;

            _cordisDispenser.StartCommunicationThread(physicalProvider);
        }

        /// <summary>
        /// Re-raising on Task.Run keeps subscriber work off the Cordis dispenser's calling thread,
        /// and failures there are logged rather than thrown back into it.
        /// </summary>
        private void CordisDispenserOnPressureChange(object sender, DispenserEventArgs e)
        {
            Task.Run(() => OnDispenserPressureChanged());
        }

        private void CordisDispenserOnStateChange(object sender, DispenserEventArgs e)
        {
            Task.Run(() => OnDispenserStateChanged());
        }

        private void OnRobotToolChanged(object sender, RobotToolIdentifiedEventArgs e) => RefreshToolChange();

        /// <summary>
        /// Shared resting-state routine for events, the finally in GetStatusAsync and the catch in
        /// StartMaterialFeedAsync. It blocks with Wait and logs and swallows every exception, so it
        /// never throws into those callers.
        /// </summary>
        private void RefreshToolChange()
        {
            try
            {
                if (!_robot.IsConnected)
                {
                    _logger.Info("Robot is disconnected, exiting...");
                    return;
                }

                if (_physicalProvider == null)
                {
                    _logger.Info("Physical provider is disconnected, exiting...");
                    return;
                }

                var tool = _physicalProvider.Robot.CurrentTool();
                // For the Vipro head the controller is disconnected first, then index 1 pressure
                // drops to 0 and the power output goes off. Any other tool, or no tool, gets
                // StopAllAsync instead.
                if (tool?.ToolType == ToolType.AmbientViproHead500)
                {
                    Vipro.DisconnectFromTool();
                    _logger.Info($"Tool changed, reinitializing...");
                    _cordisDispenser.SetPressureAsync(0, 1).Wait();
                    _physicalProvider.Robot.SetRobotDigitalOutput(_dispenserChannel, false);
                }
                else
                {
                    _logger.Info($"Tool changed, Stoping output...");
                    _cordisDispenser.StopAllAsync().Wait();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error encountered in dispenser while handling tool change event.  Did not handle the event", ex);
            }

        }

        /// <summary>
        /// Blocks on GetStatusAsync; errors come back inside the returned status rather than as
        /// exceptions.
        /// </summary>
        public AllMotionStatus GetStatus()
        {
            return GetStatusAsync().Result;
        }

        /// <summary>
        /// Never throws for connection, tool or timeout problems; each becomes an AllMotionStatus
        /// with IsServiceError true and a message.
        /// </summary>
        public async Task<AllMotionStatus> GetStatusAsync()
        {
            try
            {
                if (!_robot.IsConnected)
                {
                    _logger.Error($"Robot is not connected cannot get Vipro Head 500 status");
                    return new AllMotionStatus
                    {
                        IsServiceError = true,
                        ServiceErrorMessage = "Robot is not connected cannot get Vipro Head 500 status",
                    };
                }

                if (_physicalProvider == null)
                {
                    _logger.Error($"Physical Provider is not connected cannot get Vipro Head 500 status");
                    return new AllMotionStatus
                    {
                        IsServiceError = true,
                        ServiceErrorMessage = "Physical Provider is not connected cannot get Vipro Head 500 status",
                    };
                }

                var tool = _physicalProvider.Robot.CurrentTool();
                if (tool?.ToolType != ToolType.AmbientViproHead500)
                {
                    _logger.Error($"Vipro head 500 is not solected as the tool of robot");
                    return new AllMotionStatus
                    {
                        IsServiceError = true,
                        ServiceErrorMessage = "Vipro head 500 is not solected as the tool of robot",
                    };
                }

                // The head is powered only for the status read. The finally runs RefreshToolChange
                // on success, timeout or error, so pressure and output are turned off again.
                try
                {
                    _logger.Info($"Turning ON tip valve @[{_calibration.MinimumPowerOnPressurePsi}].");
                    await _cordisDispenser.SetPressureAsync(_calibration.MinimumPowerOnPressurePsi, 1);

                    _physicalProvider.Robot.SetRobotDigitalOutput(_dispenserChannel, true);
                    var startTime = DateTime.Now;

                    // The timeout is checked before each 100 ms delay and ping. With a 5 s timeout
                    // that gives about 50 pings, and the loop can overrun the limit by one delay
                    // plus one ping.
                    while (true)
                    {
                        var totalSeconds = (DateTime.Now.Subtract(startTime)).TotalSeconds;
                        if (_calibration.ToolControllerStartUpTimeoutSeconds < totalSeconds)
                        {
                            throw new TimeoutException("Timedout while waiting for controller to startup.");
                        }

                        await Task.Delay(100);

                        if (await Vipro.PingControllerAsync())
                        {
                            break;
                        }
                    }

                    return await Vipro.GetStatusAsync();
                }
                finally
                {
                    RefreshToolChange();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Exception encounted while getting Vipro Head 500 status, " + ex.Message, ex);

                var status = new AllMotionStatus
                {
                    IsServiceError = true,
                    ServiceErrorMessage = ex.Message
                };

                return status;
            }
        }


        public void StartMaterialFeed(double materialFeedPressure)
        {
            StartMaterialFeedAsync(materialFeedPressure).Wait();
        }

        /// <summary>
        /// Unlike GetStatusAsync, a successful start leaves pressure and output on; the head stays
        /// powered until StopMaterialFeedAsync or a tool-change event.
        /// </summary>
        public async Task StartMaterialFeedAsync(double materialFeedPressure)
        {
            if (IsInvalidState(nameof(StartMaterialFeedAsync)))
            {
                throw new InvalidOperationException("Robot is not connected");
            }

            var tool = _physicalProvider.Robot.CurrentTool();
            if (tool?.ToolType != ToolType.AmbientViproHead500)
            {
                throw new InvalidOperationException("Vipro head 500 is not solected as the tool of robot");
            }

            // Three bounds apply in turn. For example, with a range of 0 to 100 and a power-on
            // minimum of 10, a request of 5 passes the first two checks and fails the third.
            if (materialFeedPressure < MinimumPressure)
            {
                throw new ArgumentOutOfRangeException(nameof(materialFeedPressure), $"Requested material feed pressure of '{materialFeedPressure}' is below the minimum of '{MinimumPressure}'");
            }

            if (materialFeedPressure > MaximumPressure)
            {
                throw new ArgumentOutOfRangeException(nameof(materialFeedPressure), $"Requested material feed pressure of '{materialFeedPressure}' is above the maximum of '{MaximumPressure}'");
            }

            if (materialFeedPressure < _calibration.MinimumPowerOnPressurePsi)
            {
                throw new ArgumentOutOfRangeException(nameof(materialFeedPressure), $"Requested material feed pressure of '{materialFeedPressure}' is below the minimum of '{_calibration.MinimumPowerOnPressurePsi}'");
            }

            _logger.Info($"Starting material flow at requested pressure of [{materialFeedPressure}].");
            // Dropping the cached parameters makes the next SetMechanicalDispensingParametersAsync
            // send its values to the controller again, even if they equal the previous ones.
            _mechanicalDispensingParameters.Clear();

            try
            {
                // Here the output is switched on before pressure is applied, whereas
                // GetStatusAsync applies pressure first; the same ping loop then waits for the
                // controller.
                _physicalProvider.Robot.SetRobotDigitalOutput(_dispenserChannel, true);
                await _cordisDispenser.SetPressureAsync(materialFeedPressure, 1);
                var startTime = DateTime.Now;

                while (true)
                {
                    var totalSeconds = (DateTime.Now.Subtract(startTime)).TotalSeconds;
                    if (_calibration.ToolControllerStartUpTimeoutSeconds < totalSeconds)
                    {
                        throw new TimeoutException("Timedout while waiting for controller to startup.");
                    }

                    await Task.Delay(100);

                    if (await Vipro.PingControllerAsync())
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // On any failure, including the timeout, the piston controller is disconnected and
                // the exception is rethrown, so callers see the original error. Pressure and the
                // output are returned to the tool-change resting state first.
                Vipro.DisconnectFromTool();
                RefreshToolChange();
                _logger.Error($"Starting material flow at requested pressure of '{materialFeedPressure}' failed.  '{ex.Message}'");
                throw;
            }
        }

        public void StopMaterialFeed()
        {
            StopMaterialFeedAsync().Wait();
        }

        /// <summary>
        /// Disconnects the controller before releasing pressure, then stops dispensing on index 1,
        /// the index the feed pressure was set on; the output channel is left as it is.
        /// </summary>
        public async Task StopMaterialFeedAsync()
        {
            if (IsInvalidState(nameof(StopMaterialFeedAsync)))
            {
                throw new InvalidOperationException("Robot is not connected");
            }

            var tool = _physicalProvider.Robot.CurrentTool();
            if (tool?.ToolType != ToolType.AmbientViproHead500)
            {
                throw new InvalidOperationException("Vipro head 500 is not solected as the tool of robot");
            }

            _logger.Info($"Turning tip valve OFF.");
            _mechanicalDispensingParameters.Clear();

            try
            {
                Vipro.DisconnectFromTool();
                await _cordisDispenser.SetPressureAsync(0, 1);
                await _cordisDispenser.StopDispensingAsync(1);
            }
            catch (Exception ex)
            {
                _logger.Error($"Turning tip valve OFF failed, {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// With the Vipro head mounted, pressure belongs to the feed methods, so the request is
        /// ignored and reported as success. Returns false only when IsInvalidState rejects the
        /// call.
        /// </summary>
        public async Task<bool> SetPressureAsync(double pressure, int dispenserIndex)
        {
            if (IsInvalidState(nameof(SetPressureAsync)))
            {
                return false;
            }

            var tool = _physicalProvider.Robot.CurrentTool();

            if (tool?.ToolType == ToolType.AmbientViproHead500)
            {
                return true;
            }

            return await _cordisDispenser.SetPressureAsync(pressure, dispenserIndex);
        }

        /// <summary>
        /// A disconnected robot or unstarted dispenser returns silently, but a wrong tool throws.
        /// </summary>
        public async Task SetMechanicalDispensingParametersAsync(double extendLength, double extendRate, double dispenseRate, double retractLength, double retractRate)
        {
            if (IsInvalidState(nameof(SetMechanicalDispensingParametersAsync)))
            {
                return;
            }

            var tool = _physicalProvider.Robot.CurrentTool();

            if (tool?.ToolType != ToolType.AmbientViproHead500)
            {
                throw new InvalidOperationException("Vipro head 500 is not selected as the tool of robot");
            }

            // Dispensing on index 0 is stopped before comparing, so even an unchanged parameter
            // set halts any running dispense.
            await _cordisDispenser.StopDispensingAsync(0);

            if (_mechanicalDispensingParameters.IsMatch(extendLength, extendRate, dispenseRate, retractLength, retractRate))
            {
                _logger.Info($"{nameof(SetMechanicalDispensingParametersAsync)} no change for mechanical dispensing parameters, {_mechanicalDispensingParameters}");
                return;
            }

            await _vipro.SetMechanicalDispensingParametersAsync(extendLength, extendRate, dispenseRate, retractLength, retractRate);
            // The cache is updated only after the controller call completes, so a failed send
            // leaves the old values and a retry sends again.
            _mechanicalDispensingParameters.Set(extendLength, extendRate, dispenseRate, retractLength, retractRate);
        }

        /// <summary>
        /// Reads from the Cordis dispenser for any tool; in an invalid state 0 is returned instead
        /// of an exception.
        /// </summary>
        public async Task<double> GetPressureAsync(int dispenserIndex)
        {
            if (IsInvalidState(nameof(GetPressureAsync)))
            {
                return 0;
            }

            return await _cordisDispenser.GetPressureAsync(dispenserIndex);
        }

        /// <summary>
        /// For tools other than the Vipro head, any index is forwarded. With the head only index 0
        /// is forwarded, and other indices return without action.
        /// </summary>
        public async Task DispenseAsync(int dispenserIndex)
        {
            if (IsInvalidState(nameof(DispenseAsync)))
            {
                return;
            }

            var tool = _physicalProvider.Robot.CurrentTool();

            if (tool?.ToolType != ToolType.AmbientViproHead500)
            {
                await _cordisDispenser.DispenseAsync(dispenserIndex);
                return;
            }

            if (dispenserIndex != 0)
            {
                return;
            }

            await _cordisDispenser.DispenseAsync(dispenserIndex);
        }

        /// <summary>
        /// Follows the same index rule as DispenseAsync: index 0 only under the Vipro head, any
        /// index otherwise.
        /// </summary>
        public async Task StopDispensingAsync(int dispenserIndex)
        {
            if (IsInvalidState(nameof(StopDispensingAsync)))
            {
                return;
            }

            var tool = _physicalProvider.Robot.CurrentTool();
            if (tool?.ToolType != ToolType.AmbientViproHead500)
            {
                await _cordisDispenser.StopDispensingAsync(dispenserIndex);
                return;
            }

            if (dispenserIndex != 0)
            {
                return;
            }

            await _cordisDispenser.StopDispensingAsync(dispenserIndex);
        }

        /// <summary>
        /// Has no effect under the Vipro head, where pressure is handled by the feed and
        /// tool-change paths.
        /// </summary>
        public async Task ResetPressureAsync()
        {
            if (IsInvalidState(nameof(ResetPressureAsync)))
            {
                return;
            }

            var tool = _physicalProvider.Robot.CurrentTool();

            if (tool?.ToolType == ToolType.AmbientViproHead500)
            {
                return;
            }

            await _cordisDispenser.ResetPressureAsync();
        }

        /// <summary>
        /// Like ResetPressureAsync, this returns early under the Vipro head and otherwise resets
        /// the Cordis dispenser.
        /// </summary>
        public async Task ResetAsync()
        {
            if (IsInvalidState(nameof(ResetAsync)))
            {
                return;
            }

            var tool = _physicalProvider.Robot.CurrentTool();

            if (tool?.ToolType == ToolType.AmbientViproHead500)
            {
                return;
            }

            await _cordisDispenser.ResetAsync();
        }
        #endregion Public methods

        #region Private methods

        /// <summary>
        /// Returns true to mean the caller should abort. It logs a warning naming the action,
        /// checking the robot connection before the physical provider.
        /// </summary>
        private bool IsInvalidState(string action)
        {
            if (!_robot.IsConnected)
            {
                _logger.Warn($"Robot is not connected, ignore {action} action.");
                return true;
            }

            if (_physicalProvider == null)
            {
                _logger.Warn($"Physical Provider is not connected, ignore {action} action.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Takes a fresh snapshot of the forwarded properties at raise time; PressureSettings fills
        /// both of the first two constructor arguments.
        /// </summary>
        private DispenserEventArgs GetDispenserEventHandlerEx()
        {
            return new DispenserEventArgs(PressureSettings, PressureSettings, MaximumPressure, MinimumPressure, DispenserState, OutputChannels);
        }

        public void SetNextDispenseDuration(double dispenseDurationMilliseconds)
        {
            //Stubbed Statement
        }

        /// <summary>
        /// Runs on a thread-pool task; an exception from any subscriber is logged and stops the
        /// rest of the invocation list for that raise.
        /// </summary>
        private void OnDispenserPressureChanged()
        {
            try
            {
                var args = GetDispenserEventHandlerEx();
                _pressureChanged?.Invoke(this, args);
            }
            catch (Exception ex)
            {
                _logger.Error($"Something went wrong in event: {nameof(OnDispenserPressureChanged)}", ex);
            }
        }
        /// <summary>
        /// Same pattern as OnDispenserPressureChanged, raising StateChanged with a fresh snapshot.
        /// </summary>
        private void OnDispenserStateChanged()
        {
            try
            {
                var args = GetDispenserEventHandlerEx();
                _stateChanged?.Invoke(this, args);
            }
            catch (Exception ex)
            {
                _logger.Error($"Something went wrong in event: {nameof(OnDispenserStateChanged)}", ex);
            }
        }

        #endregion Private methods
    }
}
