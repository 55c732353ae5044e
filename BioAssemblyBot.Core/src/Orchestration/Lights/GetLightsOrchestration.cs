/*
 * Reads the light state from the IO provider into a public field during Execute. Status moves to
 * Executing, then to Finished when the read succeeds, or to Faulted when it throws.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Orchestration.Components;
using log4net;
using Orchestration = BioAssemblyBot.Core.Orchestration.Components.Orchestration;

namespace BioAssemblyBot.Core.Orchestration.Lights
{
    /// <summary>
    /// Reads the current light state from the IO provider into LightsState, so a caller can inspect
    /// the field after Execute finishes.
    /// </summary>
    [DataContract]
    [KnownType(typeof(GetLightsOrchestration))]
    public sealed class GetLightsOrchestration : Components.Orchestration
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(GetLightsOrchestration));

        private readonly IGpioManager _io;
        /// <summary>
        /// LightsState is written only when the read succeeds. After a fault it keeps its earlier
        /// value, either the constructor argument or a previous read, so check Status before
        /// trusting it.
        /// </summary>
        public bool LightsState;

        public GetLightsOrchestration(IGpioManager io, bool lightsState)
            : base(nameof(GetLightsOrchestration), 10, false, null, OrchestratalPriorityLevel.Background, false)
        {
            _io = io;
            LightsState = lightsState;

            // Execute does not check _io itself, so a null provider that reaches Execute throws
            // inside the try and faults the orchestration.
            var requirements = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(() => _io != null, $"The IO provider must be set before calling {nameof(GetLightsOrchestration)}."),
            };

            Requirements = requirements.AsReadOnly();
        }

        public override void Execute()
        {
            // Any IO exception faults the orchestration and is reported through
            // FireOnExceptionThrown instead of propagating.
            Status = OrchestratalStatus.Executing;

            try
            {
                LightsState = _io.Lights;
            }
            catch (Exception exc)
            {
                _log.Error($"Caught an exception in the {Name}. {exc}");

                FireOnExceptionThrown(new OrchestrationException(this, $"An unexpected io error occurred in {Name}: {exc.Message}"));
                Status = OrchestratalStatus.Faulted;
                // Returning here keeps Faulted from being overwritten by Finished below.
                return;
            }

            Status = OrchestratalStatus.Finished;
        }
    }
}
