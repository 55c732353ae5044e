/*
 * Declares a GraphQL interface with non-null string fields name and value, and lets an object type
 * descriptor for the status property class implement it with matching fields.
 */
using Calbetor.GraphQL.Model.Data.ResourceData;
using HotChocolate.Types;

namespace Calbetor.GraphQL.Model.Interface.Types
{
    /// <summary>
    /// Interface of a single name/value property of a resource status object.
    /// </summary>
    ///
    /// <seealso cref="InterfaceType"/>
    public class ResourceStatusObjectPropertyInterfaceType : InterfaceType
    {
        protected override void Configure (IInterfaceTypeDescriptor descriptor)
        {
            descriptor.Name ("IResourceStatusObjectProperty");

            descriptor.Field ("name")
                .Type<NonNullType<StringType>> ();

            descriptor.Field ("value")
                .Type<NonNullType<StringType>> ();
        }

        /// <summary>
        /// This method is not an override. An object type passes its descriptor here, and the
        /// fields it declares must stay compatible with the interface's names and non-null types
        /// for the schema to build.
        /// </summary>
        public static void Configure (IObjectTypeDescriptor<ResourceStatusObject.ResourceStatusObjectProperty> descriptor)
        {
            descriptor.Implements<ResourceStatusObjectPropertyInterfaceType> ();

            descriptor.Field (t => t.Name)
                .Type<NonNullType<StringType>> ();

            descriptor.Field (t => t.Value)
                .Type<NonNullType<StringType>> ();
        }
    }
}
