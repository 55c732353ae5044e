using Calbetor.GraphQL.Model.Data.ResourceData;
using Calbetor.GraphQL.Model.Interface.Types;
using HotChocolate.Types;

namespace Calbetor.GraphQL.Model.Types
{
    /// <summary>
    /// Resource status object type.
    ///
    /// </summary>
    public class ResourceStatusObjectPropertyType : ObjectType<ResourceStatusObject.ResourceStatusObjectProperty>
    {
        /// <summary>
        /// Configures this object. The descriptor defines what fields the model
        /// object exposes to GraphQL. The types in the field have to be registered
        /// with their .NET class like this *descriptor.Type&lt;MyType&gt;()*. Here
        /// you could configure field bindings or exclude fields from the object
        /// type as well.
        /// </summary>
        protected override void Configure (IObjectTypeDescriptor<ResourceStatusObject.ResourceStatusObjectProperty> descriptor)
        {
            // The interface helper declares name and value first; the explicit field settings
            // below repeat them and add descriptions. Both places must stay in agreement.
            ResourceStatusObjectPropertyInterfaceType.Configure (descriptor);

            descriptor.Field (t => t.Name)
                .Name ("name")
                .Type<NonNullType<StringType>> ()
                .Description ("Property name.");

            // Declared non-null, so every property needs a value string when it is resolved.
            descriptor.Field (t => t.Value)
                .Name ("value")
                .Type<NonNullType<StringType>> ()
                .Description ("Property value.");
        }
    }
}
