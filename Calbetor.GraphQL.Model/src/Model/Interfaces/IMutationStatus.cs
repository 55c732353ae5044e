/*
 * Read-only view of a mutation's outcome: its id, its state and its message.
 */
using Calbetor.GraphQL.Model.Enumerations;

namespace Calbetor.GraphQL.Model.Interfaces
{
    public interface IMutationStatus
    {
        MutationExecutionState ExecutionState { get; }
        string Message { get; }
        string MutationId { get; }
    }
}
