using Calbetor.GraphQL.Model.Interfaces;
using HotChocolate.Types;

namespace Calbetor.GraphQL.Model.Interface.Types
{
	/// <summary>
	/// All member instances of this interface are expected to hosts a PROTC network (PROTC_Network). All automation bases (BAB) or
	/// other automated devices that a member of a PROTC_Network reference this interface.
	///
	/// </summary>
	///
	/// <seealso cref="InterfaceType"/>
	public class ComponentInterfaceType : InterfaceType
	{
		/// <summary>
		/// Configures this object.
		/// 
		/// Interfaces are de-facto abstract GraphQL Object types that cannot be
        /// instantiated. Here we are defining an interface that defines an Component.
		/// </summary>
		protected override void Configure (IInterfaceTypeDescriptor descriptor)
		{
			// Implementing types must expose a non-null string id.
			descriptor.Name ("IComponent");

			descriptor.Field ("id")
				.Type<NonNullType<StringType>> ();
		}

        /// <summary>
        /// Configures this object. The descriptor defines what fields the model
        /// object exposes to GraphQL. The types in the field have to be registered
        /// with their .NET class like this *descriptor.Type&lt;MyType&gt;()*. Here
        /// you could configure field bindings or exclude fields from the object
        /// type as well.
        /// </summary>
		public static void Configure <T> (IObjectTypeDescriptor<T> descriptor) where T : IComponent
		{
			// Define an interface
			descriptor.Implements<ComponentInterfaceType> ();

			// Must stay non-null to match the interface field declared above.
			descriptor.Field (t => t.Id)
				.Type<NonNullType<StringType>> ();
		}

	}
}
