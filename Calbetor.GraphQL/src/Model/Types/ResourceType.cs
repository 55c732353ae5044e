using Calbetor.GraphQL.BaseClasses;
using Calbetor.GraphQL.Model.Interface.Types;
using HotChocolate.Types;

namespace Calbetor.GraphQL.Model.Types
{
	/// <summary>
	/// Encapsulation of an automation base (BAB).
	/// </summary>
	///
	/// <seealso cref="AbstractResource" />
	public class ResourceType : ObjectType<AbstractResource>
	{
		/// <summary>
		/// Configures this object.
		/// </summary>
		protected override void Configure (IObjectTypeDescriptor<AbstractResource> descriptor)
		{
			ResourceInterfaceType.Configure (descriptor);

			// BusyFlag is hidden from the schema, so only the busy field exposes busy state.
			descriptor.Field (t => t.BusyFlag (null))
				.Ignore ();
		}
	}
}
