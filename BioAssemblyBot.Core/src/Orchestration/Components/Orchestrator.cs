/*
 * Runs trees of orchestrations, linked through Child, NextSibling, Rollback, Finally and Parent,
 * one root at a time. A run happens either on the caller's thread (Execute, Resume, End) or on a
 * background thread that drains a blocking queue fed by the async entry points. Each start resets
 * shared per-run state through RunCheck or PopOrchestration under _executionLock. RunOrchestration
 * then walks the tree recursively, steered by PauseOnFault and CheckStatus through the flags
 * _executingAll, _pauseNextIteration, _resumePaused and _failedTempRetry. A root that stops paused
 * is pushed on a stack; Resume reruns the latest one, and End runs it in rollback mode and drops
 * the rest.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace BioAssemblyBot.Core.Orchestration.Components
{
    public class Orchestrator : BioAssemblyBot.Core.Orchestration.Interfaces.IOrchestrator
    {
        private static readonly ILog _orchestratorLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The processor thread and Execute hold this lock for a whole run, so any entry point that
        /// takes it waits until the current run has ended.
        /// </summary>
        private readonly object _executionLock = new object();
        private readonly Thread processor;

        public Orchestrator(string name = "Orchestrator")
        {
            // Set before the thread is built because the thread's name is made from it.
            Name = name;

            // The processor thread is started here and is never joined; it runs until the queue is
            // completed or the thread is aborted, and as a background thread it does not keep the
            // process alive.
            processor = new Thread(ProcessOrchestration)
            {
                Name = Name + "Processor",
                IsBackground = true,
                Priority = ThreadPriority.AboveNormal
            };
            processor.Start();
        }


        /// <summary>
        /// Roots whose walk stopped paused; the latest one is resumed or ended first.
        /// </summary>
        private readonly Stack<BioAssemblyBot.Core.Orchestration.Interfaces.IOrchestration> _pausedOrchestrationStack = new Stack<BioAssemblyBot.Core.Orchestration.Interfaces.IOrchestration>();
        /// <summary>
        /// Exceptions of the current run; cleared at each start and copied into each OnCompleted
        /// event.
        /// </summary>
        private readonly List<OrchestrationException> _exceptions = new List<OrchestrationException>();
        private readonly BlockingCollection<ExecutingOrchestration> _orchestrations = new BlockingCollection<ExecutingOrchestration>();
        /// <summary>
        /// True while the walk may go on to children and later siblings; any fault or failed
        /// validation clears it, and the root then reports Faulted.
        /// </summary>
        private bool _executingAll;
        /// <summary>
        /// Set by Pause or by a pausable fault; the next node entered outside resume mode is not
        /// run, and the root is pushed on the paused stack.
        /// </summary>
        private bool _pauseNextIteration;
        /// <summary>
        /// Set while ending, or during the rerun after a fault. Validation and normal execution are
        /// then skipped, and only the rollbacks of faulted nodes run.
        /// </summary>
        private bool _resumePaused;
        /// <summary>
        /// Set by CheckStatus for a faulted, non-pausable node with a Rollback, so the walk reruns
        /// that node in resume mode.
        /// </summary>
        private bool _failedTempRetry;
        /// <summary>
        /// Covers the gap between queuing an async run and the processor starting it, so RunCheck
        /// refuses another start in that window.
        /// </summary>
        private bool _runQueued;
        /// <summary>
        /// Counts the nodes entered in the current run; a value of 1 means the node now running is
        /// the root.
        /// </summary>
        private int _iterationCount = 0;
        private Guid _executionID;
        private string _name;

        public string Name
        {
            get => _name;
            set => _name = value;
        }

        public bool IsPaused => !IsExecutingOrchestration && _pausedOrchestrationStack.Any();
        /// <summary>
        /// Set once a node passes pre-validation and the pause check; cleared when the root's walk
        /// ends or pauses, or in RunRootOrchestration's catch.
        /// </summary>
        public bool IsExecutingOrchestration { get; private set; }

        /// <summary>
        /// Consumes queued runs one by one; each is released in the finally, so an awaiting caller
        /// is never left blocked, and a run that throws hands its exception to that caller.
        /// </summary>
        private void ProcessOrchestration(object obj)
        {
            try
            {
                foreach (var s in _orchestrations.GetConsumingEnumerable())
                {
                    BioAssemblyBot.Core.Orchestration.Interfaces.IOrchestration o = s.Orchestration;
                    try
                    {
                        lock (_executionLock)
                        {
                            _runQueued = false;
                            RunRootOrchestration(o);
                        }
                    }
                    catch (Exception e)
                    {
                        _orchestratorLog.Error($"[{o?.Name ?? "NULL"}] Unhandled: {e.Message}", e);
                        s.Exception = e;
                        continue;
                    }
                    finally
                    {
                        s.ExecutingFinished.Release();
                    }
                }
            }
            catch (ThreadAbortException e)
            {
                _orchestratorLog.Info($"[{Name}] Orchestrator aborted: {e.Message}", e);
            }
            catch (Exception e)
            {
                // Only failures outside a single run reach here, since each run's exceptions are
                // caught inside the loop; the thread then ends.
                _orchestratorLog.Info($"[{Name}] Orchestrator aborted: {e.Message}", e);
            }
        }

        /// <summary>
        /// Raised when a root's walk ends or a run faults, with a copy of the collected exceptions
        /// and the resulting status.
        /// </summary>
        public event EventHandler<OrchestrationEventArgs> OnCompleted;
        public event EventHandler<List<OrchestrationException>> OnValidationFailureUpdates;

        #region Execute

        /// <summary>
        /// The state check and then the wrapping happen before queuing, so a busy or paused
        /// orchestrator throws here on the caller's thread instead of on the processor, and leaves
        /// the refused orchestration unwrapped.
        /// </summary>
        public async Task<BioAssemblyBot.Core.Orchestration.Interfaces.IOrchestration> ExecuteAsync(BioAssemblyBot.Core.Orchestration.Interfaces.IOrchestration orchestration)
        {
            ExecutingOrchestration executingOrchestration;
            lock (_executionLock)
            {
                RunCheck();
                // Marks the orchestrator busy until the processor takes this run, so a second call
                // in between fails RunCheck.
                _runQueued = true;
                executingOrchestration = new ExecutingOrchestration(WrapOrchestration(orchestration));
                _orchestrations.Add(executingOrchestration);
            }

            // Completes once the processor has released this run, whether it finished, faulted,
            // paused or threw; a run that threw rethrows here.
            await executingOrchestration.ExecutingFinished.WaitAsync();
            executingOrchestration.RethrowIfThrown();
            return executingOrchestration.Orchestration;
        }

        /// <summary>
        /// Pops the latest paused root with _resumePaused false, so it is validated again and its
        /// walk runs. A node already Finished that does not retry automatically is not executed
        /// again, so the walk carries on past it.
        /// </summary>
        public async Task<BioAssemblyBot.Core.Orchestration.Interfaces.IOrchestration> ResumeAsync()
        {
            ExecutingOrchestration executingOrchestration;
            lock (_executionLock)
            {
                var orchestration = PopOrchestration(false);
                _runQueued = true;
                executingOrchestration = new ExecutingOrchestration(orchestration);
                _orchestrations.Add(executingOrchestration);
            }

            await executingOrchestration.ExecutingFinished.WaitAsync();
            executingOrchestration.RethrowIfThrown();
            return executingOrchestration.Orchestration;
        }

        /// <summary>
        /// Pops the latest paused root in rollback mode: its walk skips validation and normal
        /// execution and runs the rollback chains of faulted nodes. Any roots paused below it are
        /// then dropped without running.
        /// </summary>
        public async Task<BioAssemblyBot.Core.Orchestration.Interfaces.IOrchestration> EndAsync()
        {
            ExecutingOrchestration executingOrchestration;
            lock (_executionLock)
            {
                var orchestration = PopOrchestration(true);
                _runQueued = true;
                executingOrchestration = new ExecutingOrchestration(orchestration);
                _orchestrations.Add(executingOrchestration);
            }

            await executingOrchestration.ExecutingFinished.WaitAsync();
            executingOrchestration.RethrowIfThrown();
            _pausedOrchestrationStack.Clear();
            return executingOrchestration.Orchestration;
        }

        /// <summary>
        /// Only sets the flag, so the walk stops at the next node it enters, not inside the one
        /// running now. It throws when nothing is executing, including while an async run is still
        /// queued.
        /// </summary>
        public void Pause()
        {
            if (!IsExecutingOrchestration)
            {
                throw new InvalidOperationException("No Orchestration is currently executing");
            }

            _pauseNextIteration = true;
        }

        /// <summary>
        /// Runs on the caller's thread and holds the lock for the whole run.
        /// </summary>
        public void Execute(BioAssemblyBot.Core.Orchestration.Interfaces.IOrchestration orchestration)
        {
            lock (_executionLock)
            {
                RunCheck();
                RunRootOrchestration(WrapOrchestration(orchestration));
            }
        }

        /// <summary>
        /// A node that already has a Parent is run as it is; any other is wrapped in a new
        /// Orchestration built from it, named after the inner node's name and type.
        /// </summary>
        private BioAssemblyBot.Core.Orchestration.Interfaces.IOrchestration WrapOrchestration(BioAssemblyBot.Core.Orchestration.Interfaces.IOrchestration orchestration)
        {
            if (orchestration.Parent != null)
            {
                return orchestration;
            }
            var wrapped = new Orchestration(orchestration);
            wrapped.Name = $"Orchestration of " + orchestration.Name + " of type " + orchestration.GetType().Name + $" using async";
            return wrapped;
        }

        /// <summary>
        /// Must be called under _executionLock, because it both checks and resets the shared run
        /// state: flags, exception list, iteration count and a new execution ID.
        /// </summary>
        private void RunCheck()
        {
            if (IsExecutingOrchestration || _runQueued)
            {
                throw new InvalidOperationException("Cannot Execute, an Orchestration is already currently executing");
            }
            if (IsPaused)
            {
                throw new InvalidOperationException("There are paused Orchestrations, Resume them before starting a new one, or End everything");
            }

            _executingAll = true;
            _pauseNextIteration = false;
            _exceptions.Clear();
            _iterationCount = 0;
            _executionID = Guid.NewGuid();
        }

        #endregion

        #region Resume

        //Releases orchestration
        public void Resume()
        {
            lock (_executionLock)
            {
                var o = PopOrchestration();
                RunRootOrchestration(o);
            }
        }

        //Releases all orchestration
        public void End()
        {
            lock (_executionLock)
            {
                var o = PopOrchestration(true);
                RunRootOrchestration(o);
                _pausedOrchestrationStack.Clear();
            }
        }

        /// <summary>
        /// Resets the same state as RunCheck but requires a paused root instead of an idle
        /// orchestrator; everything selects rollback mode.
        /// </summary>
        private BioAssemblyBot.Core.Orchestration.Interfaces.IOrchestration PopOrchestration(bool everything = false)
        {
            if (IsExecutingOrchestration)
            {
                throw new InvalidOperationException("Cannot Execute, an Orchestration is already currently executing");
            }
            if (!_pausedOrchestrationStack.Any())
            {
                throw new InvalidOperationException("There are no paused Orchestrations");
            }

            _executingAll = true;
            _pauseNextIteration = false;
            _exceptions.Clear();
            var o = _pausedOrchestrationStack.Pop();
            _resumePaused = everything;
            _iterationCount = 0;
            _executionID = Guid.NewGuid();
            return o;
        }
        #endregion

        /// <summary>
        /// A run that throws part-way still frees the orchestrator and reports itself faulted
        /// before the exception goes on to the caller.
        /// </summary>
        private void RunRootOrchestration(BioAssemblyBot.Core.Orchestration.Interfaces.IOrchestration orchestration)
        {
            try
            {
                RunOrchestration(orchestration);
            }
            catch (Exception e) when (IsExecutingOrchestration)
            {
                IsExecutingOrchestration = false;
                _resumePaused = false;
                _exceptions.Add(new OrchestrationException(orchestration, e.Message));
                OnCompleted?.Invoke(this, new OrchestrationEventArgs(_exceptions.ToArray(), OrchestratalStatus.Faulted));
                throw;
            }
        }

        /// <summary>
        /// Visits one node, then recursively its children, its Finally block and any rerun. Per
        /// node it does pre-validation, the pause check, and then either execution (once, or in a
        /// retry loop) or, in resume mode, the rollback chain. Only the root clears the busy state
        /// and reports at the end. rollback is true only for Finally blocks and makes them take the
        /// normal branch even in resume mode.
        /// </summary>
        private void RunOrchestration(BioAssemblyBot.Core.Orchestration.Interfaces.IOrchestration orchestration, bool rollback = false)
        {

            _iterationCount++;
            orchestration.IterationID = _executionID;

            // Set here only on the rerun from the end of this method. Clearing it also keeps that
            // rerun from starting another, since CheckStatus does not set it while _resumePaused
            // is true.
            if (_failedTempRetry)
            {
                _orchestratorLog.Info($"[{Name}] - STARTING {orchestration.Name} - TEMP RETRY");
            }
            else
            {
                _orchestratorLog.Info($"[{Name}] - STARTING {orchestration.Name}");
            }

            _failedTempRetry = false;

            // Fail collects the exceptions the node raises; the handler is removed before the
            // node's children are walked.
            orchestration.OnExceptionThrown += Fail;

            var failReasons = new List<string>();
            var sw = new Stopwatch();
            sw.Start();

            // Skipped in resume mode and for auto-retry nodes, which validate inside their retry
            // loop. On failure, a non-pausable node stops the walk, while a pausable one sets the
            // pause flag and falls through to the pause check below.
            if (!_resumePaused && !orchestration.AutoRetryOnFault && !orchestration.Validate(out failReasons))
            {
                _orchestratorLog.Info($"PRE VALIDATION COMPLETED - Elapsed ms : {sw.ElapsedMilliseconds}");
                var exceptions = failReasons.Select(r => new OrchestrationException(orchestration, r)).ToList();
                if (exceptions.Any())
                {
                    OnValidationFailureUpdates?.Invoke(this, exceptions);
                    _exceptions.AddRange(exceptions);
                }

                if (!PauseOnFault(orchestration))
                {
                    // Only the root reports here; for a child, _executingAll is already false, so
                    // the root reports Faulted when its walk ends.
                    if (_iterationCount == 1)
                    {
                        orchestration.OnExceptionThrown -= Fail;
                        OnCompleted?.Invoke(this, new OrchestrationEventArgs(_exceptions.ToArray(), OrchestratalStatus.Faulted));
                    }
                    return;
                }
            }
            else
            {
                _orchestratorLog.Info($"PRE VALIDATION COMPLETED - Elapsed ms : {sw.ElapsedMilliseconds}");
            }

            // A pending pause stops the walk at this node without running it. Only a root is
            // pushed here; for a child, the root is pushed when its own walk ends.
            if (!_resumePaused && _pauseNextIteration)
            {
                PauseOrchestrations(orchestration);
                return;
            }

            IsExecutingOrchestration = true;

            if (!_resumePaused || rollback)
            {
                // A faulted node that may not retry on resume is not run again, and clearing
                // _executingAll keeps its children from running.
                if (orchestration.Status == OrchestratalStatus.Faulted && !orchestration.RetryOnResumeEnabled)
                {
                    _executingAll = false;
                }
                
                bool executedAtLeastOnce;

                if (!orchestration.AutoRetryOnFault)
                {
                    // Finished nodes are passed over, so a resumed walk goes straight on to their
                    // children.
                    if (orchestration.Status == OrchestratalStatus.Ready || (orchestration.Status == OrchestratalStatus.Faulted && orchestration.RetryOnResumeEnabled))
                    {
                        try
                        {
                            orchestration.Execute();
                        }
                        catch (Exception e)
                        {
                            orchestration.Status = OrchestratalStatus.Faulted;
                            Fail(orchestration, new OrchestrationException(orchestration, e.Message));
                        }
                        
                        // Reset to Ready so a later Resume runs the node again; the walk then
                        // either pauses here or stops with _executingAll cleared.
                        if (orchestration.Status == OrchestratalStatus.PostValidationFailure)
                        {
                            orchestration.Status = OrchestratalStatus.Ready;
                            if (!PauseOnFault(orchestration))
                            {
                                return;
                            }

                            PauseOrchestrations(orchestration);
                            return;
                        }
                    }
                }
                else
                {
                    executedAtLeastOnce = false;

                    // Timeout is in seconds: with 5, the loop gives up after 5000 ms, while 0
                    // would end the loop before the first try.
                    if (orchestration.Timeout == 0)
                    {
                        throw new InvalidOperationException("Retry on fault is enabled however no timeout has been set");
                    }

                    var retryStopwatch = new Stopwatch();
                    retryStopwatch.Start();

                    failReasons = new List<string>();
                    List<OrchestrationException> retryExceptions = new List<OrchestrationException>();
                    // Each pass validates and executes only if validation passes. The loop ends
                    // once the node leaves Ready and Faulted, is timed out, or runs out of time;
                    // retryExceptions keeps only the latest failing pass's reasons.
                    while (!orchestration.Timedout &&
                           (orchestration.Status == OrchestratalStatus.Ready ||
                            orchestration.Status == OrchestratalStatus.Faulted))
                    {
                        if (retryStopwatch.ElapsedMilliseconds >= orchestration.Timeout * 1000)
                        {
                            break;
                        }

                        if (!orchestration.Validate(out failReasons))
                        {
                            retryExceptions.Clear();
                            retryExceptions.AddRange(failReasons.Select(r => new OrchestrationException(orchestration, r)));
                        }
                        else
                        {
                            executedAtLeastOnce = true;
                            try
                            {
                                orchestration.Execute();
                            }
                            catch (Exception e)
                            {
                                orchestration.Status = OrchestratalStatus.Faulted;
                                Fail(orchestration, new OrchestrationException(orchestration, e.Message));
                            }
                        }
                    }
                    retryStopwatch.Stop();
                    // Reached when the node never passed validation in time, or its execution
                    // ended in PostValidationFailure; a node that ran but is still Faulted goes on
                    // to CheckStatus instead.
                    if (!executedAtLeastOnce || orchestration.Status == OrchestratalStatus.PostValidationFailure)
                    {
                        if (orchestration.Status == OrchestratalStatus.PostValidationFailure)
                        {
                            orchestration.Status = OrchestratalStatus.Ready;
                        }

                        if (retryExceptions.Any())
                        {
                            OnValidationFailureUpdates?.Invoke(this, retryExceptions);
                        }

                        if (!PauseOnFault(orchestration))
                        {
                            return;
                        }

                        PauseOrchestrations(orchestration);
                        return;
                    }
                }
            }
            else
            {
                // A node still Ready was never run, so it has nothing to roll back, and the
                // enclosing walk stops at it.
                if (orchestration.Status == OrchestratalStatus.Ready)
                {
                    return;
                }

                // A Finished node takes neither branch and its children are still walked, so End
                // reaches faulted nodes deep in the tree. The chain moves to the next rollback
                // only while each one ends Finished; a failed validation reports its reasons and
                // ends the chain.
                if ((orchestration.Status == OrchestratalStatus.Faulted && orchestration.Rollback != null) ||
                    orchestration.Type == Orchestration.OrchestrationType.Rollback)
                {
                    _executingAll = false;
                    var r = orchestration.Rollback;
                    while (r != null)
                    {
                        if (r.Validate(out failReasons))
                        {
                            try
                            {
                                r.Execute();
                            }
                            catch (Exception e)
                            {
                                r.Status = OrchestratalStatus.Faulted;
                                Fail(orchestration, new OrchestrationException(r, e.Message));
                            }

                            r = (r.Status == OrchestratalStatus.Finished && r.NextSibling != null) ? r.NextSibling : null;
                        }
                        else
                        {
                            var exceptions = new List<OrchestrationException>();
                            exceptions.AddRange(failReasons.Select(reason => new OrchestrationException(orchestration, reason)));
                            if (exceptions.Any())
                            {
                                OnValidationFailureUpdates?.Invoke(this, exceptions);
                            }
                            r = null;
                        }
                    }
                }
            }

            orchestration.OnExceptionThrown -= Fail;

            if (orchestration.Child != null && _executingAll)
            {
                var s = orchestration.Child;
                do
                {
                    RunOrchestration(s);
                    // In resume mode, the loop goes on past Finished siblings even after a
                    // rollback cleared _executingAll. Otherwise, if child A finishes but a fault
                    // below it cleared _executingAll, its sibling B is not run.
                    if (s.Status == OrchestratalStatus.Finished && (_resumePaused || _executingAll))
                    {
                        s = s.NextSibling;
                    }
                    else
                    {
                        s = null;
                    }
                } while (s != null);
            }
            // Throws unless the node ended Finished or Faulted; for a fault outside resume mode,
            // it sets the flags that stop, pause or rerun the walk.
            CheckStatus(orchestration);
            if (orchestration.Finally != null)
            {
                RunOrchestration(orchestration.Finally, true);
            }
            // The rerun takes the resume branch and so runs this node's rollback chain. For a
            // child, _resumePaused stays set for the rest of the root's walk, since only the root
            // clears it.
            if (_failedTempRetry)
            {
                _resumePaused = true;
                RunOrchestration(orchestration);
            }

            if (orchestration.Parent != null)
            {
                return;
            }

            IsExecutingOrchestration = false;
            // A pending pause keeps the root for Resume or End. Otherwise the status is Finished
            // only if nothing cleared _executingAll, so one non-pausable fault anywhere reports
            // Faulted.
            if (_pauseNextIteration)
            {
                _pausedOrchestrationStack.Push(orchestration);
                _orchestratorLog.Info($"[{orchestration.Name}] - PAUSED ORCHESTRATION All Finished: {_executingAll}");
                OnCompleted?.Invoke(this, new OrchestrationEventArgs(_exceptions.ToArray(), OrchestratalStatus.Paused));
            }
            else
            {
                _orchestratorLog.Info($"[{orchestration.Name}] - COMPLETED ORCHESTRATION All Finished: {_executingAll}");
                OnCompleted?.Invoke(this, new OrchestrationEventArgs(_exceptions.ToArray(), _executingAll ? OrchestratalStatus.Finished : OrchestratalStatus.Faulted));
            }

            _resumePaused = false;
            _orchestratorLog.Info($"[{orchestration.Name}] - END {orchestration.Status}");
        }

        private void Fail(object o, OrchestrationException args)
        {
            _exceptions.Add(args);
        }

        /// <summary>
        /// A non-pausable node stops the whole walk and returns false; a pausable one asks for a
        /// pause and returns true, leaving the pausing to the caller.
        /// </summary>
        private bool PauseOnFault(BioAssemblyBot.Core.Orchestration.Interfaces.IOrchestration orchestration)
        {
            if (!orchestration.IsPausableOnFault)
            {
                _executingAll = false;
                return false;
            }

            _pauseNextIteration = true;
            return true;
        }

        /// <summary>
        /// Does nothing unless a pause is pending. A child is left for the enclosing walk, which
        /// stops at it; the root is pushed when its walk ends, because the flag stays set.
        /// </summary>
        private void PauseOrchestrations(BioAssemblyBot.Core.Orchestration.Interfaces.IOrchestration orchestration)
        {
            if (!_pauseNextIteration)
            {
                return;
            }

            _orchestratorLog.Info($"[{Name}] Stopping current Orchestration {orchestration.Name}");
            if (orchestration.Parent == null)
            {
                IsExecutingOrchestration = false;
                _pausedOrchestrationStack.Push(orchestration);
            }
        }

        private void CheckStatus(BioAssemblyBot.Core.Orchestration.Interfaces.IOrchestration o)
        {
            if (o == null)
            {
                throw new NullReferenceException("Orchestration");
            }

            if (o.Status != OrchestratalStatus.Finished && o.Status != OrchestratalStatus.Faulted)
            {
                throw new InvalidOperationException($"Orchestration terminated with status {o.Status}.  It should be Finished or Faulted.");
            }

            // In resume mode a faulted node changes nothing here. Otherwise, a pausable fault asks
            // for a pause, a non-pausable one with a Rollback asks for the rerun that runs that
            // rollback, and one with neither just stops the walk.
            if (o.Status == OrchestratalStatus.Faulted && !_resumePaused)
            {
                _executingAll = false;
                if (o.IsPausableOnFault)
                {
                    _pauseNextIteration = true;
                }
                else
                {
                    if (!o.IsPausableOnFault && o.Rollback != null)
                    {
                        _failedTempRetry = true;
                    }
                }

                _orchestratorLog.Info($"[{o.Name}] - COMPLETED CHILD ORCHESTRATION");
            }
        }
    }
}
