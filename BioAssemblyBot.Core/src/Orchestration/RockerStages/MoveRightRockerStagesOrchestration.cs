/*
 * Sends every rocker stage of the physical provider to its right position at the same time and
 * reports the result through the orchestration status. Each stage's MoveRight runs in its own
 * Parallel.ForEach body, and a failing stage is caught and its message stored so the other stages
 * keep moving. After every body completes, the stored messages are joined into a single exception.
 * That exception, or any other raised in Execute, is logged, fired to OnExceptionThrown listeners,
 * sets the status to Faulted and is sent to the event sender.
 */
namespace BioAssemblyBot.Core.Orchestration.RockerStages
{
    using BioAssemblyBot.Core.Orchestration.Components;
    using BioAssemblyBot.Core.Physical;
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// <see href="MoveRightRockerStagesOrchestration"/>.
    /// </summary>
    public sealed class MoveRightRockerStagesOrchestration : Orchestration
    {
        /// <summary>
        /// The log.
        /// </summary>
        private readonly ILog log = LogManager.GetLogger(typeof(MoveRightRockerStagesOrchestration));

        /// <summary>
        /// The event sender.
        /// </summary>
        private readonly IEventSender eventSender;

        /// <summary>
        /// The physical.
        /// </summary>
        private readonly IPhysicalProvider physical;

        /// <summary>
        /// Initializes a new instance of the <see cref="MoveRightRockerStagesOrchestration"/> class.
        /// </summary>
        /// <param name="physical">The physical.</param>
        /// <param name="eventSender">The event sender.</param>
        public MoveRightRockerStagesOrchestration(IPhysicalProvider physical, IEventSender eventSender)
            : base("Level", 10, false)
        {
            // The event sender is checked for null here, whereas a null physical provider is left
            // to the PhysicalProviderNotNull requirement added below.
            this.eventSender = eventSender ?? throw new ArgumentNullException(nameof(eventSender));
            this.physical = physical;

            var requirements = new List<OrchestrationValidation>
                                   {
                                       new OrchestrationValidation(this.PhysicalProviderNotNull, "Physical Provider cannot be null"),
                                   };

            this.Requirements = requirements.AsReadOnly();
        }

        /// <summary>
        /// Executes the orchestration.
        /// </summary>
        public override void Execute()
        {
            try
            {
                // Holds one message per failed stage; the parallel bodies append to it only under
                // the lock because List is not thread safe.
                var exceptions = new List<string>();

                // Returns only once every stage's body has finished, each body blocking on its own
                // stage's task.
                Parallel.ForEach(this.physical.RockerStages, p =>
                        {
                            // Catching inside each body means one stage's failure does not stop
                            // the others from moving right.
                            try
                            {
                                p.MoveRight().GetAwaiter().GetResult();
                            }
                            catch (Exception e)
                            {
                                lock (exceptions)
                                {
                                    exceptions.Add(e.Message);
                                }

                                this.log.Error("Failed to move to the right position.", e);
                            }
                        });

                // Example: stages failing with messages A and B yield one exception whose message
                // is A and B on separate lines; with no failures the status becomes Finished.
                if (exceptions.Count > 0)
                {
                    throw new Exception(string.Join(Environment.NewLine, exceptions));
                }

                this.Status = OrchestratalStatus.Finished;
            }
            catch (Exception ex)
            {
                this.log.Error("An exception was thrown while trying to move the Rocker Stage to the right position.", ex);

                // Walks down nested AggregateExceptions to the innermost one and reports its inner
                // exception, so the event carries the underlying message rather than the wrapper's
                // text.
                if (ex is AggregateException aggregateException)
                {
                    while (aggregateException.InnerException is AggregateException a)
                    {
                        aggregateException = a;
                    }

                    ex = aggregateException.InnerException;
                }

                this.FireOnExceptionThrown(new OrchestrationException(this, ex.Message));
                this.Status = OrchestratalStatus.Faulted;
                this.eventSender.SendEvent(ex.Message, BabEvent.SeverityLevel.Error);
            }
        }

        /// <summary>
        /// This is <see href="PhysicalProviderNotNull" />.
        /// </summary>
        /// <returns>
        /// The for physical provider not null.
        /// </returns>
        private bool PhysicalProviderNotNull()
        {
            // Predicate for the single requirement registered in the constructor.
            return this.physical != null;
        }
    }
}
