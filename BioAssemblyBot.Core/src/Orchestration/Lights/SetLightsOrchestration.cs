/*
 * Sets the lights to a fixed on or off state, chosen at construction, as a background
 * orchestration. The constructor stores the IO manager, the physical provider and the target
 * state. It registers two requirements: that the IO manager and the physical provider are not
 * null. These checks are lambdas, so they run whenever the requirement list is evaluated, not when
 * the object is built. Execute sets Status to Executing and passes the stored state to SetLights
 * for the microcontroller device. It ends in Finished on success, or in Faulted after an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using log4net;
using Orchestration = BioAssemblyBot.Core.Orchestration.Components.Orchestration;

namespace BioAssemblyBot.Core.Orchestration.Lights
{
    [DataContract]
    [KnownType(typeof(SetLightsOrchestration))]
    public sealed class SetLightsOrchestration : Components.Orchestration
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(SetLightsOrchestration));

        private readonly IGpioManager _io;
        private readonly IPhysicalProvider _physicalProvider;
        /// <summary>
        /// The target state is passed to SetLights as it is, so each run asks for the same state.
        /// </summary>
        private readonly bool _lightsState;

        public SetLightsOrchestration(IGpioManager io, IPhysicalProvider physicalProvider, bool lightsState)
            : base(nameof(SetLightsOrchestration), 10, false, null, OrchestratalPriorityLevel.Background, false)
        {
            _io = io;
            _physicalProvider = physicalProvider;
            _lightsState = lightsState;

            var requirements = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(() => _io != null, $"The IO provider must be set before calling {nameof(SetLightsOrchestration)}."),
                new OrchestrationValidation(() => _physicalProvider != null, $"The physical robot provider must be set before calling {nameof(SetLightsOrchestration)}.")
            };

            Requirements = requirements.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;

            try
            {
                _io.SetLights(GpioManager.MicrocontrollerDeviceName, _lightsState, _physicalProvider);
            }
            catch (Exception exc)
            {
                // An exception from SetLights goes to the log in full, and only its message goes
                // to the exception event. Status then becomes Faulted, and the return keeps the
                // final Finished assignment from overwriting it.
                _log.Error($"Caught an exception in the {Name}. {exc}");

                FireOnExceptionThrown(new OrchestrationException(this, $"An unexpected io error occurred in {Name}: {exc.Message}"));
                Status = OrchestratalStatus.Faulted;
                return;
            }

            Status = OrchestratalStatus.Finished;
        }
    }
}
