/*
 * Event arguments carrying one read-only message string, used by the test nodes' update events.
 */
using System;

namespace BioAssemblyBot.Core.Orchestration.Test_Orchestration
{
    public class TestOrchestrationEventArgs : EventArgs
    {
        private readonly string _message;

        public TestOrchestrationEventArgs(string message)
        {
            _message = message;
        }
        public string Message => _message;
    }
}
