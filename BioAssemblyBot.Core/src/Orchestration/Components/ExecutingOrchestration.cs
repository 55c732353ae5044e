using System;
using System.Runtime.ExceptionServices;
using System.Threading;

using BioAssemblyBot.Core.Orchestration.Interfaces;



namespace BioAssemblyBot.Core.Orchestration.Components;



public class ExecutingOrchestration

{

    public readonly IOrchestration Orchestration;

    /// <summary>
    /// Starts unsignalled with a maximum count of one, so a waiter blocks until the run signals
    /// once. A second Release without a wait throws SemaphoreFullException.
    /// </summary>
    public readonly SemaphoreSlim ExecutingFinished = new(0, 1);

    /// <summary>
    /// Set by the processor when the run threw, before it signals.
    /// </summary>
    public Exception Exception;

    /// <summary>
    /// Rethrows what the run threw, with its own stack, once the run has been released.
    /// </summary>
    public void RethrowIfThrown()
    {
        if (Exception != null)
        {
            ExceptionDispatchInfo.Capture(Exception).Throw();
        }
    }



    public ExecutingOrchestration(IOrchestration orchestration)

    {

        Orchestration = orchestration;

    }

}
