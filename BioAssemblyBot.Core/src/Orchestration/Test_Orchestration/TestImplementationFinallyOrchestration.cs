/*
 * A closing node that builds a completion message from its name, fires it as an update event if
 * enabled, and always ends as Finished.
 */
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.Interfaces;

namespace BioAssemblyBot.Core.Orchestration.Test_Orchestration
{
    public sealed class TestImplementationFinallyOrchestration : Components.Orchestration
    {
        public TestImplementationFinallyOrchestration(string name, bool generateUpdates) : base(name,10) {
            _generateUpdates = generateUpdates;
            Message = string.Empty;
        }

        private readonly bool _generateUpdates;

        private string _message;
        public string Message
        {
            get => _message;
            set => _message = value;
        }
        /// <summary>
        /// Execute has no failure path: Message is overwritten on every run, and Status is set
        /// last.
        /// </summary>
        public override void Execute()
        {
            Message = "Finally Orchestration " + Name + " Finished Executing";
            if (_generateUpdates)
            {
                FireOnUpdate(new TestOrchestrationEventArgs(Message));
            }
            Status = OrchestratalStatus.Finished;
        }
    }
}
