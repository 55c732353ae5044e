/*
 * Adapts the pipette controller base class to a single-channel pipette with a 1000 microliter tip,
 * a tip sensor, a tip ejector and pressure streaming. The constructor turns calibration data into
 * a microsteps-per-milliliter factor. ConfigurePipetteAsync holds the inherited init-and-config
 * lock while it sends a fixed sequence of text commands through the inherited pipette client,
 * waiting for idle after each one, and restarts the whole sequence on any failure.
 * PipetteHasTipAsync polls tip status a fixed number of times.
 */
namespace BioAssemblyBot.Core.Pipette.TriContinent.Premier
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    using global::BioAssemblyBot.Core.Calibration;
    using global::BioAssemblyBot.Core.Pipette.Tricontinent;
    using global::BioAssemblyBot.Core.Provider;
    using global::BioAssemblyBot.Tools.Pipette;

    public sealed class PipetteTriContinentPremierController : PipetteTriContinentControllerBase
    {
        /// <summary>
        /// Milliseconds PipetteHasTipAsync waits after each TIP_STATUS poll, including the last
        /// one.
        /// </summary>
        public const int _pipetteReadyForNextCommandDuration = 50;

        /// <summary>
        /// Passes the calibration's pressure-streaming flag and retry maximum to the base class,
        /// then derives the step factor.
        /// </summary>
        public PipetteTriContinentPremierController(PipetteCalibration calibration, IRobotProvider robot, int tcpListenPort)
            : base(calibration.EnablePressureStreaming, calibration.InitRetryAttemptMax, robot, tcpListenPort)
        {
            // Guards the division against zero or negative increments; for example, an increment
            // of 0.02 gives 1000 / 0.02 = 50000.
            if (calibration.VolumePerStepIncrement > 0)
            {
                _microstepsPerMilliliter = TipSizeMicroliters / calibration.VolumePerStepIncrement;
            }
            else
            {
                // Fixed fallback used whenever calibration supplies no positive increment.
                _microstepsPerMilliliter = 45000.0f;
            }
        }

        /// <summary>
        /// Constant for this model; the constructor reads it, so changing it also changes the
        /// derived step factor.
        /// </summary>
        public override float TipSizeMicroliters
        {
            get
            {
                return 1000;
            }
        }

        public override async Task ConfigurePipetteAsync(CancellationToken cancelToken = default)
        {
            _log.Info("Pipette controller configuration starting...");

            // The lock is acquired before the try so that the finally block only releases a lock
            // actually taken; a cancelled wait throws without releasing.
            await _initAndConfigLock.WaitAsync(cancelToken).ConfigureAwait(false);
            try
            {
                bool isPipetteReady = false;
                PipetteResponse response;
                int attempt = 0;

                // Each attempt replays the full sequence from IS_PIPETTE_READY; a successful pass
                // breaks out with attempt below the maximum, so the check after the loop does not
                // throw.
                do
                {
                    _log.Info($"Pipette controller configuration attempt {attempt + 1} of {_initRetryAttemptMaxCount}...");
                    // Cleared so the catch block does not inspect a response left over from an
                    // earlier attempt.
                    response = null;

                    try
                    {
                        response = await _pipetteClient.SendCommandAsync("IS_PIPETTE_READY", cancelToken).ConfigureAwait(false);
                        if (response.IsError)
                        {
                            throw new Exception("Pipette IS_PIPETTE_READY failed, " + string.Format("Error Code = {0}", response.ErrorCode));
                        }

                        // The ready reply must parse as an integer; any other text fails this
                        // attempt.
                        if (!int.TryParse(response.Data, out int isReady))
                        {
                            throw new Exception("Pipette IS_READY response invalid: " + response.Data + ".");
                        }

                        // Only a reply of 0 sets the flag, and that triggers the reset branch
                        // below; a non-zero reply skips the reset unless the flag was set by a
                        // previous attempt's catch.
                        if (isReady == 0)
                        {
                            isPipetteReady = true;
                        }

                        if (isPipetteReady)
                        {
                            // Resetting Pipette since Controller recently connected
                            _log.Warn("Resetting Pipette... ");

                            response = await _pipetteClient.SendCommandAsync("RESET_PIPETTE", cancelToken).ConfigureAwait(false);
                            if (response.IsError)
                            {
                                throw new Exception(string.Format("Pipette RESET_PIPETTE failed ({0})", response.ErrorCode));
                            }

                            // Every command is followed by an idle wait, and both results are
                            // checked with the same message, so the next command is never sent
                            // while the pipette is still busy.
                            response = await WaitForPipetteIdleAsync(cancelToken).ConfigureAwait(false);
                            if (response.IsError)
                            {
                                throw new Exception(string.Format("Pipette RESET_PIPETTE failed ({0})", response.ErrorCode));
                            }

                            // Cleared after a successful reset so a later retry does not reset
                            // again unless something sets it anew.
                            isPipetteReady = false;
                        }

                        // The remaining order is fixed: PREP_PIPETTE_VARS, PICKUP_TIP,
                        // OPTIMIZE_SPEED, DROP_TIP, INIT, GET_TIP_PULSE_DISABLE_FREQ; an error at
                        // any step throws into the catch and the next attempt starts over.
                        response = await _pipetteClient.SendCommandAsync("PREP_PIPETTE_VARS", cancelToken).ConfigureAwait(false);
                        if (response.IsError)
                        {
                            throw new Exception(string.Format("Pipette PREP_PIPETTE_VARS failed ({0})", response.ErrorCode));
                        }

                        response = await WaitForPipetteIdleAsync(cancelToken).ConfigureAwait(false);
                        if (response.IsError)
                        {
                            throw new Exception(string.Format("Pipette PREP_PIPETTE_VARS failed ({0})", response.ErrorCode));
                        }

                        response = await _pipetteClient.SendCommandAsync("PICKUP_TIP", cancelToken).ConfigureAwait(false);
                        if (response.IsError)
                        {
                            throw new Exception(string.Format("Pipette PICKUP_TIP failed ({0})", response.ErrorCode));
                        }

                        response = await WaitForPipetteIdleAsync(cancelToken).ConfigureAwait(false);
                        if (response.IsError)
                        {
                            throw new Exception(string.Format("Pipette PICKUP_TIP failed ({0})", response.ErrorCode));
                        }

                        response = await _pipetteClient.SendCommandAsync("OPTIMIZE_SPEED", cancelToken).ConfigureAwait(false);
                        if (response.IsError)
                        {
                            throw new Exception(string.Format("Pipette OPTIMIZE_SPEED failed ({0})", response.ErrorCode));
                        }

                        response = await WaitForPipetteIdleAsync(cancelToken).ConfigureAwait(false);
                        if (response.IsError)
                        {
                            throw new Exception(string.Format("Pipette OPTIMIZE_SPEED failed ({0})", response.ErrorCode));
                        }

                        response = await _pipetteClient.SendCommandAsync("DROP_TIP", cancelToken).ConfigureAwait(false);
                        if (response.IsError)
                        {
                            throw new Exception(string.Format("Pipette DROP_TIP failed ({0})", response.ErrorCode));
                        }

                        response = await WaitForPipetteIdleAsync(cancelToken).ConfigureAwait(false);
                        if (response.IsError)
                        {
                            throw new Exception(string.Format("Pipette DROP_TIP failed ({0})", response.ErrorCode));
                        }

                        response = await _pipetteClient.SendCommandAsync("INIT", cancelToken).ConfigureAwait(false);
                        if (response.IsError)
                        {
                            throw new Exception(string.Format("Pipette INIT failed ({0})", response.ErrorCode));
                        }

                        response = await WaitForPipetteIdleAsync(cancelToken).ConfigureAwait(false);
                        if (response.IsError)
                        {
                            throw new Exception(string.Format("Pipette INIT failed ({0})", response.ErrorCode));
                        }

                        response = await _pipetteClient.SendCommandAsync("GET_TIP_PULSE_DISABLE_FREQ", cancelToken).ConfigureAwait(false);
                        if (response.IsError)
                        {
                            throw new Exception(string.Format("Pipette GET_TIP_PULSE_DISABLE_FREQ failed ({0})", response.ErrorCode));
                        }

                        response = await WaitForPipetteIdleAsync(cancelToken).ConfigureAwait(false);
                        if (response.IsError)
                        {
                            throw new Exception(string.Format("Pipette GET_TIP_PULSE_DISABLE_FREQ failed ({0})", response.ErrorCode));
                        }

                        _log.Info("Pipette controller configuration successful.");
                        break;
                    }
                    catch (Exception ex)
                    {
                        _log.Error($"Pipette controller configuration attempt {attempt + 1} of {_initRetryAttemptMaxCount} failed. Error: {ex.Message}", ex);
                        // Because isPipetteReady lives outside the loop, setting it here when the
                        // last response was PENDING_CMD or AC_BOARD_BUSY makes the next attempt
                        // send RESET_PIPETTE even if IS_PIPETTE_READY then reports non-zero.
                        if ((response is not null && response.ErrorCode == PipetteErrorCode.PENDING_CMD) || (response is not null && response.ErrorCode == PipetteErrorCode.AC_BOARD_BUSY))
                        {
                            _log.Info("Pipette controller may already be configured.");
                            isPipetteReady = true;
                        }

                        attempt++;
                        // Delays only between attempts. For example, with a maximum of 3, two
                        // failures each wait once, and a third failure raises attempt to 3, which
                        // ends the loop and reaches the throw below.
                        if (attempt < _initRetryAttemptMaxCount)
                            await Task.Delay(_sendCommandRetryInterval, cancelToken).ConfigureAwait(false);
                    }
                    response = null;
                } while (attempt < _initRetryAttemptMaxCount);

                // Reached with attempt at the maximum only when every attempt failed, since a
                // successful pass leaves via break.
                if (attempt >= _initRetryAttemptMaxCount)
                {
                    throw new Exception($"Exhausted Pipette controller initialzation retry attempts {attempt}.");
                }
            }
            finally
            {
                _initAndConfigLock.Release();
            }
        }

        /// <summary>
        /// Fixed capability answer; the token is not used.
        /// </summary>
        public override bool PipetteHasTipSensor(CancellationToken cancelToken = default)
        {
            return true;
        }

        /// <summary>
        /// Returns null when a poll errors or carries no data, true when the data contains
        /// TIP_PRESENT, and false otherwise.
        /// </summary>
        public override async Task<bool?> PipetteHasTipAsync(CancellationToken cancelToken = default)
        {
            bool? nullCheck = default;

            // Runs three polls, but each one overwrites nullCheck, so only the third poll decides
            // the result.
            for (int i = 0; i < 3; i++)
            {
                PipetteResponse response;
                response = await _pipetteClient.RetrySendCommandAsync("TIP_STATUS", cancelToken).ConfigureAwait(false);
                nullCheck = (response.IsError || response.Data is null) ? (bool?)null : response.Data.Contains("TIP_PRESENT");

                // No cancellation token is passed here, so each pause always runs its full
                // duration.
                await Task.Delay(_pipetteReadyForNextCommandDuration).ConfigureAwait(false);
            }

            return nullCheck;
        }

        /// <summary>
        /// Fixed capability answer; the token is not used.
        /// </summary>
        public override bool PipetteHasTipEjector(CancellationToken cancelToken = default)
        {
            return true;
        }

        /// <summary>
        /// Returns true regardless of the calibration's EnablePressureStreaming flag passed to the
        /// base constructor.
        /// </summary>
        public override bool PipetteHasPressureStreaming(CancellationToken cancelToken = default)
        {
            return true;
        }

        /// <summary>
        /// This model always reports a single channel.
        /// </summary>
        public override int NumberOfPipetteChannels()
        {
            return 1;
        }
    }
}
