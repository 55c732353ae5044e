/*
 * Toggles the HEPA power digital output on the robot controller: each run reads the output's
 * current value and writes the opposite, so two successful runs leave it as it started.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Provider;
using log4net;

namespace BioAssemblyBot.Core.Orchestration.HepaFan
{
    [DataContract]
    [KnownType(typeof(HepaFanOrchestration))]
    public sealed class HepaFanOrchestration : Components.Orchestration
    {
        private readonly IRobotProvider _robotProvider;
        private readonly ILog _log = LogManager.GetLogger(typeof(HepaFanOrchestration));

        public HepaFanOrchestration(IRobotProvider robotProvider) 
            : base("Hepa Fan", 10, false, null, OrchestratalPriorityLevel.Background, false)
        {
            _robotProvider = robotProvider; 
            // The only requirement is a non-null robot provider.
            var requirements = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(() => _robotProvider != null, "Robot Provider cannot be null.")
            };

            Requirements = requirements.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;

            try
            {
                // The channel comes from calibration, and its Value is used both to read and to
                // write the same output.
                var hepaPowerSwitch = ReadOnlyCalibration.Channels.OutputDigital(global::BioAssemblyBot.Core.Calibration.Gpio.OutputDigitalEnum.HEPAPower);
                _robotProvider.SetDigitalOutput(hepaPowerSwitch.Value, !_robotProvider.GetDigitalOutput(hepaPowerSwitch.Value)); 
            }
            catch (Exception ex)
            {
                // Any failure in the lookup, read or write is logged, reported through the
                // exception event, and faults the run.
                _log.Error($"Hepa Failure: {ex}"); 
                // Trigger the On Exception Thrown event
                FireOnExceptionThrown(new OrchestrationException(this, $"Hepa Failed: {ex.Message}"));

                Status = OrchestratalStatus.Faulted;
                return;
            }

            Status = OrchestratalStatus.Finished;
        }
    }
}
