/*
 * Maps ResourceStatusObject to a GraphQL object type. The interface helper runs first and applies
 * the interface, the type name and the name and properties fields. The field calls below then
 * declare those two fields again with explicit names and descriptions.
 */
using Calbetor.GraphQL.Model.Data.ResourceData;
using Calbetor.GraphQL.Model.Interface.Types;
using Calbetor.GraphQL.Model.Interfaces;
using HotChocolate.Types;

namespace Calbetor.GraphQL.Model.Types
{
    public class ResourceStatusObjectType : ObjectType<ResourceStatusObject>
    {
        protected override void Configure (IObjectTypeDescriptor<ResourceStatusObject> descriptor)
        {
            // This call also sets the GraphQL type name to "StatusObject".
            ResourceStatusObjectInterfaceType.Configure (descriptor);

            descriptor.Field (t => t.Name)
                .Name ("name")
                .Type<NonNullType<StringType>> ()
                .Description ("Name of a resource status object. A single resource (such as a BAB) may manage multiple object that return status values.");

            descriptor.Field (t => t.Properties)
                .Name ("properties")
                .Type<ListType<ResourceStatusObjectPropertyType>> ()
                .Description ("Properties of a resource status object.");
        }
    }
}
