/*
 * Drives an eight-channel pipette with a 250 microliter tip through the base controller's pipette
 * client, by sending named text commands and waiting for the pipette to go idle after each one.
 * The constructor turns the calibration's step increment into a steps-per-volume ratio that the
 * base class holds. Homing and configuration run as retry loops, and both hold the shared
 * _initAndConfigLock, so one can never run while the other is still going. The capability queries
 * return fixed answers: no tip sensor, tip presence unknown, a tip ejector, no pressure streaming,
 * and eight channels.
 */
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Pipette.Tricontinent;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Tools.Pipette;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.Pipette.TriContinent.MSeries
{
    /// <summary>
    /// M1000 Machine Configuration Notes:
    /// Aspirate From: "DMSO Wash System - Well 1"
    /// Primary Dispense To: "Dispense Container 1"
    /// Purge To: "Waste"
    ///
    /// M6 Machine Configuration Notes:
    /// Primary Dispense To: "Agarose Dispense Cartridge"
    /// Purge To: "Waste A1"
    /// </summary>
    public sealed class PipetteTriContinentMSeriesController : PipetteTriContinentControllerBase
    {
        /// <summary>
        /// Pressure streaming is switched off at the base, and the calibration's retry maximum
        /// becomes _initRetryAttemptMaxCount, which both retry loops below use.
        /// </summary>
        public PipetteTriContinentMSeriesController(Pipette8ChannelCalibration calibration, IRobotProvider robot, int tcpListenPort)
            : base(enablePressureStreaming : false, calibration.InitRetryAttemptMax, robot, tcpListenPort)
        {
            // Because TipSizeMicroliters is a float, this is float division. With a
            // VolumePerStepIncrement of 0.5, for example, the result is 250 / 0.5 = 500.
            _microstepsPerMilliliter = TipSizeMicroliters / calibration.VolumePerStepIncrement;
        }

        /// <summary>
        /// This class is sealed and the value is a constant, so reading it from the constructor
        /// above gives 250 before any other state is set.
        /// </summary>
        public override float TipSizeMicroliters { get { return 250f; } }

        public override async Task<PipetteResponse> InitializeAndHomePipetteAsync(CancellationToken cancelToken = default)
        {
            _log.Info($"Init and Home Pipette: Begin");
            // The lock is taken before the try, so the finally only releases a lock that was
            // actually acquired. If cancellation happens while waiting here, the exception leaves
            // the method without calling Release.
            await _initAndConfigLock.WaitAsync(cancelToken);
            try
            {
                // If the calibration's retry maximum is zero, the loop body never runs and the
                // method goes straight to the IOException below.
                for (int initRetryAttempt = 0;
                    initRetryAttempt < _initRetryAttemptMaxCount;
                    ++initRetryAttempt)
                {
                    _log.Info($"Init and Home Pipette: Attempt {initRetryAttempt + 1}/{_initRetryAttemptMaxCount}");
                    // Any exception from an attempt, of any type, is caught below and logged, and
                    // the next attempt starts at once.
                    try
                    {
                        // 1. Make sure the pipette is idle.
                        var idleResponse1 = await WaitForPipetteIdleAsync(cancelToken);
                        // Homing only eject the tip from an idle pipette. It sends no Initialize
                        // command; that command is only sent in ConfigurePipetteAsync.
                        if (idleResponse1.IsError)
                        {
                            throw new Exception($"Init and Home Pipette: 1. Pipette not idle. Error code '{idleResponse1.ErrorCode}'.");
                        }

                        // 2. Send tip eject.
                        var tipEjectResponse2 = await _pipetteClient.SendCommandAsync("StartTipEject_1", cancelToken);
                        if (tipEjectResponse2.IsError)
                        {
                            throw new Exception($"Init and Home Pipette: 2. Tip Eject error. Error code '{tipEjectResponse2.ErrorCode}'.");
                        }
                        var waitResponse2 = await WaitForPipetteIdleAsync(cancelToken);
                        if (waitResponse2.IsError)
                        {
                            throw new Exception($"Init and Home Pipette: 2. Tip Eject operation error. Error code '{waitResponse2.ErrorCode}'.");
                        }

                        _log.Info($"Init and Home Pipette: Completed successfully.");
                        // The caller gets the idle-wait response that follows the eject, not the
                        // response to the eject command itself.
                        return waitResponse2;
                    }
                    catch (Exception ex)
                    {
                        // Unlike ConfigurePipetteAsync, this loop does not wait between attempts.
                        _log.Error($"Init and Home Pipette: ERROR occurred on attempt {initRetryAttempt + 1}/{_initRetryAttemptMaxCount}.", ex);
                    }
                }
                // This is reached only when every attempt threw. With a maximum of 3, attempts 1/3
                // through 3/3 each log an error, and then this exception is thrown.
                throw new IOException($"Init and Home Pipette: Retry ended without success.");
            }
            finally
            {
                _initAndConfigLock.Release();
            }
        }

        public override async Task ConfigurePipetteAsync(CancellationToken cancelToken = default)
        {
            _log.Info($"Configure Pipette: Begin");
            // This is the same lock InitializeAndHomePipetteAsync holds, so configuration waits
            // until any homing in progress has finished.
            await _initAndConfigLock.WaitAsync(cancelToken);
            try
            {
                // The counter is declared outside the loop so the check after the loop can report
                // how many attempts were made.
                int initRetryAttempt;
                for (initRetryAttempt = 0;
                    initRetryAttempt < _initRetryAttemptMaxCount;
                    ++initRetryAttempt)
                {
                    _log.Info($"Configure Pipette: Attempt {initRetryAttempt + 1}/{_initRetryAttemptMaxCount}");
                    try
                    {
                        // 0. Send tip eject.
                        /* * We want the tip always off at entry, mostly doing this so we don't crash when doing the initialization stuff.
                         *   Also gets around the issue of having a tip on that we don't know about (shouldn't happen but this kind of just defends against that).
                         * */
                        _log.Warn($"Configure Pipette: 0. Sending Tip Eject command. (Lack of tip eject equipment will cause failure here)");
                        // Each step below follows the same pattern. The command's immediate
                        // response is checked, then the idle wait is checked, so a step can fail
                        // either when the command is sent or while it runs. Either failure
                        // abandons the rest of the sequence for that attempt.
                        var tipEjectResponse0 = await _pipetteClient.SendCommandAsync("StartTipEject_1", cancelToken);
                        if (tipEjectResponse0.IsError)
                        {
                            throw new Exception($"Configure Pipette: 0. Tip Eject error. Error code '{tipEjectResponse0.ErrorCode}'.");
                        }
                        var waitResponse0 = await WaitForPipetteIdleAsync(cancelToken);
                        // We must fail if the tip cannot eject.
                        if (waitResponse0.IsError)
                        {
                            throw new Exception($"Configure Pipette: 0. Tip Eject operation error. Error code '{waitResponse0.ErrorCode}'.");
                        }

                        // 1. Initialize.
                        var initResponse1 = await _pipetteClient.SendCommandAsync("Initialize", cancelToken);
                        // Initialization comes after the eject, so the pipette starts from a known
                        // state with no tip on it.
                        if (initResponse1.IsError)
                        {
                            throw new Exception($"Configure Pipette: 1. Initialization error. Error code '{initResponse1.ErrorCode}'.");
                        }
                        var waitResponse1 = await WaitForPipetteIdleAsync(cancelToken);
                        if (waitResponse1.IsError)
                        {
                            throw new Exception($"Configure Pipette: 1. Initialization error. Error code '{waitResponse1.ErrorCode}'.");
                        }

                        // 2. Sending "AssignApproachHome" command.
                        var assignApproachHomeResponse2 = await _pipetteClient.SendCommandAsync("AssignApproachHome", cancelToken);
                        // The three Assign…Home commands and AssignPressureDetect are sent in a
                        // fixed order. A failure at any one of them restarts the whole sequence
                        // from the tip eject on the next attempt.
                        if (assignApproachHomeResponse2.IsError)
                        {
                            throw new Exception($"Configure Pipette: 2. AssignApproachHome error. Error code '{assignApproachHomeResponse2.ErrorCode}'.");
                        }
                        var waitResponse2 = await WaitForPipetteIdleAsync(cancelToken);
                        if (waitResponse2.IsError)
                        {
                            throw new Exception($"Configure Pipette: 2. AssignApproachHome error. Error code '{waitResponse2.ErrorCode}'.");
                        }

                        // 3. Sending "AssignPrimeHome" command.
                        var assignPrimeHomeResponse3 = await _pipetteClient.SendCommandAsync("AssignPrimeHome", cancelToken);
                        if (assignPrimeHomeResponse3.IsError)
                        {
                            throw new Exception($"Configure Pipette: 3. AssignPrimeHome error. Error code '{assignPrimeHomeResponse3.ErrorCode}'.");
                        }
                        var waitResponse3 = await WaitForPipetteIdleAsync(cancelToken);
                        if (waitResponse3.IsError)
                        {
                            throw new Exception($"Configure Pipette: 3. AssignPrimeHome error. Error code '{waitResponse3.ErrorCode}'.");
                        }

                        // 4. Sending "AssignPurgeHome" command.
                        var assignPurgeHomeResponse4 = await _pipetteClient.SendCommandAsync("AssignPurgeHome", cancelToken);
                        if (assignPurgeHomeResponse4.IsError)
                        {
                            throw new Exception($"Configure Pipette: 4. AssignPurgeHome error. Error code '{assignPurgeHomeResponse4.ErrorCode}'.");
                        }
                        var waitResponse4 = await WaitForPipetteIdleAsync(cancelToken);
                        if (waitResponse4.IsError)
                        {
                            throw new Exception($"Configure Pipette: 4. AssignPurgeHome error. Error code '{waitResponse4.ErrorCode}'.");
                        }

                        // 5. Sending "AssignPressureDetect" command.
                        var assignPressureDetectResponse5 = await _pipetteClient.SendCommandAsync("AssignPressureDetect", cancelToken);
                        if (assignPressureDetectResponse5.IsError)
                        {
                            throw new Exception($"Configure Pipette: 5. AssignPressureDetect error. Error code '{assignPressureDetectResponse5.ErrorCode}'.");
                        }
                        var waitResponse5 = await WaitForPipetteIdleAsync(cancelToken);
                        if (waitResponse5.IsError)
                        {
                            throw new Exception($"Configure Pipette: 5. AssignPressureDetect error. Error code '{waitResponse5.ErrorCode}'.");
                        }

                        // 6. Set the dispense speed.
                        var setSpeedResponse6 = await _pipetteClient.SendCommandAsync("SetSpeedSyringeMax_4000", cancelToken);
                        // The speed value is part of the command name itself, so changing the
                        // speed means changing this string.
                        if (setSpeedResponse6.IsError)
                        {
                            throw new Exception($"Configure Pipette: 6. SetSpeedSyringeMax_4000 error. Error code '{setSpeedResponse6.ErrorCode}'.");
                        }
                        var waitResponse6 = await WaitForPipetteIdleAsync(cancelToken);
                        if (waitResponse6.IsError)
                        {
                            throw new Exception($"Configure Pipette: 6. SetSpeedSyringeMax_4000 error. Error code '{waitResponse6.ErrorCode}'.");
                        }

                        _log.Info($"Configure Pipette: Completed configuration successfully.");
                        // Returning here skips both the delay between attempts and the exception
                        // after the loop, and the finally still releases the lock.
                        return;
                    }
                    catch (Exception ex)
                    {
                        // The exception message goes into the log line as well as the exception
                        // itself, so the failing step shows even where stack traces are not shown.
                        _log.Error($"Configure Pipette: ERROR occurred on attempt {initRetryAttempt + 1}/{_initRetryAttemptMaxCount}: {ex.Message}", ex);
                    }

                    // wait a short period to try again
                    if (initRetryAttempt + 1 < _initRetryAttemptMaxCount)
                    {
                        // The delay runs only between attempts, not after the last one. Because
                        // this call is outside the inner try, a cancellation during the delay
                        // leaves the method, and the finally releases the lock.
                        await Task.Delay(_sendCommandRetryInterval, cancelToken);
                    }
                }
                // The loop can only end without returning once the counter has reached the
                // maximum. For example, with a maximum of 3, the message reads "after 3 attempts";
                // with a maximum of 0, it reads "after 0 attempts".
                if (initRetryAttempt >= _initRetryAttemptMaxCount)
                {
                    throw new Exception($"Configure Pipette: Configuration retry ended after {initRetryAttempt} attempts.");
                }
            }
            finally
            {
                _initAndConfigLock.Release();
            }
        }

        /// <summary>
        /// There is no tip sensor, so callers cannot check for a tip and PipetteHasTipAsync has
        /// nothing to read.
        /// </summary>
        public override bool PipetteHasTipSensor(CancellationToken cancelToken = default)
        {
            return false;
        }
        /// <summary>
        /// Null means tip presence is unknown, not that no tip is present. The method has no await,
        /// so it completes synchronously.
        /// </summary>
        public override async Task<bool?> PipetteHasTipAsync(CancellationToken cancelToken = default)
        {
            return null;
        }
        /// <summary>
        /// This matches the StartTipEject_1 command that both homing and configuration send.
        /// </summary>
        public override bool PipetteHasTipEjector(CancellationToken cancelToken = default)
        {
            return true;
        }
        public override bool PipetteHasPressureStreaming(CancellationToken cancelToken = default)
        {
            return false; // Streaming pressure is not supported with CH8-V1H4 pipette
        }
        /// <summary>
        /// This matches the eight-channel calibration type the constructor takes.
        /// </summary>
        public override int NumberOfPipetteChannels()
        {
            return 8;
        }
    }
}
