namespace Calbetor.GraphQL.Model.Enumerations
{
    /// <summary>
    /// Outcome of a mutation. Single upper-case words, so the GraphQL value and the C# name are
    /// the same string (clients parse it back case-sensitively).
    /// </summary>
    public enum MutationExecutionState
    {
        COMPLETED,
        FAILED
    }
}
