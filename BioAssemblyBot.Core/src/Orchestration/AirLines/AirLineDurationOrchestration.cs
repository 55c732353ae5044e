/*
 * Holds the robot in the Calibration print state for a set number of seconds while showing a
 * countdown in the robot's step description. The constructor stores the duration and provider,
 * sets Timeout to the duration plus five, and registers two requirements: a positive duration and
 * a non-null provider. Execute saves the current print state, switches to Calibration, polls every
 * 100 ms until the stopwatch reaches the duration, and then restores the saved state. If anything
 * else changes the print state during the wait, the orchestration ends early.
 */
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Provider;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace BioAssemblyBot.Core.Orchestration.AirLines
{
    public class AirLineDurationOrchestration : Orchestration.Components.Orchestration
    {
        private readonly int _duration;
        private readonly ILog _logger = LogManager.GetLogger(typeof(AirLineDurationOrchestration));
        private readonly IRobotProvider _robotProvider;

        public AirLineDurationOrchestration(IRobotProvider robot, int duration)
            : base("Air Line Duration", 10)
        {
            _duration = duration;
            _robotProvider = robot;
            Timeout = duration + 5;
            var reqiurements = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(ValidateDuration, "Invalid Duration"),
                new OrchestrationValidation(ValidateRobotProvider, "Robot provider is invalid")
            };

            Requirements = reqiurements.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            try
            {
                Stopwatch timer;
                var time = DateTime.Now.AddSeconds(_duration);
                timer = Stopwatch.StartNew();
                var state = _robotProvider.PrintState;
                _robotProvider.PrintState = PrintStates.Calibration;
                // _duration is readonly, so this condition never changes inside the loop; the loop
                // ends only through the elapsed-time break or the halt check. A duration of zero
                // or less skips the loop entirely.
                while (_duration > 0)
                {
                    // On this early exit the step description is cleared and Status is Finished,
                    // but the saved print state is not written back.
                    if (_robotProvider.PrintState != PrintStates.Calibration)
                    {
                        _logger.Warn("Orchestration has halted. Robot Provider Print State: " +
                                     _robotProvider.PrintState);
                        _robotProvider.StepDescription = "";
                        timer.Stop();
                        Status = OrchestratalStatus.Finished;
                        return;
                    }

                    if (timer.Elapsed.TotalSeconds >= _duration)
                    {
                        _robotProvider.StepDescription = string.Empty;
                        break;
                    }

                    // The countdown uses the wall-clock deadline, while the exit uses the
                    // stopwatch. Only the Minutes and Seconds components are shown, with seconds
                    // zero-padded: 75 s left gives "remain: 1:15" and 65 s gives "remain: 1:05".
                    var remainingTime = time - DateTime.Now;
                    _robotProvider.StepDescription =
                        "remain: " + remainingTime.Minutes + ":" +
                        (remainingTime.Seconds >= 10 ? remainingTime.Seconds.ToString() : "0" + remainingTime.Seconds);
                    Thread.Sleep(100);
                }

                _robotProvider.PrintState = state;
                timer.Stop();
            }
            catch (Exception ex)
            {
                // On an exception, the print state is left as it was when the failure happened.
                Status = OrchestratalStatus.Faulted;
                _logger.Error("Wait for Air Line orchestration failed!", ex);
                FireOnExceptionThrown(new OrchestrationException(this, "Orchestration failed! " + ex.Message));

                return;
            }

            Status = OrchestratalStatus.Finished;
        }

        private bool ValidateDuration()
        {
            return _duration > 0;
        }

        private bool ValidateRobotProvider()
        {
            return _robotProvider != null;
        }
    }
}
