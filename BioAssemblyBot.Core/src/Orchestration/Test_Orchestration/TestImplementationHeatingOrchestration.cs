/*
 * Simulates heating with the counter _i, which a one-second timer started in the constructor
 * raises by one from 30. Execute finishes once _i has reached the target and faults otherwise.
 * AutoRetryOnFault is turned on, and requireTemp adds a requirement that checks the same
 * condition.
 */
using System.Collections.Generic;
using System.Timers;
using BioAssemblyBot.Core.Orchestration.Components;

namespace BioAssemblyBot.Core.Orchestration.Test_Orchestration
{
    public sealed class TestImplementationHeatingOrchestration : Components.Orchestration
    {
       private int _i;
        private readonly int _targetTemp;
        private readonly Timer _timer;
        private bool _timeoutEventFired;
        public TestImplementationHeatingOrchestration(string name, int timeout, int targetTemp,bool requireTemp = false) : base(name,timeout,true) 
        {
            // Example: with targetTemp 35, _i reaches 35 about five seconds after construction, so
            // earlier Execute calls fault.
            _i = 30;
            _targetTemp = targetTemp;
            _timer = new Timer(1000) {AutoReset = true};
            _timer.Elapsed += WaitForTemperature;
            if (requireTemp)
            {
                List<OrchestrationValidation> requirements = new List<OrchestrationValidation>
                {
                    new OrchestrationValidation(IntegratedCircuitIsHot,"Integrated Circuit To Be Heated")
                };
                Requirements = requirements.AsReadOnly();
            }
            // Counting starts at construction, not at the first Execute; Elapsed is raised on a
            // thread-pool thread.
            _timer.Start();
            AutoRetryOnFault = true;
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            OnTimeout += SetEventTaken;
            _timeoutEventFired = false;
            if (_timeoutEventFired)
            {
                Status = OrchestratalStatus.Faulted;
            }
            else if(_i >= _targetTemp)
            {
                Status = OrchestratalStatus.Finished;
                // The timer is stopped only on success, so _i keeps rising across faulted
                // attempts.
                _timer.Stop();
            }
            else
            {
                Status = OrchestratalStatus.Faulted;
            }
        }

        private void WaitForTemperature(object source, ElapsedEventArgs e)
        {
            _i += 1;
        }

        private void SetEventTaken(object sender, System.EventArgs e)
        {
            _timeoutEventFired = true;
        }

        private bool IntegratedCircuitIsHot()
        {
            return _i >= _targetTemp;
        }
    }
}
