/*
 * Runs orchestrations on two lanes, Default and Background, each with its own Orchestrator,
 * pending queue, queue lock and current token slot, indexed by the priority value cast to int.
 * Process and ProcessAsync claim the lane under _padLock when it is idle; otherwise they queue the
 * token. When an Orchestrator reports completion, TokenCompleted copies the status and errors onto
 * the current token, notifies subscribers, and starts the next queued token for that lane. Pause,
 * End and Resume act only on the Default lane, and the resource-consumer hooks map onto Pause and
 * Resume.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using System.Reflection;

using System.Threading.Tasks;

using BioAssemblyBot.Core.Orchestration.Interfaces;

using BioAssemblyBot.Core.ResourceConsumption;

using log4net;



namespace BioAssemblyBot.Core.Orchestration.Components;



public sealed class Conductor : IConductor, IResourceConsumer

{

    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Tokens that arrived while their lane was busy, held in arrival order until TokenCompleted
    /// dequeues them one at a time.
    /// </summary>
    private readonly Queue<Tuple<IOrchestrationToken, IOrchestration>>[] _pendingOrchestrations;

    private readonly object[] _queueLocks;

    private readonly Orchestrator[] _orchestrationProcessors;



    /// <summary>
    /// The last token started on each lane. It stays set after completion, so its Result decides
    /// whether the lane counts as busy.
    /// </summary>
    private readonly IOrchestrationToken[] _currentOrchestrationToken;

    /// <summary>
    /// Makes the busy check and the lane claim in TryPrepareForExecution one step, so two callers
    /// cannot both start on an idle lane.
    /// </summary>
    private readonly object _padLock = new();



    private EventHandler<IOrchestrationToken> _conductorFinishedOrchestration;

    public event EventHandler<IOrchestrationToken> OnConductorFinishedOrchestration

    {

        add => _conductorFinishedOrchestration += value;

        remove => _conductorFinishedOrchestration -= value;

    }



    public Conductor()

    {

        // Both arrays have length two. Default and Background cast to int must be 0 and 1 for the
        // indexing used throughout this class.
        _queueLocks = new[] { new object(), new object() };

        lock (_queueLocks[0])

        lock (_queueLocks[1])

            _pendingOrchestrations = new Queue<Tuple<IOrchestrationToken, IOrchestration>>[]

            {

                new(), new()

            };



        _orchestrationProcessors = new[]

        {

            new Orchestrator("Default"), new Orchestrator("Background")

        };



        _currentOrchestrationToken = new IOrchestrationToken[2];



        // Each lane's completion and validation events go to handlers fixed to that lane, so
        // results are written to the right token slot.
        _orchestrationProcessors[(int)OrchestratalPriorityLevel.Default].OnCompleted += TokenCompletedDefault;

        _orchestrationProcessors[(int)OrchestratalPriorityLevel.Default].OnValidationFailureUpdates += TokenValidationFailureDefault;



        _orchestrationProcessors[(int)OrchestratalPriorityLevel.Background].OnCompleted += TokenCompletedBackground;

        _orchestrationProcessors[(int)OrchestratalPriorityLevel.Background].OnValidationFailureUpdates += TokenValidationFailureBackground;

    }



    public Task<IOrchestration> ProcessAsync(IOrchestrationToken token)

    {

        var orchestration = token.Orchestration;

        // Returns null, not a task, when the token was queued; the caller must check for null
        // before awaiting.
        return !TryPrepareForExecution(token) ? null : _orchestrationProcessors[(int)orchestration.PriorityLevel]

            .ExecuteAsync(orchestration);

    }



    public void Process(IOrchestrationToken token)

    {

        var orchestration = token.Orchestration;

        // A queued token is started later by TokenCompleted, not by this call.
        if (TryPrepareForExecution(token))

        {

            _orchestrationProcessors[(int)orchestration.PriorityLevel]

                .Execute(orchestration);

        }

    }



    private bool TryPrepareForExecution(IOrchestrationToken token)

    {

        lock (_padLock)

        {

            ThrowExceptionIfInvalid(token);



            var orchestration = token.Orchestration;

            // A lane counts as busy if its processor reports execution or if the last token
            // claimed there is still marked Executing. The second check covers the time between
            // the claim and the processor starting.
            var isTokenRunning = _currentOrchestrationToken[(int)orchestration.PriorityLevel]?.Result ==

                                 OrchestratalStatus.Executing;

            if (_orchestrationProcessors[(int)orchestration.PriorityLevel].IsExecutingOrchestration || isTokenRunning)

            {

                lock (_queueLocks[(int)orchestration.PriorityLevel])

                {

                    _pendingOrchestrations[(int)orchestration.PriorityLevel]

                        .Enqueue(new Tuple<IOrchestrationToken, IOrchestration>(token, orchestration));

                }

                return false;

            }



            // Marking the token Executing here makes the lane look busy at once to the next caller
            // waiting on _padLock.
            token.Result = OrchestratalStatus.Executing;

            _currentOrchestrationToken[(int)orchestration.PriorityLevel] = token;

            return true;

        }

    }



    public void Pause()

    {

        // Pausing requires a running Default orchestration. The check is made before the queue is
        // cleared, so a refused pause leaves the queue intact.
        if (!_orchestrationProcessors[(int)OrchestratalPriorityLevel.Default].IsExecutingOrchestration)

        {

            throw new InvalidOperationException("No orchestration running, cannot pause it");

        }

        lock (_queueLocks[(int)OrchestratalPriorityLevel.Default])

        {

            // Queued Default tokens are dropped; nothing in this class queues them again, so they
            // never run or complete.
            _pendingOrchestrations[(int)OrchestratalPriorityLevel.Default].Clear();

        }

        _orchestrationProcessors[(int)OrchestratalPriorityLevel.Default].Pause();

    }



    public bool IsPaused => _orchestrationProcessors[(int)OrchestratalPriorityLevel.Default].IsPaused;



    public Task EndAsync()

    {

        // Throws if the Default lane is still executing; otherwise it clears the failure reasons
        // on the last Default token before ending.
        CleanupBeforeAdvanceInstrument();

        return _orchestrationProcessors[(int)OrchestratalPriorityLevel.Default].EndAsync();

    }



    public void End()

    {

        CleanupBeforeAdvanceInstrument();

        _orchestrationProcessors[(int)OrchestratalPriorityLevel.Default].End();

    }



    private void CleanupBeforeAdvanceInstrument()

    {

        if (_orchestrationProcessors[(int)OrchestratalPriorityLevel.Default].IsExecutingOrchestration)

        {

            throw new InvalidOperationException("Advance is running, cannot end it");

        }

        // Nothing is cleared if no Default token has ever been started.
        _currentOrchestrationToken[(int)OrchestratalPriorityLevel.Default]?.FailureReasons.Clear();

    }



    public Task ResumeAsync()

    {

        CleanupBeforeResumeInstrument();

        return _orchestrationProcessors[(int)OrchestratalPriorityLevel.Default].ResumeAsync();

    }



    public void Resume()

    {

        CleanupBeforeResumeInstrument();

        _orchestrationProcessors[(int)OrchestratalPriorityLevel.Default].Resume();

    }



    /// <summary>
    /// The same precondition as ending: the Default lane must not be executing. The last Default
    /// token's failure reasons are cleared before resuming.
    /// </summary>
    private void CleanupBeforeResumeInstrument()

    {

        if (_orchestrationProcessors[(int)OrchestratalPriorityLevel.Default].IsExecutingOrchestration)

        {

            throw new InvalidOperationException("Advance is running, cannot resume it");

        }

        _currentOrchestrationToken[(int)OrchestratalPriorityLevel.Default].FailureReasons.Clear();

    }



    public bool IsExecutingDefaultOrchestration()

    {

        return _orchestrationProcessors[(int)OrchestratalPriorityLevel.Default].IsExecutingOrchestration;

    }



    public bool IsExecutingAnyOrchestration()

    {

        // A paused lane counts as executing here, so a paused Default lane keeps the conductor
        // active.
        return _orchestrationProcessors.Any(orchestrationProcessor => orchestrationProcessor.IsExecutingOrchestration) ||

               _orchestrationProcessors.Any(orchestrationProcessor => orchestrationProcessor.IsPaused);

    }



    public bool IsExecutingOrchestration(OrchestratalPriorityLevel processLevel)

    {

        return _orchestrationProcessors[(int)processLevel].IsExecutingOrchestration ||

               _orchestrationProcessors[(int)processLevel].IsPaused;

    }



    public bool AreOrchestrationsPending(OrchestratalPriorityLevel processLevel)

    {

        lock (_queueLocks[(int)processLevel])

        {

            // The queue is read under its lock, the same lock used when enqueueing and dequeueing.
            return _pendingOrchestrations[(int)processLevel].ToList().Any();

        }

    }



    /// <summary>
    /// Called while _padLock is held, so a bad token throws before any lane state changes.
    /// </summary>
    private static void ThrowExceptionIfInvalid(IOrchestrationToken token)

    {

        if (token == null)

        {

            throw new NullReferenceException("Token cannot be null");

        }

        if (token.Orchestration == null)

        {

            throw new NullReferenceException("Orchestration on token cannot be null");

        }

    }



    #region OrchestrationProcessor Event Processing



    /// <summary>

    ///     Sequential consumer of queued tasks; at end (telling) we either complete current token or invoke downstream

    ///     callback

    /// </summary>

    private void TokenCompletedDefault(object sender, OrchestrationEventArgs e)

    {

        TokenCompleted(e, OrchestratalPriorityLevel.Default);

    }



    private void TokenCompletedBackground(object sender, OrchestrationEventArgs e)

    {

        TokenCompleted(e, OrchestratalPriorityLevel.Background);

    }



    private void TokenValidationFailureBackground(object sender, List<OrchestrationException> e)

    {

        TokenValidationFailure(e, OrchestratalPriorityLevel.Background);

    }

    private void TokenValidationFailureDefault(object sender, List<OrchestrationException> e)

    {

        TokenValidationFailure(e, OrchestratalPriorityLevel.Default);



    }



    /// <summary>
    /// Reads the lane's current slot, so it assumes a token was claimed on this lane before its
    /// Orchestrator completes.
    /// </summary>
    private void TokenCompleted(OrchestrationEventArgs e, OrchestratalPriorityLevel prioritylevel)

    {

        var token = _currentOrchestrationToken[(int)prioritylevel];

        token.Result = e.Status;

        token.FinishTime = DateTime.Now;

        // Assigns a new list from the completion event, replacing any reasons that
        // TokenValidationFailure appended earlier.
        token.FailureReasons = e.Exceptions.ToList();



        if (_conductorFinishedOrchestration is not null)

        {

            // Subscribers run one at a time on the completion thread. If one throws, DynamicInvoke
            // raises TargetInvocationException, and later subscribers and the queue hand-off below
            // are skipped.
            foreach (var del in _conductorFinishedOrchestration.GetInvocationList())

            {

                del.DynamicInvoke(this, token);

            }

        }

        token.InvokeTokenComplete();



        Tuple<IOrchestrationToken, IOrchestration> tokenForNext;

        lock (_queueLocks[(int)prioritylevel])

        {

            if (!_pendingOrchestrations[(int)prioritylevel].Any())

            {

                return;

            }



            // The next item is dequeued while the queue lock is held and started after it is
            // released, so _padLock is never requested while a queue lock is held.
            tokenForNext =

                _pendingOrchestrations[(int)prioritylevel].Dequeue();

        }



        // The returned task is not awaited. If the lane still reports busy, TryPrepareForExecution
        // queues the token again.
        ProcessAsync(tokenForNext.Item1);

    }

    private void TokenValidationFailure(List<OrchestrationException> validationExceptions, OrchestratalPriorityLevel priorityLevel)

    {

        // Appends to the lane's current token, which must already exist.
        var token = _currentOrchestrationToken[(int)priorityLevel];

        foreach (var exception in validationExceptions)

        {

            token.FailureReasons.Add(exception);

        }

    }



    #endregion



    /// <summary>
    /// True while either lane is executing or paused.
    /// </summary>
    public bool IsActive()

    {

        return IsExecutingAnyOrchestration();

    }



    public event EventHandler<ResourceConsumerEventArgs> ResourceConsumptionChangedEvent;



    /// <summary>
    /// The resource values passed in are ignored. Nothing is paused unless an orchestration is
    /// running on Default.
    /// </summary>
    public void PauseResourceConsumption(float cpuAvailablePercent, float memoryAvailableMb)

    {

        if (!IsExecutingDefaultOrchestration())

        {

            return;

        }

        Pause();

    }



    /// <summary>
    /// The resource figures are ignored; the Default lane resumes only if it is paused.
    /// </summary>
    public void ResumeResourceConsumption(float cpuAvailablePercent, float memoryAvailableMb)

    {

        if (!IsPaused)

        {

            return;

        }

        Resume();

    }

}
