namespace Calbetor.GraphQL.Model.Inputs
{
    /// <summary>
    /// Asks for the status of an earlier mutation.
    /// </summary>
    public class MutationStatusInput
    {
        public string MutationId { get; set; }
    }
}
