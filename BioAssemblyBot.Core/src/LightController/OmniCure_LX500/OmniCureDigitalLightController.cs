using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Calibration.LightController;
using BioAssemblyBot.Core.Calibration.LightHead;
using BioAssemblyBot.Core.LightController.OmniCure_LS100;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using log4net;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.LightController.OmniCure_LX500
{
    public sealed partial class OmniCureDigitalLightController : ILightController, IDisposable
    {
        /// <summary>
        /// Replaced by a new port object on every open and set to null on close; read and written
        /// only inside portLocker, so a reconnect cannot swap it in the middle of a command.
        /// </summary>
        private SerialPort mSerialPort = null;
        private static readonly ILog log = LogManager.GetLogger(typeof(OmniCureDigitalLightController));

        /// <summary>
        /// Written by the power-on and power-off tasks; while false, StopLight skips the device and
        /// returns true, and HasPowerOn reports this value.
        /// </summary>
        private bool HasValidPower = false;
        private readonly IRobotProvider mRobot;
        private readonly CalibrationValues mCalibrationValues;

        public event EventHandler<LightControllerPowerEventArgs> PowerOnComplete;
        public event EventHandler<LightControllerPowerEventArgs> PowerOffComplete;

        public const string VendorId = "04D8";
        public const string ProductId = "F19A";

        /// <summary>
        /// Null until AutoCalibrate reads the calibration status; GetCalibrationSystemExpiration
        /// hands this value out unchanged.
        /// </summary>
        private bool? IsCalibrationDueDateExpired = null;

        /// <summary>
        /// Starts empty and is replaced by the null-padded list in Initialize once a port opens;
        /// GetHead indexes it by head ID minus one, which needs that padded list to be in place.
        /// </summary>
        IList<ILightHead> LightHeads = new List<ILightHead>();

        /// <summary>
        /// Fixed count used for the head ID range 1 to 4, the padding in Initialize and the
        /// four-slot arrays sent in one set-irradiance command.
        /// </summary>
        private const int NumberOfHeadsSupported = 4;
        /// <summary>
        /// Guards every use of mSerialPort; C# locks are reentrant, so the nested paths (a command
        /// triggering a status check, a clear-alarm, a reconnect or a power-off on the same thread)
        /// take it again without deadlock.
        /// </summary>
        private readonly object portLocker = new object();

        /// <summary>
        /// Robot digital output that switches the controller's supply; stays 0 when the calibration
        /// values give no pin, since the constructor returns before assigning it.
        /// </summary>
        private readonly int PowerEnablePin;
        /// <summary>
        /// Copy of jobCancellationTokenSource.Token; checked by Initialize after its boot wait, by
        /// Connect before reconnecting and by the port error handler. Its source is cancelled by
        /// RequestPowerOff and replaced by RequestPowerOn and ReconnectHead.
        /// </summary>
        private CancellationToken JobCancellationToken;

        /// <summary>
        /// Last value passed to RequestPowerOn; reused when CheckLightControllerStatus power-cycles
        /// the unit.
        /// </summary>
        private bool CageShieldingAdequate = false;
        /// <summary>
        /// Set by AcceptOrRejectSafetyConcerns; power-on is allowed when either this or the
        /// shielding flag is true.
        /// </summary>
        private bool SafetyConcernsAccepted = false;

        /// <summary>
        /// Limit, in milliseconds, for the status polling in AutoCalibrate: 1000 × 21 = 21 000 ms.
        /// </summary>
        public int MaxCalibrationTime = 1000 * 21;
        /// <summary>
        /// ReconnectHead runs Initialize at most this many times.
        /// </summary>
        public int MaxReconnectAttempts = 3;
        /// <summary>
        /// Pause in milliseconds between failed reconnect attempts; not applied after the last
        /// attempt.
        /// </summary>
        public int TimeBetweenReconnectAttempts = 10_000;

        /// <summary>
        /// Time of the last port close, in UTC; Connect(string) compares it with the current time
        /// before opening.
        /// </summary>
        private DateTime mLastShutdown = DateTime.UtcNow;

        /// <summary>
        /// Replaced, not reset, on each power-on and reconnect, because a cancelled source cannot
        /// be un-cancelled.
        /// </summary>
        private CancellationTokenSource jobCancellationTokenSource = new CancellationTokenSource();

        #region Constructor

        /// <summary>
        /// Stores the robot and calibration values and resolves the supply pin; it does not touch
        /// the hardware.
        /// </summary>
        public OmniCureDigitalLightController(IRobotProvider robot, CalibrationValues calibrationValues)
        {
            mRobot = robot;
            mCalibrationValues = calibrationValues;
            JobCancellationToken = jobCancellationTokenSource.Token;

            // Looks up the output channel mapped to the controller power signal; a null result
            // means the calibration has no such mapping.
            var result = mCalibrationValues.Channels.OutputDigital(OutputDigitalEnum.LightControllerPower, true);

            if (!result.HasValue)
            {
                log.Error("Calibration value for OmniCure light controller power is not set");
                return;
            }

            PowerEnablePin = result.Value;
        }

        #endregion

        #region Initialize and Dispose

        /// <summary>
        /// Powers the unit on and opens its link, blocking the caller for about 14.1 s plus the
        /// port open. Order matters: the head count check comes before any hardware action, the
        /// supply is switched before the boot wait, and LightHeads is only replaced after the port
        /// opens. Returns false on too many heads, supply failure, cancellation, no port, a failed
        /// open or a failed link command.
        /// </summary>
        public bool Initialize(IList<ILightHead> lightHeads, CancellationToken cancellationToken)
        {
            // Counts only non-null entries, so a list of two heads and two nulls counts as 2.
            int headsCount = lightHeads.Count(h => h != null);
            if (headsCount > NumberOfHeadsSupported)
            {
                log.Error(
                    $"OmniCure DLP Light Controller supports a maximum of {NumberOfHeadsSupported} light heads.  The calibration file has {headsCount}.");
                return false;
            }

            // Appends nulls to the caller's list: with 2 non-null heads in a list of 2, i runs 2
            // and 3, two nulls are added and the list becomes 4 entries, so GetHead can index IDs
            // 1 to 4.
            for (int i = headsCount; i < NumberOfHeadsSupported; i++)
            {
                lightHeads.Add(null);
            }

            // Brief pause before switching the supply output on.
            Thread.Sleep(100);
            if (!mRobot.SetDigitalOutput(PowerEnablePin, true))
            {
                log.Error("Exception while trying to turn power to light controller ON.");
                return false;
            }

            // Boot wait after the supply comes on; cancellation is only checked once this 14 s
            // sleep ends, so cancelling during it does not shorten it, and Initialize then returns
            // false.
            Thread.Sleep(14_000);
            if (cancellationToken.IsCancellationRequested)
            {
                log.Info("Initialize process cancelled.");
                return false;
            }

            // GetSerialPort supplies the port name; null or empty means the controller was not
            // found.
            var port = GetSerialPort();
            if (string.IsNullOrEmpty(port))
            {
                log.Error($"Unable to locate OmniCure DLP controller.");
                return false;
            }

            // A port that fails to open returns false like the other failures, so the reconnect
            // loop in ReconnectHead tries again.
            if (!Connect(port))
            {
                var msg = $"Exception trying to open serial port {port} while initializing OmniCure Light Controller.";
                log.Error(msg);
                return false;
            }

            // Stored only after the port is open, so this padded list is what ReconnectHead and
            // GetHead later use.
            LightHeads = lightHeads;
            // The link command goes through the full command path, including the unit status
            // check, and its parsed reply decides the result.
            return Connect(new LX500Command_Connect());
        }

        /// <summary>
        /// Disposing sends the disconnect command and closes the port; it does not switch the
        /// supply off.
        /// </summary>
        public void Dispose()
        {
            Shutdown();
        }


        /// <summary>
        /// Sends the disconnect command, then closes the port whatever its result. With a port
        /// already closed the disconnect is not sent and false is returned, but the close step
        /// still runs.
        /// </summary>
        public bool Shutdown()
        {
            var ret = Connect(new LX500Command_Disconnect());

            CloseConnection();

            return ret;
        }

        #endregion

        #region Connect

        /// <summary>
        /// Builds and opens a fresh serial port under portLocker; it sends nothing. Returns false
        /// when opening throws.
        /// </summary>
        private bool Connect(string port)
        {
            lock (portLocker)
            {
                // 19200 baud, no parity, 8 data bits, one stop bit.
                mSerialPort = new SerialPort(port, 19200, Parity.None, 8, StopBits.One);
                if (mSerialPort == null)
                {
                    log.Error($"Exception occurred while opening serial port {port}.");
                    return false;
                }

                // The error handler is attached to each new port object, so errors on the current
                // link reach SerialPort_ErrorReceived.
                mSerialPort.ErrorReceived += SerialPort_ErrorReceived;
                // WriteLine appends this CR and ReadLine stops at it, so each command and each
                // reply is one CR-terminated line.
                mSerialPort.NewLine = "\r";
                // A reply that takes longer than 1000 ms makes ReadLine throw a TimeoutException.
                mSerialPort.ReadTimeout = 1000;

                if (mSerialPort.IsOpen)
                {
                    mSerialPort.Close();
                    mLastShutdown = DateTime.UtcNow;
                }
                var secondsSinceClosed = (DateTime.UtcNow - mLastShutdown).TotalMilliseconds;
                if (secondsSinceClosed > 500)
                    Thread.Sleep(500);
                try
                {
                    // An open failure, such as a missing or busy port, is caught, logged and
                    // returned as false; the lock is released on return.
                    mSerialPort.Open();
                }
                catch (Exception e)
                {
                    log.Error($"Exception occurred while opening serial port {port}: {e.Message}");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Closes and forgets the port under the lock; a null or already closed port is left as it
        /// is.
        /// </summary>
        private void CloseConnection()
        {
            lock (portLocker)
            {
                if (mSerialPort == null || !mSerialPort.IsOpen)
                    return;

                mSerialPort.Close();
                // Clearing the reference makes the next command see a closed port, which leads
                // Connect to reconnect unless the job token is cancelled.
                mSerialPort = null;
                mLastShutdown = DateTime.UtcNow;
            }
        }

        #endregion

        #region Reconnect

        /// <summary>
        /// Runs on a SerialPort worker thread, and performs a full reconnect (power cycle plus at
        /// least 14 s of waiting) on that thread for any reported port error. The reconnect holds
        /// portLocker, as the one in Connect does, so commands and a power-off wait for it; after
        /// RequestPowerOff has cancelled the job token, the error is only logged.
        /// </summary>
        private void SerialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            // Logged before taking the lock, so the error appears even while another thread holds
            // the port.
            log.Error($"Serial port error {e.EventType}");
            lock (portLocker)
            {
                // RequestPowerOff cancels the token before it disconnects, so an error raised by
                // that shutdown does not start a reconnect.
                if (JobCancellationToken.IsCancellationRequested)
                {
                    log.Info("Skip reconnect because job cancellation was requested.");
                    return;
                }

                // Runs with portLocker held; the Connect calls inside ReconnectHead take it again
                // on this thread.
                var didReconnect = ReconnectHead();
                log.Info($"DID RECONNECT {didReconnect}");
            }
        }

        /// <summary>
        /// Up to MaxReconnectAttempts cycles of Shutdown and Initialize, then a clear-alarm and an
        /// all-heads exposure-off command. Worst case with the defaults: three failed attempts of
        /// at least 14.1 s each plus two 10 s pauses, about 62 s. Returns false when all attempts
        /// fail or exposure-off fails; a failed clear-alarm alone also gives false but does not
        /// stop exposure-off from being sent.
        /// </summary>
        private bool ReconnectHead()
        {
            log.Info($"Reconnect Light Controller");

            // A fresh source so that a previously cancelled token does not make Initialize abort
            // after its boot wait.
            jobCancellationTokenSource = new CancellationTokenSource();
            JobCancellationToken = jobCancellationTokenSource.Token;

            var numberOfAttempts = 0;

            bool connected;
            do
            {
                log.Info($"Light Controller Reconnect Attempt {numberOfAttempts + 1} of {MaxReconnectAttempts}");

                // Shutdown first so each attempt starts from a closed port; it leaves the supply
                // as it is, and Initialize switches it on again.
                Shutdown();
                // Uses the stored LightHeads, the list saved by the last successful Initialize.
                connected = Initialize(LightHeads, JobCancellationToken);
                var connectResult = connected ? "SUCCESS" : "FAILED";
                log.Info($"Light Controller Reconnect {connectResult}");

                numberOfAttempts++;

                // Sleeps only when another attempt will follow.
                if (numberOfAttempts < MaxReconnectAttempts && !connected)
                {
                    Thread.Sleep(TimeBetweenReconnectAttempts);
                }
            } while (numberOfAttempts < MaxReconnectAttempts && !connected);

            if (!connected)
            {
                log.Info("Light Controller Reconnect Exhausted All Attempts.");
                return false;
            }

            // Tracks the clear-alarm result separately so exposure-off is still sent when clearing
            // fails.
            var success = true;

            //Clear Alarm
            var alarmCommand = new LX500Command_ClearAlarm();
            if (!Connect(alarmCommand))
            {
                log.Error("Light Controller did not receive a success message when trying to Clear Alarm in reconnect after port error.");
                success = false;
            }

            //Set exposure to off
            var setRunExposureCommand = new LX500Command_SetRunExposure(
                head1RunExposure: false, head2RunExposure: false,
                head3RunExposure: false, head4RunExposure: false);
            // All four run-exposure flags are sent as false so no head is left emitting after a
            // reconnect.
            if (!Connect(setRunExposureCommand))
            {
                log.Error(
                    "Light Controller did not receive a success message when trying to set disable light exposure due to port reconnect.");
                return false;
            }

            return success;
        }

        #endregion

        #region ConnectionMethods

        /// <summary>
        /// Sends one command and parses its reply, all under portLocker. Steps: reopen a closed
        /// port through ReconnectHead unless cancelled or disconnecting; for most commands check
        /// unit status first; write the line and read one reply; then let the command parse it.
        /// Returns false on a closed port, a status error, an empty reply or a reply the command
        /// rejects; a read timeout surfaces as a TimeoutException.
        /// </summary>
        private bool Connect(LX500Command command)
        {
            var responseReceived = string.Empty;

            lock (portLocker)
            {
                if (mSerialPort == null || !mSerialPort.IsOpen)
                {
                    // A disconnect on a closed port skips reconnection and falls through to the
                    // skipped-send branch, so it returns false.
                    if (!(command is LX500Command_Disconnect))
                    {
                        // After RequestPowerOff a closed port is expected, so the command fails
                        // quietly instead of powering the unit back up.
                        if (JobCancellationToken.IsCancellationRequested)
                        {
                            log.Info($"Skip sending {command.CommandString} because job cancellation was requested.");
                            return false;
                        }

                        log.Error($"Port is not open. Unable to send {command.CommandString}");
                        // ReconnectHead runs on this thread while the lock is held; it can take
                        // about a minute when attempts fail.
                        if (!ReconnectHead())
                        {
                            return false;
                        }
                        if (mSerialPort == null || !mSerialPort.IsOpen)
                        {
                            return false;
                        }
                    }
                }

                // The status command is exempt so the check does not recurse into itself, the
                // clear-alarm so the recovery inside the check can send it, and the disconnect so
                // a shutdown is not blocked by device errors.
                if (!(command is LX500Command_GetUnitStatus) && !(command is LX500Command_ClearAlarm)  && !(command is LX500Command_Disconnect))
                {
                    if (!CheckLightControllerStatus())
                    {
                        log.Error($"Unable to send command because there is an error present on the OmniCure LX500: {command}");
                        return false;
                    }
                }

                // Checked again because ReconnectHead above can replace or close mSerialPort; a
                // status recovery that closes it has already returned false.
                if (mSerialPort?.IsOpen == true)
                {
                    log.Info($">>> TX: {command.CommandString} Enter");
                    // WriteLine adds the CR set as NewLine.
                    mSerialPort.WriteLine(command.CommandString);
                    log.Info($"<<<     {command.CommandString} Reading ...");
                    // Blocks until a CR arrives or 1000 ms pass; the timeout exception leaves the
                    // lock and propagates to the caller.
                    responseReceived = mSerialPort.ReadLine();
                    log.Info($"RX:  {command.CommandString}{responseReceived} End");
                }
                else
                {
                    log.Info($"!!! {command.CommandString} Skipped - Port Closed");
                }
            }

            // An empty or unread reply counts as failure.
            if (!string.IsNullOrEmpty(responseReceived))
            {
                // ReadLine drops the CR the reply ends with. The reply patterns expect it; only the
                // link, clear-alarm and disconnect commands compare the bare line.
                if (!(command is LX500Command_Connect) && !(command is LX500Command_ClearAlarm) && !(command is LX500Command_Disconnect))
                    responseReceived += "\r";
                var returnValueEventArgs = new LX500ReturnValueEventArgs(command, responseReceived);
                // HandleResponse both reports success and fills the command's properties, which
                // callers read after a true return, such as the head run-exposure flags.
                return command.HandleResponse(null, returnValueEventArgs);
            }

            return false;
        }

        /// <summary>
        /// Returns true when no error is reported, or when non-critical alarms were cleared. A
        /// critical error, or a failed clear, leads to a power off followed by RequestPowerOn, and
        /// returns false: RequestPowerOn only starts a task and returns, so the unit is not
        /// re-initialized before this method returns, and PowerOnComplete reports the outcome.
        /// </summary>
        private bool CheckLightControllerStatus()
        {
            // Sent through the full command path, which skips the status check for this command
            // type, so it cannot recurse.
            LX500Command LX500GetUnitStatus = new LX500Command_GetUnitStatus();
            if (!Connect(LX500GetUnitStatus))
            {
                log.Error($"Unable to read LX500 webUiState");
                return false;
            }

            var recover = false;


            // Critical system or head errors go straight to the power cycle; clearing alarms is
            // only tried for non-critical ones.
            if(((LX500Command_GetUnitStatus)LX500GetUnitStatus).SystemStatus.HasCriticalError()||((LX500Command_GetUnitStatus)LX500GetUnitStatus).AnyHeadHasACriticalError())
            {
                log.Error("LX500 Critical Errors:");
                log.Error($"System CriticalErrorInternalCommunications: {((LX500Command_GetUnitStatus)LX500GetUnitStatus).SystemStatus.CriticalErrorInternalCommunications}"
                    + $"System CriticalErrorNonVolatileMemory: {((LX500Command_GetUnitStatus)LX500GetUnitStatus).SystemStatus.CriticalErrorNonVolatileMemory}");
                // Heads are logged in reply order, numbered from 1.
                var headNum = 1;
                foreach (LX500HeadStatus status in ((LX500Command_GetUnitStatus)LX500GetUnitStatus).HeadStatus)
                {
                    log.Error($"Head {headNum} CriticalErrorHeadDisconnected: {status.CriticalErrorHeadDisconnected} " +
                        $"CriticalErrorNonVolatileMemory: {status.CriticalErrorNonVolatileMemory}" +
                        $"CriticalErrorOpenCircuit: {status.CriticalErrorOpenCircuit}" +
                        $"CriticalErrorShortCircuit: {status.CriticalErrorShortCircuit}"+
                        $"CriticalErrorUnderTemperature: {status.CriticalErrorUnderTemperature}");
                    headNum++;
                }
                recover = true;
            }
            else if (((LX500Command_GetUnitStatus)LX500GetUnitStatus).SystemStatus.HasNonCriticalError()
                || ((LX500Command_GetUnitStatus)LX500GetUnitStatus).AnyHeadHasAnNonCriticalError())
            {
                log.Error("LX500 Non Critical Errors:");
                log.Error("System Errors");
                log.Error($"System AlarmOn: {((LX500Command_GetUnitStatus)LX500GetUnitStatus).SystemStatus.AlarmOn}" +
                    $"System DoorLockSwitchOn: {((LX500Command_GetUnitStatus)LX500GetUnitStatus).SystemStatus.DoorLockSwitchOn}");
                var headNum = 1;
                foreach (LX500HeadStatus status in ((LX500Command_GetUnitStatus)LX500GetUnitStatus).HeadStatus)
                {
                    log.Error($"Head {headNum} ErrorOverTemperature: {status.ErrorOverTemperature}");
                    headNum++;
                }
                log.Info("Attempting to recover");
                // The clear-alarm command is also exempt from the status check, so sending it here
                // does not re-enter this method.
                var LX500ClearAlarmCommand = new LX500Command_ClearAlarm();
                if (!Connect(LX500ClearAlarmCommand))
                {
                    log.Error($"Alarms not clear.  Unable to send command to light controller");
                    // A failed clear is handled like a critical error.
                    recover = true;
                }
                else
                {
                    log.Info("Alarms cleared successfully");
                }
            }

            // Only a unit without errors, or whose alarms were cleared, lets the pending command
            // go out; a power cycle leaves the port closed until the power-on task reopens it.
            if (!recover)
            {
                return true;
            }

            log.Info("Need to recover OmniCure Light Controller connectivity");
            // Cancels the job token, disconnects and drops the supply pin, all while the caller
            // still holds portLocker; the pending command then fails.
            var powerOffSucceeded = RequestPowerOff();
            if (!powerOffSucceeded)
            {
                log.Error($"Unable to recover from errors on light controller");
                return false;
            }

            // Uses the shielding flag stored by the last RequestPowerOn and the current head list;
            // it returns false without starting a task when neither shielding nor accepted safety
            // concerns allow power.
            var powerOnSucceeded = RequestPowerOn(CageShieldingAdequate, LightHeads.ToList());
            if (!powerOnSucceeded)
            {
                log.Error($"Unable to recover from errors on light controller");
                return false;
            }

            log.Info("OmniCure Light Controller power on requested to recover connectivity.");
            return false;
        }

        #endregion

        #region SetIrradiance
        /// <summary>
        /// Computes a head's expected minimum irradiance from the device's minimum intensity
        /// percentage and a maximum: the device's own maximum irradiance when maxPower is null,
        /// otherwise maxPower. Returns false with 0 if a query fails; throws NotSupportedException
        /// for head IDs outside 1 to 4.
        /// </summary>
        private bool GetExpectedIrradiance(int headId, out float minIrradiance, float? maxPower)
        {
            var getMinIntensityCommand = new LX500Command_GetMinimumIntensityPercentage();
            var getMaxIrradianceCommand = new LX500Command_GetMaximumIrradiance();

            // Only the queries needed are sent; with maxPower supplied, the maximum irradiance
            // query is skipped.
            if (maxPower == null)
            {
                //Get minimum and maximum irradiance
                if (!Connect(getMinIntensityCommand) || !Connect(getMaxIrradianceCommand))
                {
                    minIrradiance = 0;
                    return false;
                }
            }
            else
            {
                //maxPower was provided, so don't query it.
                if (!Connect(getMinIntensityCommand))
                {
                    minIrradiance = 0;
                    return false;
                }
            }

            switch (headId)
            {
                case 1:
                    minIrradiance = maxPower == null ? GetExpectedIrradianceHelper(getMinIntensityCommand.Head1MinimumIntensity, getMaxIrradianceCommand.Head1MaximumIrradiance) : GetExpectedIrradianceHelper(getMinIntensityCommand.Head1MinimumIntensity, maxPower.Value);
                    break;
                case 2:
                    minIrradiance = maxPower == null ? GetExpectedIrradianceHelper(getMinIntensityCommand.Head2MinimumIntensity, getMaxIrradianceCommand.Head2MaximumIrradiance) : GetExpectedIrradianceHelper(getMinIntensityCommand.Head2MinimumIntensity, maxPower.Value);
                    break;
                case 3:
                    minIrradiance = maxPower == null ? GetExpectedIrradianceHelper(getMinIntensityCommand.Head3MinimumIntensity, getMaxIrradianceCommand.Head3MaximumIrradiance) : GetExpectedIrradianceHelper(getMinIntensityCommand.Head3MinimumIntensity, maxPower.Value);
                    break;
                case 4:
                    minIrradiance = maxPower == null ? GetExpectedIrradianceHelper(getMinIntensityCommand.Head4MinimumIntensity, getMaxIrradianceCommand.Head4MaximumIrradiance) : GetExpectedIrradianceHelper(getMinIntensityCommand.Head4MinimumIntensity, maxPower.Value);
                    break;
                default:
                    throw new NotSupportedException($"Head ID {headId} is not supported.");
            }

            return true;
        }

        /// <summary>
        /// Two scalings depending on the reported minimum intensity. At 10 or below the result is a
        /// tenth of the maximum: minimum 5 with maximum 20 gives 2. Above 10 the two are
        /// multiplied: minimum 20 with maximum 2 gives 40.
        /// </summary>
        private static float GetExpectedIrradianceHelper(float minimumIntensity, float maximumIrradiance)
        {
            //The digital controller gives these funky answers that are scaled differently depending on the intensity.
            if (minimumIntensity <= 10)
            {
                return maximumIrradiance / 10;
            }
            else
            {
                return maximumIrradiance * minimumIntensity;
            }
        }

        /// <summary>
        /// Returns nominal ± calibrated variation for the four supported tool types and throws
        /// NotSupportedException for any other. For the 365 head with a variation of 10 the range
        /// is 355 to 375; the minimum is clamped at 0.
        /// </summary>
        public bool GetWavelengthRange(ToolType toolType, out float minWavelength, out float maxWavelength)
        {
            minWavelength = 0;
            maxWavelength = 0;

            int nominalWavelength;
            switch (toolType)
            {
                case ToolType.AmbientLightHead278:
                    nominalWavelength = 278;
                    break;
                case ToolType.AmbientLightHead365:
                    nominalWavelength = 365;
                    break;
                case ToolType.AmbientLightHead385:
                    nominalWavelength = 385;
                    break;
                case ToolType.AmbientLightHead400:
                    nominalWavelength = 400;
                    break;
                default:
                    throw new NotSupportedException($"There is no wavelength range for light head {toolType}");
            }

            var wavelengthRange = GetWavelengthRange(toolType);
            minWavelength = nominalWavelength - wavelengthRange;
            if (minWavelength < 0) minWavelength = 0;
            maxWavelength = nominalWavelength + wavelengthRange;

            return true;
        }

        /// <summary>
        /// Takes the variation from the first arm assembly whose tool type matches; throws
        /// NotSupportedException when none matches.
        /// </summary>
        private float GetWavelengthRange(ToolType toolType)
        {
            var arms = mCalibrationValues.LightEmitterHardware.LightHeadArmAssemblies;

            foreach (LightHeadArmAssembly a in arms)
            {
                if (a.ToolType == toolType)
                {
                    return a.LightHead.WavelengthVariation;
                }
            }

            throw new NotSupportedException($"Calibration value for wavelength variation is missing for head {toolType}");
        }

        /// <summary>
        /// The defaults 0.01, 2.0 and 0 are what the caller gets when the tool type does not map to
        /// a head, together with false; otherwise the private overload sets every output.
        /// </summary>
        public bool GetIrradianceRange(ToolType toolType, Guid toolUniqueIdentifier, LightHeadUsage usage, out float minIrradiance, out float maxIrradiance, out float distance, out string humanReadableResult)
        {
            humanReadableResult = string.Empty;
            minIrradiance = 0.01f;
            maxIrradiance = 2.0f;
            distance = 0f;

            var headId = GetHeadIdFromToolType(toolType);
            if (!headId.HasValue) return false;

            return GetIrradianceRange(headId.Value, usage, out minIrradiance, out maxIrradiance, out distance, out humanReadableResult);
        }

        /// <summary>
        /// Gives a head's irradiance range for a usage. Reads the expected minimum and the device
        /// maximum; for the downward calibration position returns them with the downward beam
        /// distance and no scaling; for the nozzle and print-a-layer positions scales both through
        /// the beam profiles. Unknown usage values throw NotSupportedException after logging.
        /// </summary>
        private bool GetIrradianceRange(int headId, LightHeadUsage lightHeadUsage, out float minIrradiance, out float maxIrradiance, out float distance, out string humanReadableResult)
        {
            distance = 0f;
            maxIrradiance = 0f;
            minIrradiance = 0f;

            // default here is a null maxPower, so both device values are queried.
            if (!GetExpectedIrradiance(headId, out minIrradiance, default))
            {
                humanReadableResult = "Failed to get expected irradiance";
                log.Error(humanReadableResult);
                return false;
            }

            // Read again because GetExpectedIrradiance keeps the maximum to itself.
            var getMaxIrradianceCommand = new LX500Command_GetMaximumIrradiance();
            if (!Connect(getMaxIrradianceCommand))
            {
                humanReadableResult = "failed to get maximum irradiance";
                log.Error(humanReadableResult);
                return false;
            }

            switch (headId)
            {
                case 1:
                    maxIrradiance = getMaxIrradianceCommand.Head1MaximumIrradiance;
                    break;
                case 2:
                    maxIrradiance = getMaxIrradianceCommand.Head2MaximumIrradiance;
                    break;
                case 3:
                    maxIrradiance = getMaxIrradianceCommand.Head3MaximumIrradiance;
                    break;
                case 4:
                    maxIrradiance = getMaxIrradianceCommand.Head4MaximumIrradiance;
                    break;
                default:
                    humanReadableResult = $"Unexpected head ID: ({headId})";
                    log.Error(humanReadableResult);
                    return false;
            }

            // Calibration data for the head comes from the list stored by Initialize.
            var head = GetHead(headId);
            if (head == null)
            {
                humanReadableResult = $"Failed to find calibration data for head {headId}";
                log.Error(humanReadableResult);
                return false;
            }

            switch (lightHeadUsage.Usage)
            {
                case LightHeadArmPositionEnum.CalibrationFocusedDownward:
                    distance = head.BeamDistanceFocusedDownward;
                    humanReadableResult = string.Empty;
                    return true;
                case LightHeadArmPositionEnum.PrintALayerCureALayer:
                    distance = lightHeadUsage.DistanceFromLensToTarget;
                    break;
                case LightHeadArmPositionEnum.FocusedOnPoint25InchNozzle:
                    distance = head.BeamDistanceFocusedOnNozzle;
                    break;
                default:
                    humanReadableResult = $"Unexpected Light Head Usage Position: ({lightHeadUsage})";
                    log.Error(humanReadableResult);
                    throw new NotSupportedException(humanReadableResult);
            }

            // Scales from the downward calibration distance to the chosen distance; the results
            // replace the raw device range.
            if(!GetTotalIrradiance(head, lightHeadUsage.Lens, distance,
                head.BeamDistanceFocusedDownward, minIrradiance,
                maxIrradiance, out float minTotalIrradiance, out float maxTotalIrradiance, out humanReadableResult))
            {
                return false;
            }

            minIrradiance = minTotalIrradiance;
            maxIrradiance = maxTotalIrradiance;
            humanReadableResult = string.Empty;
            return true;
        }

        //Overloaded for one shot calibration
        private bool GetTotalIrradiance(ILightHead lightHead, ILens lens, float distanceFromLensToTarget,
            float currentCalibratedDistance, float baseCalibratedMinIrradiance, float baseCalibratedMaxIrradiance,
            out float totalMinIrradiance, out float totalMaxIrradiance, out string humanReadableResult)
        {
            // Scales a calibrated range to a new distance: a scale factor from the beam profiles
            // at the calibrated distance, times the profile's maximum at the target distance,
            // gives the maximum; the minimum is then derived from that maximum by
            // GetExpectedIrradiance, which queries the device. A missing head, lens or beam
            // profile set throws.
            totalMaxIrradiance = 0f;
            totalMinIrradiance = 0f;

            if (lightHead == null)
            {
                throw new Exception("Null light head");
            }
            if (lens == null)
            {
                throw new Exception($"Undefined lens in calibration for {lightHead.Identifier}");
            }
            if (lens.BeamProfiles == null)
            {
                throw new Exception($"Undefined beam profile in calibration for {lightHead.Identifier}");
            }

            if (!GetBeamProfileModifier(lightHead, lens,
                currentCalibratedDistance, baseCalibratedMinIrradiance,
                baseCalibratedMaxIrradiance, out float totalScale, out humanReadableResult))
            {
                return false;

            }

            // Example: a profile maximum of 5 at the target distance and a scale of 0.8 give a
            // maximum of 4.
            totalMaxIrradiance = lens.BeamProfiles.GetMaximumIrradiance(distanceFromLensToTarget) * totalScale;

            // Passing the new maximum makes GetExpectedIrradiance query only the minimum intensity
            // percentage.
            if (GetExpectedIrradiance(lightHead.Identifier, out totalMinIrradiance, totalMaxIrradiance))
            {
                return true;
            }

            humanReadableResult = "Failed to get expected irradiance";
            log.Error(humanReadableResult);
            return false;
        }

        //Overloaded for multi shot calibration
        private static bool GetTotalIrradiance(ILightHead lightHead, ILens lens, float distanceFromLensToTarget,
            float baseCalibratedMinIrradiance, float baseCalibratedMaxIrradiance,
            ref float totalCalibratedMinIrradiance,
            out string humanReadableResult)
        {
            // Multiplies a requested irradiance, passed by ref, by the beam-profile scale at the
            // given distance; the value is left unchanged when the scale cannot be computed.
            if (!GetBeamProfileModifier(lightHead, lens,
                distanceFromLensToTarget, baseCalibratedMinIrradiance,
                baseCalibratedMaxIrradiance, out float totalScale, out humanReadableResult))
            {
                return false;
            }

            // Example: a request of 2 with a scale of 0.5 becomes 1.
            totalCalibratedMinIrradiance = totalCalibratedMinIrradiance * totalScale;

            return true;
        }

        /// <summary>
        /// Shared null checks on head, lens and beam profiles; the beam profiles then compute the
        /// scale from the distance and the calibrated minimum and maximum, and their failure text
        /// comes back through humanReadableResult.
        /// </summary>
        private static bool GetBeamProfileModifier(ILightHead lightHead, ILens lens,
            float distanceFromLensToTarget, float baseCalibratedMinIrradiance,
            float baseCalibratedMaxIrradiance, out float totalScale,
            out string humanReadableResult)
        {
            if (lightHead == null)
            {
                throw new Exception("Null light head");
            }
            if (lens == null)
            {
                throw new Exception($"Undefined lens in calibration for {lightHead.Identifier}");
            }
            if (lens.BeamProfiles == null)
            {
                throw new Exception($"Undefined beam profile in calibration for {lightHead.Identifier}");
            }

            return lens.BeamProfiles.GetIrradianceScale(
                distanceFromLensToTarget, baseCalibratedMinIrradiance,
                baseCalibratedMaxIrradiance, out totalScale, out humanReadableResult);
        }

        /// <summary>
        /// Validates and sends irradiance for up to four heads in one command; list position i is
        /// head i + 1. Fails without sending when the list is empty, has more than four entries, or
        /// any non-null entry cannot be computed or is out of range.
        /// </summary>
        public bool SetIrradiance(IList<LightHeadUsage> lightHeadUsages, out string humanReadableResult)
        {
            var headCount = lightHeadUsages.Count;

            if (headCount == 0)
            {
                humanReadableResult = $"No Minimum Irradiance values were provided.  Expected {NumberOfHeadsSupported} but got 0.";
                log.Error(humanReadableResult);
                return false;
            }

            if (headCount > NumberOfHeadsSupported)
            {
                humanReadableResult = $"Only {NumberOfHeadsSupported} irradiance values are valid.  The calibration file surpassed this count with {headCount}.";
                log.Error(humanReadableResult);
                return false;
            }

            // Heads without an entry, or with a null entry, keep 0 in all three slots: for a list
            // [null, u2], only head 2's slots are filled.
            var minIrradiance = new float[NumberOfHeadsSupported];
            var maxIrradiance = new float[NumberOfHeadsSupported];
            var minTotalIrradiance = new float[NumberOfHeadsSupported];

            for (var i = 0; i < headCount; i++)
            {
                var lightHeadUsage = lightHeadUsages[i];

                if (lightHeadUsage == null)
                    continue;

                //Get the min and max irradiance from the lamp and calculate the actual required.
                if (!GetIrradianceSettings(i + 1, lightHeadUsage, out minIrradiance[i], out maxIrradiance[i], out minTotalIrradiance[i], out humanReadableResult))
                {
                    humanReadableResult = $"Failed to get required irradiance from calibration for light head {i}.  Could not send request to light controller.";
                    log.Error(humanReadableResult);
                    return false;
                }
            }

            // Only exceptions from building or sending the command are caught here; a
            // NotSupportedException thrown while computing settings in the loop above reaches the
            // caller.
            try
            {
                // Argument order is the minimums for heads 1 to 4, the maximums for heads 1 to 4,
                // then the scaled requested values for heads 1 to 4.
                var command = new LX500Command_SetIrradiance(
                   minIrradiance[0], minIrradiance[1], minIrradiance[2], minIrradiance[3],
                   maxIrradiance[0], maxIrradiance[1], maxIrradiance[2], maxIrradiance[3],
                   minTotalIrradiance[0], minTotalIrradiance[1], minTotalIrradiance[2], minTotalIrradiance[3]);

                if (!Connect(command))
                {
                    humanReadableResult = $"Failed to set irradiance on light controller.  Read log for details.";
                    log.Error(humanReadableResult);
                    return false;
                }
            }
            catch (NotSupportedException nse)
            {
                log.Info($"{nse.Message}");
                humanReadableResult = nse.Message;
                return false;
            }

            humanReadableResult = string.Empty;
            return true;
        }

        /// <summary>
        /// Produces three values for one head: its range and the requested irradiance scaled for
        /// the device. The range from GetIrradianceRange feeds a second scaling to the usage's
        /// target distance; the request must fall inside that result, and is then scaled with the
        /// multi-shot overload and returned as totalMinIrradiance. Only the nozzle and
        /// print-a-layer positions are accepted here.
        /// </summary>
        private bool GetIrradianceSettings(int headId, LightHeadUsage lightHeadUsage, out float minIrradiance, out float maxIrradiance, out float totalMinIrradiance, out string error)
        {
            error = string.Empty;

            // calibratedDistance is the distance GetIrradianceRange used: the nozzle beam distance
            // or the usage's own distance.
            if (!GetIrradianceRange(headId, lightHeadUsage, out minIrradiance, out maxIrradiance, out float calibratedDistance, out error))
            {
                totalMinIrradiance = 0f;
                return false;
            }
            totalMinIrradiance = 0f;

            var head = GetHead(headId);
            if (head == null)
            {
                return false;
            }

            float totalMinCalibratedIrradiance;
            float totalMaxCalibratedIrradiance;
            // The downward calibration position passes GetIrradianceRange but is rejected by the
            // else branch.
            if (lightHeadUsage.Usage == LightHeadArmPositionEnum.FocusedOnPoint25InchNozzle || lightHeadUsage.Usage == LightHeadArmPositionEnum.PrintALayerCureALayer)
            {
                if (!GetTotalIrradiance(head, lightHeadUsage.Lens, lightHeadUsage.DistanceFromLensToTarget,
                    calibratedDistance, minIrradiance,
                    maxIrradiance, out totalMinCalibratedIrradiance,
                    out totalMaxCalibratedIrradiance,
                    out error))
                {
                    return false;
                }
            }
            else
            {
                error = $"Unexpected Light Head Usage Position: ({lightHeadUsage.Usage})";
                log.Error(error);
                return false;
            }

            // Example: with a range of 0.5 to 4, a request of 5 fails and a request of 2 goes on.
            if (lightHeadUsage.Irradiance < totalMinCalibratedIrradiance || lightHeadUsage.Irradiance > totalMaxCalibratedIrradiance)
            {
                error = $"Desired irradiance is not in the acceptable range.  Desired {lightHeadUsage.Irradiance} but range is {totalMinCalibratedIrradiance} to {totalMaxCalibratedIrradiance}";
                log.Error(error);
                return false;
            }

            var calibratedIrradiance = lightHeadUsage.Irradiance;
            if (!GetTotalIrradiance(head, lightHeadUsage.Lens,
                lightHeadUsage.DistanceFromLensToTarget,
                minIrradiance, maxIrradiance,
                ref calibratedIrradiance, out error))
            {
                log.Error(error);
                return false;
            }

            // Only this value is changed by the scaling; the range outputs keep the values from
            // GetIrradianceRange.
            totalMinIrradiance = calibratedIrradiance;
            return true;
        }

        /// <summary>
        /// Maps head ID 1 to 4 onto the stored list; IDs outside that range return null instead of
        /// throwing.
        /// </summary>
        private ILightHead GetHead(int headId)
        {
            if (headId < 1 || headId > NumberOfHeadsSupported)
                return null;

            return LightHeads[headId - 1];
        }

        #endregion

        #region LightOn

        /// <summary>
        /// Turns on one head's exposure for a given time, by default the maximum from
        /// GetMaxExposure. Reads the current run flags, sets this head's exposure time, then sends
        /// run flags only when they differ from the status just read; other heads keep their read
        /// flags. Returns false on a bad head or a failed command; GetLightStatus can throw.
        /// </summary>
        public bool LightOn(ToolType toolType, Guid toolUniqueIdentifier, int? time = null)
        {
            // The first calibrated head for the tool type decides which device head is used.
            var head = mCalibrationValues.LightEmitterHardware.GetFirstHead(toolType);
            if (!CheckHead(head))
            {
                return false;
            }

            var LX500GetRunExposure = new LX500Command_GetRunExposure();
            if (!Connect(LX500GetRunExposure))
            {
                return false;
            }

            bool? H1RunExp = LX500GetRunExposure.Head1RunExposure;
            bool? H2RunExp = LX500GetRunExposure.Head2RunExposure;
            bool? H3RunExp = LX500GetRunExposure.Head3RunExposure;
            bool? H4RunExp = LX500GetRunExposure.Head4RunExposure;
            int? SetTime1 = default;
            int? SetTime2 = default;
            int? SetTime3 = default;
            int? SetTime4 = default;

            // With no time given, the maximum from GetMaxExposure is used, which is 9999.
            if (!time.HasValue)
            {
                if (!GetMaxExposure(head.Identifier, out int _, out int defaultTime))
                {
                    return false;
                }

                time = defaultTime;
            }


            switch (head.Identifier)
            {
                case 1:
                    H1RunExp = true;
                    SetTime1 = time.Value;
                    break;
                case 2:
                    H2RunExp = true;
                    SetTime2 = time.Value;
                    break;
                case 3:
                    H3RunExp = true;
                    SetTime3 = time.Value;
                    break;
                case 4:
                    H4RunExp = true;
                    SetTime4 = time.Value;
                    break;
                default:
                    throw new NotSupportedException($"Light Controller does not support head id {head.Identifier}");
            }

            // Only the target head's time is set; the others are sent as null.
            var commandTime = new LX500Command_SetExposureTime(head1ExposureTime: SetTime1, head2ExposureTime: SetTime2, head3ExposureTime: SetTime3, head4ExposureTime: SetTime4);
            if (!Connect(commandTime))
            {
                return false;
            }


            // Throws if the read fails or any head flag is missing, so LightOn can end with an
            // exception rather than false.
            var currentStatus = GetLightStatus();

            bool valuesAreDifferent = true;
            // Example: read flags false, true, false, false with target head 1 give true, true,
            // false, false; a current status of those same four values skips the send.
            if (currentStatus != null && currentStatus.Count == 4
                && H1RunExp != null && H1RunExp == currentStatus[0]
                && H2RunExp != null && H2RunExp == currentStatus[1]
                && H3RunExp != null && H3RunExp == currentStatus[2]
                && H4RunExp != null && H4RunExp == currentStatus[3]
                )
            {
                valuesAreDifferent = false;
            }

            if (valuesAreDifferent)
            {
                var command = new LX500Command_SetRunExposure(H1RunExp, H2RunExp, H3RunExp, H4RunExp);
                return Connect(command);
            }

            //Values are already set as desired.
            return true;
        }

        /// <summary>
        /// Returns the fixed range 1 to 9999 for any valid head and throws NotSupportedException
        /// for other IDs; it does not query the device.
        /// </summary>
        private bool GetMaxExposure(int headId, out int minTime, out int maxTime)
        {
            if (!CheckHeadIdValue(headId))
            {
                throw new NotSupportedException($"Light Controller only supports head IDs from 1 through {NumberOfHeadsSupported}.  ID {headId} is not supported.");
            }

            minTime = 1;
            maxTime = 9999;

            return true;
        }

        /// <summary>
        /// Clears one head's run flag while keeping the others as read, so turning one head off
        /// leaves the rest running. Does nothing and returns true while power-on has not reported
        /// success.
        /// </summary>
        private bool StopLight(int headId)
        {
            //after the power-on has been requested, make sure it didn't fail before sending command to dispense
            if (HasValidPower)
            {
                var statusCommand = new LX500Command_GetRunExposure();
                if (!Connect(statusCommand))
                {
                    return false;
                }

                bool? H1RunExp = statusCommand.Head1RunExposure;
                bool? H2RunExp = statusCommand.Head2RunExposure;
                bool? H3RunExp = statusCommand.Head3RunExposure;
                bool? H4RunExp = statusCommand.Head4RunExposure;

                switch (headId)
                {
                    case 1:
                        H1RunExp = false;
                        break;
                    case 2:
                        H2RunExp = false;
                        break;
                    case 3:
                        H3RunExp = false;
                        break;
                    case 4:
                        H4RunExp = false;
                        break;
                    default:
                        throw new NotSupportedException($"Head ID {headId} is not supported.");
                }

                var command = new LX500Command_SetRunExposure(H1RunExp, H2RunExp, H3RunExp, H4RunExp);
                if (!Connect(command))
                {
                    return false;
                }
            }

            // Also returned without any device contact when HasValidPower is false.
            return true;
        }

        /// <summary>
        /// Resolves the head by tool type; an unknown tool or a head ID outside 1 to 4 gives false.
        /// </summary>
        public bool LightOff(ToolType toolType, Guid toolUniqueIdentifier)
        {
            var head = mCalibrationValues.LightEmitterHardware.GetFirstHead(toolType);
            if (!CheckHead(head))
            {
                return false;
            }

            return StopLight(head.Identifier);
        }

        /// <summary>
        /// Each head is stopped in turn, each with its own read and write when power is valid; a
        /// failure on one does not skip the rest.
        /// </summary>
        public bool LightsOff()
        {
            var success = true;

            for (var i = 1; i <= NumberOfHeadsSupported; i++)
            {
                if (!StopLight(i))
                {
                    success = false;
                }
            }

            return success;

        }

        /// <summary>
        /// Returns the four run-exposure flags in head order, throwing instead of returning false
        /// when the read fails or any flag is missing.
        /// </summary>
        public IList<bool> GetLightStatus()
        {
            var statusCommand = new LX500Command_GetRunExposure();
            if (!Connect(statusCommand))
            {
                log.Error($"Unable to read run exposure status from OmniCure light controller");
                throw new Exception($"Unable to read run exposure status from OmniCure light controller");
            }

            if (!statusCommand.Head1RunExposure.HasValue
                || !statusCommand.Head2RunExposure.HasValue
                || !statusCommand.Head3RunExposure.HasValue
                || !statusCommand.Head4RunExposure.HasValue)
            {
                var exceptionMessage = $"OmniCure light controller didn't return exposure status for all four heads.  Expected value of true/false but received " +
                    $"[{statusCommand.Head1RunExposure} {statusCommand.Head2RunExposure} {statusCommand.Head3RunExposure} {statusCommand.Head4RunExposure}]";

                log.Error(exceptionMessage);
                throw new Exception(exceptionMessage);
            }

            return new List<bool>
            {
                statusCommand.Head1RunExposure.Value,
                statusCommand.Head2RunExposure.Value,
                statusCommand.Head3RunExposure.Value,
                statusCommand.Head4RunExposure.Value
            };
        }

        #endregion

        #region RequestPowerOnOff

        //Includes request to turn the light controller on
        public bool RequestPowerOn(bool isCageShieldingAdequate,
            IList<ILightHead> lightHeads, ToolType? toolType = null, Guid ? toolUniqueIdentifier = null)
        {
            log.Info("Request to turn power on");

            // Without a robot the supply cannot be switched, so power is marked invalid.
            if (mRobot == null)
            {
                log.Error("mRobot is not set for OmniCure Light Controller.");
                HasValidPower = false;
                return false;
            }

            // Stored before the check so CheckLightControllerStatus reuses it on later power
            // cycles.
            CageShieldingAdequate = isCageShieldingAdequate;

            // Power is allowed with adequate shielding or with accepted safety concerns.
            if (!CageShieldingAdequate && !SafetyConcernsAccepted)
            {
                log.Error("Cage shielding is not adequate, and operator did not accept the safety concerns.");
                HasValidPower = false;
                return false;
            }

            // A new token replaces any cancelled by an earlier RequestPowerOff; the task and
            // Initialize both watch it. If it is cancelled before the task starts, the delegate
            // does not run and PowerOnComplete is not raised.
            jobCancellationTokenSource = new CancellationTokenSource();
            JobCancellationToken = jobCancellationTokenSource.Token;
            // Returns before the event fires. The task runs Initialize with the given heads (about
            // 14.6 s: supply on, boot wait, port, connect) and then raises PowerOnComplete.
            Task.Factory.StartNew(async () =>
            {
                await Task.Delay(50);

                // StopLight and LightsOff skip the device while HasValidPower is false.
                HasValidPower = Initialize(lightHeads, JobCancellationToken);
                // The event argument carries the result of Initialize, so listeners learn of a
                // failure here and not from the return value.
                PowerOnComplete?.Invoke(this, new LightControllerPowerEventArgs(HasValidPower));
                log.Info("Fire PowerOnComplete for OmniCure light");
            }, JobCancellationToken);

            log.Info("Request to turn power on complete");
            // true only means the task was queued.
            return true;
        }

        public bool RequestPowerOff(ToolType? toolType = null, Guid ? toolUniqueIdentifier = null)
        {
            // Switches the unit off: cancels pending jobs, sends disconnect, drops the supply pin,
            // then raises PowerOffComplete from a task. Returns false only when setting the pin
            // reports failure.
            log.Info("RequestPowerOff");

            // Cancelled first so a port error during shutdown does not reconnect, commands that
            // find the port closed give up, and an Initialize still in its boot wait returns
            // false.
            jobCancellationTokenSource.Cancel();

            // A failed disconnect is only logged; the supply is still switched off.
            if (!Shutdown())
            {
                log.Error("Unable to disconnect OmniCure light controller.");
            }

            // With no robot the null-conditional yields null, which is not false, so the method
            // goes on and returns true.
            if (mRobot?.SetDigitalOutput(PowerEnablePin, false) == false)
            {
                log.Error("Exception while trying to turn power to light controller OFF.");
                return false;
            }

            Task.Factory.StartNew(async () =>
            {
                await Task.Delay(50);

                HasValidPower = false;
                // Always reports true; HasValidPower is cleared just before.
                PowerOffComplete?.Invoke(this, new LightControllerPowerEventArgs(true));
                log.Info("Fire PowerOffComplete for OmniCure light");
            });

            return true;
        }

        /// <summary>
        /// Controls whether RequestPowerOn may proceed when cage shielding is not adequate.
        /// </summary>
        public void AcceptOrRejectSafetyConcerns(bool acceptReject)
        {
            SafetyConcernsAccepted = acceptReject;
        }

        #endregion

        #region LightHasPower

        /// <summary>
        /// Reflects the last power-on or power-off task result, not a live query of the unit.
        /// </summary>
        public bool HasPowerOn()
        {
            return HasValidPower;
        }

        #endregion

        #region GetTimes

        /// <summary>
        /// 21 000 ms, the same as the default MaxCalibrationTime and longer than the roughly 14.1 s
        /// of fixed waits in Initialize.
        /// </summary>
        public int MaximumPowerOnTime()
        {
            return 1_000 * 21;
        }

        /// <summary>
        /// 50 ms, the delay before the power-off task raises its event.
        /// </summary>
        public int MaximumPowerOffTime()
        {
            return 50;
        }

        #endregion

        /// <summary>
        /// Maps a tool type to head ID 1 to 4 through the first calibrated head; null when the tool
        /// has no head or its ID is out of range.
        /// </summary>
        private int? GetHeadIdFromToolType(ToolType toolType)
        {
            var head = mCalibrationValues.LightEmitterHardware.GetFirstHead(toolType);
            if (!CheckHead(head))
            {
                return null;
            }

            return head.Identifier;
        }

        #region AutoCalibrate
        /// <summary>
        /// Runs the device's auto-calibration on one head: clear alarms, show the main screen, read
        /// the calibration status and check it can start, send the start command, then poll every
        /// second until the head stops calibrating or MaxCalibrationTime passes. Stores the
        /// due-date flag for GetCalibrationSystemExpiration. Every failure, exceptions included, is
        /// returned as false with a message.
        /// </summary>
        public bool AutoCalibrate(ToolType toolType, out string humanReadableResult)
        {
            LX500Command_GetCalibration getCalibrationCommand;

            try {
                // Preset so an unmapped tool type returns with a message.
                humanReadableResult = "Light Controller did not receive a success message when trying to clear alarm.";

                var headId = GetHeadIdFromToolType(toolType);
                if (!headId.HasValue)
                {
                    return false;
                }

                var clearCommand = new LX500Command_ClearAlarm();
                if (!Connect(clearCommand))
                {
                    humanReadableResult = "Light Controller did not receive a success message when trying to clear alarm.";
                    return false;
                }

                // A failed screen change is logged but does not stop the calibration.
                var setScreenCommand = new LX500Command_SetScreen(LX500ScreenEnum.Main);
                if (!Connect(setScreenCommand))
                {
                    log.Error($"Unable to set screen to main.  Proceeding in the hopes the screen is currently on Main.");
                }

                //This command can be used to call IsCalibrationDueDateExpired()
                getCalibrationCommand = new LX500Command_GetCalibration();

                //AutoCalibrate is hanging waiting for IsCalibrationDueDateExpired to be called
                //by LightControllerViewModel, but it doesn't update once it's connected.  I can't figure out how to define a response call that goes to both
                //the autocalibrate command waiting and the update cycle that checks.  (Both responses are looking at the same part of the delegate, not the command.)
                //In light of that, I'm going to read the error state and store it, so IsCalibrationDueDateExpired just reads my stored value after requesting the update.
                //This will not attempt to return IsCalibrationDueDateExpired and will still provide a useful error message that the disconnect can display to the user.
                if (!Connect(getCalibrationCommand))
                {
                    humanReadableResult = $"Unable to schedule autocalibrate operation on Light Controller.";
                    log.Error(humanReadableResult);
                    return false;
                }

                // Stored from this first read as well, so the flag is set even when a later step
                // fails.
                IsCalibrationDueDateExpired = getCalibrationCommand.ErrorStatusLightSensor == LS100CalibrationErrorEnum.CalibrationDueDateExpired;

                // duringStart true lets any controller code other than the sensor-error code pass,
                // so at this point only a sensor problem blocks the start.
                if (!SuccessfulCalibrationValue(getCalibrationCommand.ErrorStatusLightController, getCalibrationCommand.ErrorStatusLightSensor, true, out humanReadableResult))
                {
                    log.Error(humanReadableResult);
                    return false;
                }

                // Starts calibration of the chosen head only.
                var command = new LX500Command_SetCalibration(headId.Value);

                if (!Connect(command))
                {
                    humanReadableResult = $"Unable to schedule autocalibrate operation on Light Controller.";
                    log.Error(humanReadableResult);
                    return false;
                }

                Thread.Sleep(285); //From OmniCure's code.  EIGHT_TIMES_AMBIENT_LIGHT_TIME

                bool autoCalibrationInProgress = true;
                var readStatusErrors = 0;
                LX500CalibrationErrorEnum errorStatusLightController = LX500CalibrationErrorEnum.Success;
                LS100CalibrationErrorEnum errorStatusLightSensor = LS100CalibrationErrorEnum.Success;

                // Each pass reads the status, then sleeps 1000 ms; with the 21 000 ms limit there
                // are at most about 21 reads before the time check ends the loop.
                var watch = DateTime.UtcNow;
                while (autoCalibrationInProgress && (DateTime.UtcNow - watch).TotalMilliseconds < MaxCalibrationTime)
                {
                    // A failed read ends polling and leaves the last known in-progress state for
                    // the check after the loop.
                    if (!Connect(getCalibrationCommand))
                    {
                        var errMsg = $"Mid calibration read status operation {readStatusErrors} failed on Light Controller.";
                        log.Error(errMsg);
                        break;
                    }

                    // Counts completed reads and appears in the failure message.
                    readStatusErrors++;

                    switch (headId)
                    {
                        case 1:
                            autoCalibrationInProgress = getCalibrationCommand.Head1IsCalibrating;
                            break;
                        case 2:
                            autoCalibrationInProgress = getCalibrationCommand.Head2IsCalibrating;
                            break;
                        case 3:
                            autoCalibrationInProgress = getCalibrationCommand.Head3IsCalibrating;
                            break;
                        case 4:
                            autoCalibrationInProgress = getCalibrationCommand.Head4IsCalibrating;
                            break;
                        default:
                            throw new NotSupportedException($"Unsupported head ID {(headId)}");
                    }

                    // Error states are kept once a non-default value is seen, so a later read with
                    // default values does not hide an error from an earlier one.
                    if (getCalibrationCommand.ErrorStatusLightController != default || getCalibrationCommand.ErrorStatusLightSensor != default)
                    {
                        errorStatusLightController = getCalibrationCommand.ErrorStatusLightController;
                        errorStatusLightSensor = getCalibrationCommand.ErrorStatusLightSensor;
                    }

                    Thread.Sleep(1000);
                }

                // A failed status read or the time limit ends the loop before the head reported
                // that it finished, so the unchanged error states do not show a success.
                if (autoCalibrationInProgress)
                {
                    humanReadableResult = $"Light Controller did not finish the calibration.";
                    log.Error(humanReadableResult);
                    return false;
                }

                // Stored for GetCalibrationSystemExpiration, which reports this value and stays
                // null until AutoCalibrate has read the calibration status.
                IsCalibrationDueDateExpired = errorStatusLightSensor == LS100CalibrationErrorEnum.CalibrationDueDateExpired;

                // duringStart false here, so any controller code other than Success or a sensor
                // error with a Success sensor state fails.
                var result = SuccessfulCalibrationValue(errorStatusLightController, errorStatusLightSensor, false, out humanReadableResult);

                if (!result)
                {
                    log.Error(humanReadableResult);
                }

                return result;
            } catch (TimeoutException te)
            {
                // A TimeoutException from any command, such as a read passing the port's
                // ReadTimeout, ends up here.
                humanReadableResult = $"Light Controller timed out while waiting for calibration response.";
                log.Error(humanReadableResult);
                log.Error(te.Message);
                log.Error(te.StackTrace);
                return false;
            }
            catch (Exception e)
            {
                humanReadableResult = $"Unexcepted exception turned while auto calibrating light controller";
                log.Error(humanReadableResult);
                log.Error(e.Message);
                log.Error(e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Maps the two error states to a pass or fail and a description. Success passes; the
        /// sensor-error code passes only when the sensor state is Success, and then gives the
        /// Success description; any other controller code passes only when duringStart is true.
        /// Example: during start, such a code gives true with the Success text; after calibration
        /// it gives false with that code's own description.
        /// </summary>
        private bool SuccessfulCalibrationValue(LX500CalibrationErrorEnum errorStatusLightController, LS100CalibrationErrorEnum errorStatusLightSensor, bool duringStart, out string reason)
        {
            switch (errorStatusLightController)
            {
                case LX500CalibrationErrorEnum.Success:
                    reason = Utilities.DescriptionAttr<LX500CalibrationErrorEnum>(errorStatusLightController);
                    return true;
                case LX500CalibrationErrorEnum.LS100Error:
                    if (errorStatusLightSensor == LS100CalibrationErrorEnum.Success)
                    {
                        reason = Utilities.DescriptionAttr<LX500CalibrationErrorEnum>(LX500CalibrationErrorEnum.Success);
                        return true;
                    }

                    reason = Utilities.DescriptionAttr<LS100CalibrationErrorEnum>(errorStatusLightSensor);
                    return false;
                default:
                    if (duringStart)
                    {
                        reason = Utilities.DescriptionAttr<LX500CalibrationErrorEnum>(LX500CalibrationErrorEnum.Success);
                        return true;
                    }

                    reason = Utilities.DescriptionAttr<LX500CalibrationErrorEnum>(errorStatusLightController);
                    return false;
            }
        }

        /// <summary>
        /// Reads the remaining calibration hours for all heads and picks the one for the tool;
        /// false when the tool has no head or the read fails.
        /// </summary>
        public bool GetCalibrationHours(ToolType toolType, out int hours)
        {
            hours = 0;
            var headId = GetHeadIdFromToolType(toolType);
            if (!headId.HasValue)
            {
                return false;
            }

            var command = new LX500Command_GetCalibrationHoursRemaining();
            if (!Connect(command))
            {
                log.Error($"Unable to read calibration hours remaining on Light Controller");
                return false;
            }

            switch (headId)
            {
                case 1:
                    hours = command.Head1Hours;
                    break;
                case 2:
                    hours = command.Head2Hours;
                    break;
                case 3:
                    hours = command.Head3Hours;
                    break;
                case 4:
                    hours = command.Head4Hours;
                    break;
                default:
                    throw new NotSupportedException($"Light Controller does not support head id {headId}");
            }

            return true;
        }

        /// <summary>
        /// Does not query the unit; returns true with whatever AutoCalibrate last stored, or null
        /// before any run.
        /// </summary>
        public bool GetCalibrationSystemExpiration(out bool? expired)
        {
            expired = IsCalibrationDueDateExpired;
            return true;
        }
        #endregion

        #region GetDistanceFromEmitterToDefaultTarget
        /// <summary>
        /// Returns the head's nozzle beam distance from calibration, not a device value; false when
        /// the tool has no head or no entry in the stored list.
        /// </summary>
        public bool GetDistanceFromEmitterToDefaultTarget(ToolType toolType, out float distanceFromLensToTarget)
        {
            distanceFromLensToTarget = 0;
            var headId = GetHeadIdFromToolType(toolType);
            if (!headId.HasValue)
            {
                return false;
            }

            var head = GetHead(headId.Value);
            if (head == null)
            {
                return false;
            }

            distanceFromLensToTarget = head.BeamDistanceFocusedOnNozzle;
            return true;
        }
        #endregion

        #region CheckHead
        /// <summary>
        /// A head passes when present and its ID is 1 to 4; an out-of-range ID is logged by
        /// CheckHeadIdValue.
        /// </summary>
        private static bool CheckHead(ILightHead head)
        {
            if (head == null)
            {
                return false;
            }

            return CheckHeadIdValue(head.Identifier);
        }

        private static bool CheckHeadIdValue(int headId)
        {
            if (headId < 1 || headId > NumberOfHeadsSupported)
            {
                log.Error($"Light Controller supports head IDs from 1 through {NumberOfHeadsSupported}.  " +
                    $"Provided ID {headId} is not supported.");
                return false;
            }

            return true;
        }
        #endregion

        /// <summary>
        /// Finds the first lens, across arm assemblies for this tool type, whose focusing diameter
        /// equals the given one exactly; null when none does.
        /// </summary>
        public Lens GetLens(ToolType toolType, double focusingLensDiameter)
        {
            var lightHead = (from a in mCalibrationValues.LightEmitterHardware.LightHeadArmAssemblies
                             from l in a.LightHead.Lenses
                             where
                                a.ToolType == toolType &&
                                 l.FocusingLensDiameter == focusingLensDiameter
                             select l).FirstOrDefault();
            return lightHead;
        }
    }
}
