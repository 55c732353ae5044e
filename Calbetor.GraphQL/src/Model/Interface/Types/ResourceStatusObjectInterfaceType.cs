using Calbetor.GraphQL.Model.Interfaces;
using Calbetor.GraphQL.Model.Types;
using HotChocolate.Types;

namespace Calbetor.GraphQL.Model.Interface.Types
{
    /// <summary>
    /// All member instances of this interface provide an interface for a specific
    /// type of resource status.
    /// </summary>
    ///
    /// <seealso cref="InterfaceType"/>
    public class ResourceStatusObjectInterfaceType : InterfaceType
    {
        /// <summary>
        /// Configures this object.
        /// 
        /// Interfaces are de-facto abstract GraphQL Object types that cannot be
        /// instantiated. Here we are defining an interface that defines a resource status object.
        /// </summary>
        protected override void Configure (IInterfaceTypeDescriptor descriptor)
        {
            // The field names and types here must match the helper below, including the nullable
            // list of properties.
            descriptor.Name ("IResourceStatusObject");

            descriptor.Field ("name")
                .Type<NonNullType<StringType>> ();

            descriptor.Field ("properties")
                .Type<ListType<ResourceStatusObjectPropertyType>> ();
        }

        /// <summary>
        /// Configures this object. The descriptor defines what fields the model
        /// object exposes to GraphQL. The types in the field have to be registered
        /// with their .NET class like this *descriptor.Type&lt;MyType&gt;()*. Here
        /// you could configure field bindings or exclude fields from the object
        /// type as well.
        /// </summary>
        public static void Configure<T> (IObjectTypeDescriptor<T> descriptor) where T : IResourceStatusObject
        {
            descriptor.Implements<ResourceStatusObjectInterfaceType> ();

            // Every type configured through this helper is named "StatusObject", so only one such
            // object type can be registered in a schema.
            descriptor.Name ("StatusObject");

            descriptor.Field (t => t.Name)
                .Type<NonNullType<StringType>> ();

            descriptor.Field (t => t.Properties)
                .Type<ListType<ResourceStatusObjectPropertyType>> ();
        }
    }
}
