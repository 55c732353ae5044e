using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Tools.Pipette;
using log4net;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.Pipette.Tricontinent
{
    /// <summary>
    /// Represents an abstract BioAssemblyBot pipette controller class for a Tricontinent Assist Plus programmable pipette.
    /// </summary>
    public abstract class PipetteTriContinentControllerBase : IPipetteController
    {
        /// <summary>
        /// Represents the maximum number of times the pipette client will retry to send the same
        /// command to the BioAssemblyBot.Tools.Pipette.PipetteTriContinentServer server.
        /// </summary>
        protected const int _sendCommandRetryMaxCount = 5;

        /// <summary>
        /// Represents the log 4 net logger.
        /// </summary>
        protected readonly ILog _log = LogManager.GetLogger(typeof(PipetteTriContinentControllerBase));

        /// <summary>
        /// Represents a flag that indicates whether we should enable pressure streaming or not.
        /// </summary>
        private readonly bool _isPressureStreamingEnabled;

        /// <summary>
        /// Represents the recurring time span you want to pool a command before you timeout.
        /// </summary>
        protected readonly TimeSpan _sendCommandRetryInterval;

        /// <summary>
        /// Represents the robot client.
        /// </summary>
        private readonly IRobotProvider _robot;

        /// <summary>
        /// Represents a custom BioAssemblyBot.Tools.Pipette.PipetteTriContinentServer instance.
        /// </summary>
        protected readonly TriContinentPipetteTcpClient _pipetteClient;

        /// <summary>
        /// Represents a pipette initialization and configuration semaphore.
        /// </summary>
        protected readonly SemaphoreSlim _initAndConfigLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Represents the maximum retry attempt to initialize and configure the pipette controller.
        /// </summary>
        protected readonly int _initRetryAttemptMaxCount;

        /// <summary>
        /// Gets the TipSizeMicroliters.
        /// </summary>
        /// <value>The TipSizeMicroliters.</value>
        public abstract float TipSizeMicroliters { get; }

        /// <summary>
        /// Represents a Double value instance of how many microsteps per milliliter.
        /// </summary>
        protected double _microstepsPerMilliliter = 0;

        /// <summary>
        /// Configure the pipette.
        /// </summary>
        /// <param name="cancelToken">Represents the cancellation token that will allow the user to cancel the underling operation. (Default to CancellationToken.None)</param>
        /// <returns>Returns a task that is associated with configuring the pipette.</returns>
        public abstract Task ConfigurePipetteAsync(CancellationToken cancelToken = default);
        /// <summary>
        /// Check to see if this pipette has tip sensor.
        /// </summary>
        /// <param name="cancelToken">Represents the cancellation token that will allow the user to cancel the underling operation. (Default to CancellationToken.None)</param>
        /// <returns>Returns true if this pipette has tip sensor, else it returns false.</returns>
        public abstract bool PipetteHasTipSensor(CancellationToken cancelToken = default);
        /// <summary>
        /// Returns a task that return a nullable boolean that represents if we have a tip on.
        /// </summary>
        /// <param name="cancelToken">Represents the cancellation token that will allow the user to cancel the underling operation. (Default to CancellationToken.None)</param>
        /// <returns>Returns a task that return a nullable boolean that represents if we have a tip on.</returns>
        public abstract Task<bool?> PipetteHasTipAsync(CancellationToken cancelToken = default);
        /// <summary>
        /// Check to see if this pipette has tip ejector.
        /// </summary>
        /// <param name="cancelToken">Represents the cancellation token that will allow the user to cancel the underling operation. (Default to CancellationToken.None)</param>
        /// <returns>Returns true if this pipette has tip ejector, else it returns false.</returns>
        public abstract bool PipetteHasTipEjector(CancellationToken cancelToken = default);
        /// <summary>
        /// Check to see if this pipette has pressure streaming.
        /// </summary>
        /// <param name="cancelToken">Represents the cancellation token that will allow the user to cancel the underling operation. (Default to CancellationToken.None)</param>
        /// <returns>Returns true if this pipette has pressure streaming, else it returns false.</returns>
        public abstract bool PipetteHasPressureStreaming(CancellationToken cancelToken = default);
        /// <summary>
        /// Gets the number of pipette channels.
        /// </summary>
        /// <value>The number of pipette channels.</value>
        public abstract int NumberOfPipetteChannels();

        /// <summary>
        /// Constructs a PipetteTriContinentControllerBase instance.
        /// </summary>
        /// <param name="enablePressureStreaming">Represents a boolean flag that indicates whether we should enable pressure streaming or not.</param>
        /// <param name="initRetryAttemptMaxCount">Represents the maximum retry attempt to initialize and configure the pipette controller.</param>
        /// <param name="robot">Represents the robot client.</param>
        /// <param name="tcpListenPort">Represents the pipette tcp listen port.</param>
        public PipetteTriContinentControllerBase(bool enablePressureStreaming,
                                                 int initRetryAttemptMaxCount,
                                                 IRobotProvider robot,
                                                 int tcpListenPort)
        {
            _isPressureStreamingEnabled = enablePressureStreaming;
            _initRetryAttemptMaxCount = initRetryAttemptMaxCount;
            // This is the pause between a failed aspirate or dispense send and the idle wait that
            // precedes the next attempt.
            _sendCommandRetryInterval = TimeSpan.FromMilliseconds(1000);
            _robot = robot;
            _pipetteClient = new TriContinentPipetteTcpClient(tcpListenPort);
        }

        /// <summary>
        /// Returns a task that return a BioAssemblyBot.Tools.Pipette.PipetteResponse data object that contains the pipette's response.
        /// </summary>
        /// <param name="cancelToken">Represents the cancellation token that will allow the user to cancel the underling operation. (Default to CancellationToken.None)</param>
        /// <returns>Returns a task that return a BioAssemblyBot.Tools.Pipette.PipetteResponse data object that contains the pipette's response.</returns>
        public virtual async Task<PipetteResponse> InitializeAndHomePipetteAsync(CancellationToken cancelToken = default)
        {
            // Waiting on the lock sits outside the try, so a cancellation while waiting throws
            // without reaching the Release in the finally block. Once acquired, the lock
            // serializes concurrent init/home callers, and it is released on every exit path,
            // including the final IOException.
            await _initAndConfigLock.WaitAsync(cancelToken);
            try
            {
                _log.Info("Start pipette initialization and configuring process ...");
                // Each attempt is a full idle-wait, correction-mode, idle-wait sequence. If
                // _initRetryAttemptMaxCount is zero or negative, no attempt runs and the
                // IOException below is thrown straight away.
                for (int i = 0; i < _initRetryAttemptMaxCount; i++)
                {
                    try
                    {
                        _log.Info($"Pip config and home attempt #{i + 1} of allowed {_initRetryAttemptMaxCount} ...");

                        // The pipette must be idle before the servo mode is changed. This wait
                        // also throws OperationCanceledException on emergency stop or safety,
                        // which the catch below logs as a failed attempt before the next one
                        // starts.
                        var response1 = await this.WaitForPipetteIdleAsync(cancelToken);
                        if (response1.IsError)
                        {
                            throw new Exception("Error: Failed to reset and enable the hardware board of the pipette!, Error code: " + $"{response1.ErrorCode}");
                        }

                        // Set Correction mode of the servo + Zero encoder 
                        var response2 = await _pipetteClient.SendCommandAsync("CRA 18", cancelToken);
                        if (response2.IsError)
                        {
                            throw new Exception("Error: Failed to set correction mode of the servo! " + $"{response2.ErrorCode}");
                        }

                        // The second idle wait makes sure the servo command has physically
                        // finished before success is reported.
                        var response3 = await this.WaitForPipetteIdleAsync(cancelToken);
                        if (response3.IsError)
                        {
                            throw new Exception($"Error: Failed to call/run initialize on the pipetter!, Error code: {response3.ErrorCode}");
                        }
                        _log.Info("Pip 'config and home' are successfully completed.");
                        // This is the only success exit. Its response is the one from the second
                        // idle wait.
                        return response3;
                    }
                    catch (Exception ex)
                    {
                        // Every exception, cancellation included, is swallowed here so the loop
                        // can try again. Only exhausting all attempts surfaces an error to the
                        // caller.
                        _log.Error($"Failed in pip config and home attempt #{i + 1} of allowed {_initRetryAttemptMaxCount} ...", ex);
                    }
                }
                throw new IOException("Pip 'config and home' process failed after multiple times.");
            }
            finally
            {
                _initAndConfigLock.Release();
            }
        }

        /// <summary>
        /// Sets the pipetting rate.
        /// </summary>
        /// <param name="rate">Represents the pipetting rate.</param>
        /// <param name="cancelToken">Represents the cancellation token that will allow the user to cancel the underling operation. (Default to CancellationToken.None)</param>
        /// <returns>Returns a task that return a BioAssemblyBot.Tools.Pipette.PipetteResponse data object that contains the pipette's response.</returns>
        public async Task<PipetteResponse> SetPipettingRateAsync(double rate, CancellationToken cancelToken = default)
        {
            // The fractional part of the microstep rate is truncated, not rounded. For example,
            // 6000 × 0.0333 = 199.8 is sent as RAT 199.
            int microsteps = (int)(_microstepsPerMilliliter * rate);
            var result = await _pipetteClient.RetrySendCommandAsync($"RAT {microsteps}", cancelToken);
            return result;
        }

        /// <summary>
        /// Initiates the pipette to dispense all the aspirated liquid.
        /// </summary>
        /// <param name="cancelToken">Represents the cancellation token that will allow the user to cancel the underling operation. (Default to CancellationToken.None)</param>
        /// <returns>Returns a task that return a BioAssemblyBot.Tools.Pipette.PipetteResponse data object that contains the pipette's response.</returns>
        public async Task<PipetteResponse> PipetteDispenseAllAsync(CancellationToken cancelToken = default)
        {
            var result = await _pipetteClient.RetrySendCommandAsync("ASP 0", cancelToken);
            return result;
        }

        /// <summary>
        /// Retries the pipette aspirate.
        /// </summary>
        /// <param name="rate">Represents the pipetting rate of the aspirate.</param>
        /// <param name="totalVolume">Represents the total volume to aspirate.</param>
        /// <param name="cancelToken">Represents the cancellation token that will allow the user to cancel the underling operation. (Default to CancellationToken.None)</param>
        /// <returns>Returns a task that represents the async operation of retrying aspirate.</returns>
        public async Task RetryPipetteAspirateAsync(double rate, double totalVolume, CancellationToken cancelToken = default)
        {
            // The rate is expressed in microsteps by the same per-millilitre factor as the volume.
            // Here is an example with _microstepsPerMilliliter = 6000, rate = 2 and totalVolume =
            // 0.05. The rate becomes 12000, the distance 300 microsteps, and from position 1000
            // the target is 1300.
            double microstepsPerUlRate = _microstepsPerMilliliter * rate;
            int aspirateMicrostepsDistance = (int)(totalVolume * _microstepsPerMilliliter);
            int currentPosition = await GetPipettePositionAsync();
            int newDispenseDestination = currentPosition + aspirateMicrostepsDistance;
            // On the first pass this equals the full aspirate distance. After each move it is
            // recomputed as the absolute remaining gap to the fixed target, so later passes only
            // top up the shortfall.
            int distanceFromAccuracyId = newDispenseDestination - currentPosition;
            for (int i = 0; i < _sendCommandRetryMaxCount; i++)
            {
                try
                {
                    if (PipetteHasPressureStreaming() && _isPressureStreamingEnabled)
                    {
                        // Tell TriContinent Pipette to aspirate an amount equal to the amount off from the
                        // target volume.
                        await _pipetteClient.SendCommandAsync($"ASP {distanceFromAccuracyId}", cancelToken);

                        // Calculating an amount of time to wait for pipette to aspirate.
                        // Bringing distanceFromAccuracyId in terms of uL
                        int timeToWait = (int)((distanceFromAccuracyId / microstepsPerUlRate) * TipSizeMicroliters) + 600; // Added slight cushion to help with accuray
                        _log.Debug($"Expecting this aspirate to take {timeToWait} ms to physically complete.");

                        // Waiting the calculated amount of time for the pipette to finsih aspirating.
                        await Task.Delay(timeToWait);
                    }
                    else
                    {
                        await _pipetteClient.SendCommandAsync($"ASP {distanceFromAccuracyId}", cancelToken);
                    }
                }
                catch (Exception ex)
                {
                    _log.Error($"Failed to retry dispense submerge release volume attempt #{i}/{_sendCommandRetryMaxCount} ..." +
                               $" Total attempt (s): {i}, Max number of attempt (s) allowed: {_sendCommandRetryMaxCount}", ex);
                    if (i >= _sendCommandRetryMaxCount)
                    {
                        break;
                    }
                    await Task.Delay(_sendCommandRetryInterval, cancelToken);
                    await WaitForPipetteIdleAsync(cancelToken);
                }
                // The encoder position is read after every attempt, including failed sends, and
                // this decides whether the loop stops.
                int currentPosition2 = await GetPipettePositionAsync(cancelToken);
                distanceFromAccuracyId = Math.Abs(newDispenseDestination - currentPosition2);

                // A gap under 100 microsteps is accepted as reaching the target.
                if (distanceFromAccuracyId < 100)
                {
                    _log.Info($"Pipette retry aspiration successful, off by accuracy factor. " +
                              $"Encoder position ended at {currentPosition2}." +
                              $" Target was: {newDispenseDestination}");
                    break;
                }
                else if (currentPosition2 > newDispenseDestination)
                {
                    _log.Warn($"Pipette retry aspiration successful, but pipette disagrees that it reached its target position! " +
                              $"Encoder position says {currentPosition2}." +
                              $" BioAssemblyBot thinks it reached: {newDispenseDestination}!");
                    break;
                }
                else
                {
                    if (i < _sendCommandRetryMaxCount - 1)
                    {
                        _log.Info($"Pipette retry aspiration unsuccessful, off by {distanceFromAccuracyId} uL." +
                                  " Retrying... ");
                    }
                    else
                    {
                        _log.Error($"Pipette retry aspiration has failed! Retried {_sendCommandRetryMaxCount} times to no avail!");
                        throw new IOException($"Pipette retry aspiration has failed! Retried {_sendCommandRetryMaxCount} times to no avail!");
                    }
                }
            }
        }

        /// <summary>
        /// Retries the pipette dispense.
        /// </summary>
        /// <param name="rate">Represents the pipetting rate of the dispense.</param>
        /// <param name="totalVolume">Represents the total volume to dispense.</param>
        /// <param name="cancelToken">Represents the cancellation token that will allow the user to cancel the underling operation.</param>
        /// <returns>Returns a task that represents the async operation of retrying dispense.</returns>
        public async Task RetryPipetteDispenseAsync(double rate,
                                                    double totalVolume,
                                                    CancellationToken cancelToken)
        {
            // Same units as the aspirate path, but the move goes downward from the current
            // position.
            double microstepsPerUlRate = _microstepsPerMilliliter * rate;
            int dispenseDistanceMicrosteps = (int)(totalVolume * _microstepsPerMilliliter);
            int currentPipettePosition = await GetPipettePositionAsync(cancelToken);
            // The target is clamped at zero, so a dispense can never aim below the home position.
            // For example, from position 200 with a 300-microstep volume the target is 0 and the
            // distance 200.
            int newDispenseDestination = Math.Max(currentPipettePosition - dispenseDistanceMicrosteps, 0);
            int distanceFromAccuracyId = Math.Abs(newDispenseDestination - currentPipettePosition);

            // A zero distance means the pipette is already at 0 or the volume rounds down to no
            // microsteps. No DSP is sent in either case.
            if (distanceFromAccuracyId <= 0)
            {
                _log.Info($"[pipette-dispense-retry] retry not needed, dispense was successful, encoder says that current position is:" +
                          $" {currentPipettePosition}, our target position was: {newDispenseDestination}, and our distance from target position is {distanceFromAccuracyId}.");
                return;
            }

            for (int i = 0; i < _sendCommandRetryMaxCount; i++)
            {
                try
                {
                    if (PipetteHasPressureStreaming() && _isPressureStreamingEnabled)
                    {
                        // Tell TriContinent Pipette to dispense an amount equal to the amount off from the
                        // target volume.
                        await _pipetteClient.SendCommandAsync($"DSP {distanceFromAccuracyId}", cancelToken);

                        // Calculating an amount of time to wait for pipette to dispense
                        // Bringing distanceFromAccuracyId in terms of uL
                        int timeToWait = (int)((distanceFromAccuracyId / microstepsPerUlRate) * TipSizeMicroliters) + 600; // Added slight cushion to help with accuray
                        _log.Debug("[pipette-dispense-retry] Expecting this dispense will take " +
                                  $"{timeToWait} ms to physically complete.");

                        // Waiting the calculated amount of time for the pipette to finsih dispensing
                        await Task.Delay(timeToWait);
                    }
                    else
                    {
                        await _pipetteClient.SendCommandAsync($"DSP {distanceFromAccuracyId}", cancelToken);
                    }
                }
                catch (Exception ex)
                {
                    _log.Error($"Failed to retry dispense attempt #{i}/{_sendCommandRetryMaxCount} ..." +
                               $" Total attempt (s): {i}, Max number of attempt (s) allowed: {_sendCommandRetryMaxCount}", ex);
                    if (i >= _sendCommandRetryMaxCount)
                    {
                        break;
                    }
                    await Task.Delay(_sendCommandRetryInterval);
                    await WaitForPipetteIdleAsync(cancelToken);
                }

                int currentPosition = await GetPipettePositionAsync(cancelToken);
                distanceFromAccuracyId = Math.Abs(newDispenseDestination - currentPosition);

                // The same tolerance of under 100 microsteps applies here.
                if (distanceFromAccuracyId < 100)
                {
                    _log.Info($"Pipette retry dispense successful, off by accuracy factor. Encoder position ended at {currentPosition}." +
                              $" Target was: {newDispenseDestination}.");
                    break;
                }
                else if (currentPosition < newDispenseDestination)
                {
                    _log.Warn($"Pipette retry dispense successful, but pipette disagrees that it reached its target position!" +
                              $" Encoder position says {currentPosition}." +
                              $" BioAssemblyBot thinks it reached: {newDispenseDestination}!.");
                    break;
                }
                else
                {
                    if (i < _sendCommandRetryMaxCount - 1)
                    {
                        _log.Info($"Pipette retry dispense unsuccessful, off by {distanceFromAccuracyId} uL." +
                                  " Retrying... ");
                    }
                    else
                    {
                        _log.Error($"Pipette retry dispense has failed! Retried {_sendCommandRetryMaxCount} times to no avail!");
                        throw new IOException($"Pipette retry dispense has failed! Retried {_sendCommandRetryMaxCount} times to no avail!");
                    }
                }
            }
        }

        /// <summary>
        /// Returns a task that returns a integer instance that points to the pipette's current position.
        /// </summary>
        /// <param name="cancelToken">Represents the cancellation token that will allow the user to cancel the underling operation. (Default to CancellationToken.None)</param>
        /// <returns>Returns a task that returns a integer instance that points to the pipette's current position.</returns>
        public async Task<int> GetPipettePositionAsync(CancellationToken cancelToken = default)
        {
            // This throws on an error reply or on data that is not an integer, so callers always
            // get a real encoder value or an exception.
            var resposne = await _pipetteClient.RetrySendCommandAsync("POS", cancelToken);
            if (resposne.IsError)
            {
                throw new Exception($"Failed getting the pipette position!, Error code: {resposne.ErrorCode}");
            }
            if (int.TryParse(resposne.Data, out int position))
            {
                return position;
            }
            throw new InvalidDataException($"Error: Invalid tip position response received: \"{resposne.Raw}\" was not an int!");
        }

        /// <summary>
        /// Returns a task that detach this tip from the pipette.
        /// </summary>
        /// <param name="cancelToken">Represents the cancellation token that will allow the user to cancel the underling operation. (Default to CancellationToken.None)</param>
        /// <returns>Returns a task that detach this tip from the pipette.</returns>
        public async Task DetachTip(CancellationToken cancelToken = default)
        {
            // Ejection is refused up front on pipettes without an ejector. No command is sent in
            // that case.
            if (!PipetteHasTipEjector())
            {
                throw new Exception("Error: pipette does not have a tip ejector!");
            }
            // The pipette is brought to idle before ETP so the eject is not issued during a move.
            var response1 = await this.WaitForPipetteIdleAsync(cancelToken);
            var response2 = await _pipetteClient.RetrySendCommandAsync("ETP", cancelToken);
            if (response2.IsError)
            {
                throw new Exception($"Error: Failed to eject tip!, Error code: {response2.ErrorCode}");
            }
            // The wait after ETP makes the method complete only when the ejection has physically
            // finished.
            var response3 = await this.WaitForPipetteIdleAsync(cancelToken);
            if (response3.IsError)
            {
                throw new Exception("Error waiting for pipette to finish! " + $"Error code: {response3.ErrorCode}");
            }
        }

        /// <summary>
        /// Returns a task that return a BioAssemblyBot.Tools.Pipette.PipetteResponse object that indicates whether the pipette is idle or not.
        /// </summary>
        /// <param name="cancelToken">Represents the cancellation token that will allow the user to cancel the underling operation. (Default to CancellationToken.None)</param>
        /// <returns>Returns a task that return a BioAssemblyBot.Tools.Pipette.PipetteResponse object that indicates whether the pipette is idle or not.</returns>
        public async Task<PipetteResponse> WaitForPipetteIdleAsync(CancellationToken cancelToken = default)
        {
            // The pipette counts as idle only after three consecutive non-busy STA replies polled
            // 250 ms apart, so the shortest wait is about 750 ms. A single busy reply resets the
            // count. The loop has no upper bound: it ends only by reaching three, by throwing, or
            // through whatever RetrySendCommandAsync does with the token.
            _log.Debug("Checking to see if pipette is idle ...");
            PipetteResponse response = null;
            // An error seen on any poll is kept even if later polls succeed, so an error cannot be
            // hidden by the replies that follow it.
            PipetteResponse errResp = null;
            int successCount = 0;
            while (successCount < 3)
            {
                // Emergency stop and safety are checked before every poll. No STA is sent once
                // either is set.
                if (_robot.IsEmergencyStopped)
                {
                    throw new OperationCanceledException("Error: Robot is in emergency stop state!, operation has been canceled.");
                }
                if (_robot.IsSafetyOn)
                {
                    throw new OperationCanceledException("Error: Robot safety is on!, operation has been canceled.");
                }

                response = await _pipetteClient.RetrySendCommandAsync("STA", cancelToken);
                if (response.IsError)
                {
                    errResp = response;
                }
                if (response.IsBusy)
                {
                    successCount = 0;
                }
                else
                {
                    successCount++;
                }

                // The delay is not given the token, so cancellation is observed only at the next
                // STA send.
                await Task.Delay(250);
            }
            // The most recent error reply takes priority over the final idle reply. Callers check
            // IsError on the result.
            return errResp ?? response;
        }
    }
}
