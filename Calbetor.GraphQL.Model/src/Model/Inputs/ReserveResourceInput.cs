namespace Calbetor.GraphQL.Model.Inputs
{
    /// <summary>
    /// Who reserves a resource: the execution tree, the service and the user.
    /// </summary>
    public class ReserveResourceInput
    {
        public string ExecutionTreeId { get; set; }
        public string ServiceName { get; set; }
        public string UserName { get; set; }
    }
}
