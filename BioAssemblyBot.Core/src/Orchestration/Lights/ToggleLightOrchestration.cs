/*
 * Switches the lights to the opposite of their current state as a background orchestration.
 * Execute reads the IO manager's Lights value when it runs and writes the negation through
 * SetLights for the microcontroller device. The constructor registers four requirements: the IO
 * manager, the microcontroller and the physical provider must be set, and the microcontroller must
 * report Ready. Execute sets Status to Executing, then to Finished on success or to Faulted after
 * any exception.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Microcontroller;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using log4net;
using Orchestration = BioAssemblyBot.Core.Orchestration.Components.Orchestration;

namespace BioAssemblyBot.Core.Orchestration.Lights
{
    [DataContract]
    [KnownType(typeof(ToggleLightOrchestration))]
    public sealed class ToggleLightOrchestration : Components.Orchestration
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(ToggleLightOrchestration));

        private readonly IMicrocontroller _microcontroller;
        private readonly IGpioManager _io;
        private readonly IPhysicalProvider _physicalProvider;

        public ToggleLightOrchestration(IMicrocontroller microcontroller, IGpioManager io, IPhysicalProvider physicalProvider)
            : base(nameof(ToggleLightOrchestration), 10, false, null, OrchestratalPriorityLevel.Background, false)
        {
            _microcontroller = microcontroller;
            _io = io;
            _physicalProvider = physicalProvider;

            var requirements = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(() => _io != null, $"The IO provider must be set before calling {nameof(ToggleLightOrchestration)}."),
                new OrchestrationValidation(() => _microcontroller != null, $"The physical microcontroller provider must be set before calling {nameof(ToggleLightOrchestration)}."),
                new OrchestrationValidation(() => _microcontroller.Ready, $"The physical microcontroller provider must be in a ready state before calling {nameof(ToggleLightOrchestration)}."),
                new OrchestrationValidation(() => _physicalProvider != null, $"The physical robot provider must be set before calling {nameof(ToggleLightOrchestration)}.")
            };

            Requirements = requirements.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;

            try
            {
                // The new state is worked out from Lights just before the call. For example, if
                // Lights is true, SetLights receives false.
                _io.SetLights(GpioManager.MicrocontrollerDeviceName, !_io.Lights, _physicalProvider);
            }
            catch (Exception exc)
            {
                _log.Error($"Caught an exception in the {Name}. {exc}");

                // Only the exception message reaches the event; the full exception with its stack
                // trace goes to the log. The return keeps Status at Faulted.
                FireOnExceptionThrown(new OrchestrationException(this, $"An unexpected io error occurred in {Name}: {exc.Message}"));
                Status = OrchestratalStatus.Faulted;
                return;
            }

            Status = OrchestratalStatus.Finished;
        }

    }
}
