using System;

namespace BioAssemblyBot.Core.Orchestration.Components
{
    /// <summary>
    /// How much an OrchestrationValidation weighs; a print-state orchestration refuses to run when
    /// a CriticalFailure check finds its fault.
    /// </summary>
    [Flags]
    public enum ValidationType
    {
        None = 0,
        CriticalFailure = 1
    }
}
