using Calbetor.GraphQL.Model.Enumerations;
using Calbetor.GraphQL.Model.Interfaces;

namespace Calbetor.GraphQL.Models
{
    /// <summary>
    /// Result of a mutation, as returned by a resource or read back from a server.
    /// </summary>
    public class MutationStatus : IMutationStatus
    {
        public string MutationId { get; set; }
        public MutationExecutionState ExecutionState { get; set; }
        public string Message { get; set; }
    }
}
