/*
 * Input carrying the requested busy flag for a resource mutation.
 */
namespace Calbetor.GraphQL.Model.Inputs
{
    public class ResourceBusyInput
    {
        public bool Busy { get; set; }
    }
}
