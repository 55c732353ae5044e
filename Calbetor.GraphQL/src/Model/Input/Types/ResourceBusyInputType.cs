/*
 * HotChocolate input type inferred by convention from the ResourceBusyInput class.
 */
using Calbetor.GraphQL.Model.Inputs;
using HotChocolate.Types;

namespace Calbetor.GraphQL.Model.Input.Types
{
    public class ResourceBusyInputType : InputObjectType<ResourceBusyInput>
    {
    }
}
