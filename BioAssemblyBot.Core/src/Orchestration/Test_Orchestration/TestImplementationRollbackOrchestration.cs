/*
 * A rollback node that, when executed, builds a message naming itself, fires it as an update event
 * if enabled, and ends as Finished; the factory attaches these with WhenRolledBack.
 */
using BioAssemblyBot.Core.Orchestration.Components;

namespace BioAssemblyBot.Core.Orchestration.Test_Orchestration
{
    public sealed class TestImplementationRollbackOrchestration : Components.Orchestration
    {
        private readonly bool _generateUpdates;
        private string _message;
        public TestImplementationRollbackOrchestration (string name, bool generateUpdates) : base(name,10) {
            _generateUpdates = generateUpdates;
            Message = string.Empty;
        }
        public string Message
        {
            get => _message;
            set => _message = value;
        }

        /// <summary>
        /// There is no failure path, so a rollback run never faults.
        /// </summary>
        public override void Execute()
        {
            Message = "RollBack Orchestration " + Name + " Finished Executing";
            if (_generateUpdates)
            {
                FireOnUpdate(new TestOrchestrationEventArgs(Message));
            }
            Status = OrchestratalStatus.Finished;
        }
    }
}
