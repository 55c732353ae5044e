using Calbetor.GraphQL.Model.Interface.Types;
using Calbetor.GraphQL.Models;
using HotChocolate.Types;

namespace Calbetor.GraphQL.Model.Types
{
	/// <summary>
	/// Mutation result type.
	/// </summary>
	///
	/// <seealso cref="ObjectType{MutationStatus}" />
	public class MutationStatusType : ObjectType<MutationStatus>
	{
		/// <summary>
		/// Configures this object.
		/// 
		/// The descriptor defines what fields the model object exposes to GraphQL. The types in the field
		/// have to be registered with their .NET class like this *descriptor.Type&lt;MyType&gt;()*. Here you could configure
		/// field bindings or exclude fields from the object type as well.
		///
		/// </summary>
		protected override void Configure (IObjectTypeDescriptor<MutationStatus> descriptor)
		{
			// All fields come from the shared interface helper, so this type and the
			// IMutationStatus interface stay in step.
			MutationStatusInterfaceType.Configure (descriptor);
		}
	}
}
