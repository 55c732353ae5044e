/*
 * Drives a tilting stage through a motor controller: level, left and right positions are computed
 * from LevelUnitless, and each move waits briefly after the controller returns. Rock levels the
 * stage and then alternates right and left tilts until the time runs out or CancelRock fires. It
 * always finishes by tilting right and then returning level. A failed move restarts the
 * controller's Windows service once and is retried. Rock and CancelRock share a cancellation
 * source under _lockObject. A static mutex lets only one thread per process restart the service at
 * a time.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Physical.Robots;

using log4net;
using RobotCalibration = BioAssemblyBot.Core.Calibration.RobotCalibration;

namespace BioAssemblyBot.Core.Physical
{
    using BioAssemblyBot.Core.MotorController;

    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;
    using CALBETOR.Core.Geometry;
    using BioAssemblyBot.Core.Calibration;
    using System.ServiceProcess;
    using System.Threading;

    [Serializable, DataContract]
    public class RockerStage : Stage
    {
        /// <summary>
        /// Name of the Windows service that RestartMotorControllerService stops and starts.
        /// </summary>
        private const string _serviceName = "CALBETOR MotorController Service";
        private IMotorController _motorController;
        /// <summary>
        /// Tilt in each direction; at 17.8 units per degree it is 8 × 17.8 = 142.4 controller units
        /// before the ×4 scaling.
        /// </summary>
        private const float RockingDegrees = 8f;
        /// <summary>
        /// Guards replacing, reading and cancelling _source, so Rock and CancelRock see the same
        /// source.
        /// </summary>
        private readonly object _lockObject = new object();
        /// <summary>
        /// Bounds each WaitForStatus call, so a restart can block for up to one minute to stop plus
        /// one minute to start.
        /// </summary>
        private readonly TimeSpan _serviceStopStartTimeout = TimeSpan.FromMinutes(1);
        /// <summary>
        /// MoveHome waits the full 1 s after homing; Move waits 0.6 of it, or 600 ms.
        /// </summary>
        private float _timeFromExtentToHomeInSeconds = 1f;
        private float unitlessPerDegree = 17.8f;
        /// <summary>
        /// Rock replaces this source after its initial leveling move, so a cancel issued before
        /// that point does not stop the loop.
        /// </summary>
        private CancellationTokenSource _source = new CancellationTokenSource();

        /// <summary>
        /// stageLevel is the level position before the ×4 scaling in the move methods, and
        /// minimumTiltTime is a dwell in milliseconds after each tilt.
        /// </summary>
        public RockerStage(Guid id, string name, string motorControllerCalbetorDeviceIdentifier, int motorIdentifier,
            int stageLevel, int minimumTiltTime, CalibrationBoundary bounds,
            List<RobotCalibration.RobotTransitionPoint> transitionPointList,
            CalibrationValues calibrationValues, IPhysicalProvider physical,
            IMotorController motorController,
            bool frontLeftCornerAccessible,
            bool frontRightCornerAccessible,
            bool backLeftCornerAccessible,
            bool backRightCornerAccessible
        ) : base(id, name, bounds, transitionPointList, physical, frontLeftCornerAccessible, frontRightCornerAccessible, backLeftCornerAccessible, backRightCornerAccessible)
        {
            StageType = StageType.Rocker;
            _motorController = motorController;
            MotorControllerCalbetorDeviceIdentifier = motorControllerCalbetorDeviceIdentifier;
            MotorIdentifier = motorIdentifier;
            LevelUnitless = stageLevel;
            MinimumTiltDuration = minimumTiltTime;
        }

        // Parameterless constructor for deserialization
        public RockerStage() : base(Guid.Empty, string.Empty, null, null, null, true, true, true, true)
        {
            StageType = StageType.Rocker;
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(RockerStage));
        /// <summary>
        /// Static and unnamed, so it serializes restarts across every RockerStage in this process
        /// only.
        /// </summary>
        private static readonly Mutex _serviceRestartMutex = new Mutex();
        public int LevelUnitless { get; set; }

        private int MinimumTiltDuration { get; }

        public string MotorControllerCalbetorDeviceIdentifier { get; }

        public int MotorIdentifier { get; }

        /// <summary>
        /// Blocks on the homing result. It returns false at once if the controller reports failure,
        /// otherwise it waits one second and returns true.
        /// </summary>
        public async Task<bool> MoveHome()
        {
            if (_motorController.HomeAsync(MotorControllerCalbetorDeviceIdentifier, MotorIdentifier).Result)
            {
                await Task.Delay((int)(_timeFromExtentToHomeInSeconds * 1000f));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Makes one attempt; on any exception it restarts the service synchronously and tries once
        /// more, letting a second failure propagate. rockerStageIdentifier is used only in the log
        /// line.
        /// </summary>
        private async Task RetryMove(int rockerStageIdentifier, double position)
        {
            try
            {
                await Move(rockerStageIdentifier, position);
                return;
            }
            catch (Exception ex)
            {
                Log.Error(@"Error during initial attempt to move, restart MotorController service and try again. " + ex.Message, ex);
                RestartMotorControllerService();
            }

            await Move(rockerStageIdentifier, position);
        }
        
        /// <summary>
        /// Moves to an absolute position and then waits 600 ms so the next move starts after this
        /// one settles.
        /// </summary>
        private async Task Move(int rockerStageIdentifier, double position)
        {
            var distanceMoved = await _motorController.MoveAbsoluteAsync(MotorControllerCalbetorDeviceIdentifier, MotorIdentifier, position, MotorDistanceUnits.Default);
            Log.Debug($@"RockerStageId: {rockerStageIdentifier}: Finished _motorController.MoveAbsolute.  Passed In Position: {position}, Distance Moved: {distanceMoved}");
            await Task.Delay((int)(_timeFromExtentToHomeInSeconds * 600f)); // Create one way door action wait time.
        }

        public Task MoveLeft()
        {
            // With LevelUnitless 1000: 4 × (1000 − 142.4) = 3430.4.
            float position = (4 * (LevelUnitless - (RockingDegrees * unitlessPerDegree)));
            return RetryMove(MotorIdentifier, position);
        }

        public Task MoveLevel()
        {
            // With LevelUnitless 1000 this is 4000, midway between the left and right positions.
            int position = 4 * LevelUnitless;
            return RetryMove(MotorIdentifier, position);
        }

        public Task MoveRight()
        {
            // With LevelUnitless 1000: 4 × (1000 + 142.4) = 4569.6, so left and right sit 569.6 on
            // either side of level.
            float position = (4 * (LevelUnitless + (RockingDegrees * unitlessPerDegree)));
            return RetryMove(MotorIdentifier, position);
        }

        /// <summary>
        /// On timeInSeconds ≤ 0 the loop is skipped but the closing right and level moves still
        /// run. Any move failure is logged and rethrown.
        /// </summary>
        public async Task Rock(float timeInSeconds)
        {
            try
            {
                Log.Info($@"RockerStage.Rock {Name} {timeInSeconds} Setting Rocker to LevelUnitless.");
                await MoveLevel();
                lock (_lockObject)
                {
                    _source = new CancellationTokenSource();
                }
                Log.Info($@"RockerStage.Rock {Name} {timeInSeconds} Starting while loop.  Not cancelled.");
                // Timing starts after the initial leveling, so that move does not count against
                // timeInSeconds.
                DateTime stage2Start = DateTime.UtcNow;
                int loopIterations = 0;

                while ((DateTime.UtcNow - stage2Start).TotalSeconds < timeInSeconds)
                {
                    lock (_lockObject)
                    {
                        // Read under the lock because CancelRock may cancel from another thread.
                        if (_source.IsCancellationRequested)
                        {
                            break;
                        }
                    }

                    Log.Info($@"RockerStage.Rock {Name} {timeInSeconds} Not cancelled.  MoveRight().");
                    await MoveRight();
                    Log.Info($@"RockerStage.Rock {Name} {timeInSeconds} MoveRight() Done.");

                    if (MinimumTiltDuration > 0)
                    {
                        Log.Info($@"RockerStage.Rock {Name} {timeInSeconds} MinimumTiltDuration = {MinimumTiltDuration} > 0.  Starting Delay({MinimumTiltDuration}).");
                        // Cancelling during this pause ends the loop, and the closing moves still
                        // bring the stage level.
                        try
                        {
                            // Passing the token lets a cancel cut the dwell short instead of
                            // waiting it out.
                            await Task.Delay(MinimumTiltDuration, _source.Token); // So it stays there for a minimum amount of time.
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                    }

                    // Skipped on the first pass, so once the loop is entered at least one left
                    // tilt follows the first right tilt unless cancelled.
                    if (loopIterations > 0)
                    {
                        if ((DateTime.UtcNow - stage2Start).TotalSeconds >= timeInSeconds)
                        {
                            break;
                        }
                    }

                    lock (_lockObject)
                    {
                        if (_source.IsCancellationRequested)
                        {
                            break;
                        }
                    }
                    Log.Info($@"RockerStage.Rock {Name} {timeInSeconds} Not cancelled.  MoveLeft().");
                    await MoveLeft();
                    Log.Info($@"RockerStage.Rock {Name} {timeInSeconds} MoveLeft() Done.");

                    if (MinimumTiltDuration > 0)
                    {
                        Log.Info($@"RockerStage.Rock {Name} {timeInSeconds} MinimumTiltDuration = {MinimumTiltDuration} > 0.  Starting Delay({MinimumTiltDuration}).");
                        try
                        {
                            await Task.Delay(MinimumTiltDuration, _source.Token); // So it stays there for a minimum amount of time.
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                    }

                    // Counts completed right-then-left cycles; the count is only logged.
                    loopIterations = loopIterations + 1;
                }

                var stage2TotalSeconds = (DateTime.UtcNow - stage2Start).TotalSeconds;
                Log.Info($@"RockerStage.Rock {Name} {timeInSeconds} stage2 complete.  stage2TotalSeconds = {stage2TotalSeconds}.  loopIterations = {loopIterations}.  stage3 MoveRight().");
                // Runs after timeout, cancellation or an empty loop, so the stage always ends
                // level at 4 × LevelUnitless.
                await MoveRight();
                Log.Info(
                    $@"RockerStage.Rock {Name} {timeInSeconds} stage3. stage2TotalSeconds = {stage2TotalSeconds}.  MoveRight() done.  MoveLevel().");
                await MoveLevel();
                Log.Info(
                    $@"RockerStage.Rock {Name} {timeInSeconds} stage3. stage2TotalSeconds = {stage2TotalSeconds}.  MoveLevel() done.");
            }
            catch (Exception ex)
            {
                // Logs and rethrows; the stage stays where the failed move left it.
                Log.Error($@"RockerStage.Rock {Name ?? ""} {ex.Message} {ex.Source} {ex.InnerException}");
                throw;
            }
        }

        /// <summary>
        /// Only sets the flag; a move already in progress finishes before Rock notices. It always
        /// returns true.
        /// </summary>
        public bool CancelRock()
        {
            lock (_lockObject)
            {
                _source.Cancel();
            }
            return true;
        }

        /// <summary>
        /// Blocks the calling thread until the controller answers the ping.
        /// </summary>
        public bool Ping()
        {
            return _motorController.PingAsync().Result;
        }

        private void RestartMotorControllerService()
        {
            // A zero timeout tries to take the mutex without waiting, so only the first failing
            // thread performs the restart.
            if (_serviceRestartMutex.WaitOne(TimeSpan.Zero))
            {
                try
                {
                    using (var _serviceController = new ServiceController(_serviceName))
                    {
                        try
                        {
                            Log.Warn("Attempting to stop CALBETOR MotorController Service.");
                            // A stop failure is logged and then ignored, so the start is still
                            // attempted.
                            _serviceController.Stop();
                            _serviceController.WaitForStatus(ServiceControllerStatus.Stopped,
                                _serviceStopStartTimeout);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Error starting CALBETOR MotorController Service." + ex.Message, ex);
                        }

                        try
                        {
                            Log.Warn("Attempting to start CALBETOR MotorController Service.");
                            _serviceController.Start();
                            _serviceController.WaitForStatus(ServiceControllerStatus.Running, _serviceStopStartTimeout);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Error starting CALBETOR MotorController Service." + ex.Message, ex);
                        }

                        try
                        {
                            // Queries the controller after the restart to check that it responds;
                            // a failure here is only logged.
                            _motorController.GetIsBusyAsync(MotorControllerCalbetorDeviceIdentifier, MotorIdentifier).Wait();
                        }
                        catch (Exception ex)
                        {
                            // Wait wraps failures in AggregateException; this unwraps nested
                            // wrappers so the log shows the underlying cause.
                            if (ex is AggregateException ae)
                            {
                                while (ae.InnerException is AggregateException inner) ae = inner;
                                ex = ae.InnerException;
                            }
                            Log.Error($@"Couldn't restart Hardware Robot on {MotorControllerCalbetorDeviceIdentifier} Identifier {MotorIdentifier}. {ex.Message}", ex);
                        }
                    }
                }
                finally
                {
                    // Released in finally so a throwing restart cannot leave the mutex held and
                    // block later callers forever.
                    _serviceRestartMutex.ReleaseMutex();
                }
            }
            else
            {
                Log.Warn("Skipping RestartMotorControllerService(). Another thread already restarting it.");

                try
                {
                    // The losing thread blocks until the restart finishes and then releases at
                    // once, so its retry runs against the restarted service.
                    if (_serviceRestartMutex.WaitOne(Timeout.Infinite))
                        _serviceRestartMutex.ReleaseMutex();
                }
                catch (Exception ex)
                {
                    Log.Error("Error waiting for ReleaseMutex in RestartMotorControllerService()." + ex.Message, ex);
                }
            }
        }
    }
}
