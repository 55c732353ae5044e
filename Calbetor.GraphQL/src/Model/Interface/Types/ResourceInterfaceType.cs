using Calbetor.GraphQL.Model.Inputs;
using Calbetor.GraphQL.Model.Interfaces;
using Calbetor.GraphQL.Model.Types;
using Calbetor.GraphQL.Models;
using HotChocolate.Resolvers;
using HotChocolate.Subscriptions;
using HotChocolate.Types;

namespace Calbetor.GraphQL.Model.Interface.Types
{
	/// <summary>
	/// All member instances of this interface are expected to execute "real"
	/// automation bases (BAB) or other automated resources.
	/// </summary>
	///
	/// <seealso cref="InterfaceType"/>
	public class ResourceInterfaceType : InterfaceType
	{
		/// <summary>
		/// Configures this object.
		/// 
		/// Interfaces are de-facto abstract GraphQL Object types that cannot be
        /// instantiated. Here we are defining an interface that defines an Resource.
		/// </summary>
		protected override void Configure (IInterfaceTypeDescriptor descriptor)
		{
			// Every field declared here needs a matching resolver in the object configuration
			// below, with the same argument names and nullability.
			descriptor.Name ("IResource");

			descriptor.Field ("busy")
				.Type<NonNullType<BooleanType>> ();

			descriptor.Field ("reserved")
				.Type<NonNullType<BooleanType>> ();

			descriptor.Field ("reservedForExecutionTreeId")
				.Type<StringType> ();

			descriptor.Field ("reservedByServiceName")
				.Type<StringType> ();

			descriptor.Field ("reservedByUserName")
				.Type<StringType> ();

			// Entries in the list are non-null, but the list itself may be null.
			descriptor.Field ("statusObjects")
				.Type<ListType<NonNullType<ResourceStatusObjectType>>> ()
				.Description ("Log of the modules through which the entity passed.");

			// mutationStatus may return null, while the set and release operations always return a
			// non-null status.
			descriptor.Field ("mutationStatus")
				.Type<MutationStatusType> ()
				.Argument ("input", a => a.Type<NonNullType<Input.Types.MutationStatusInputType>> ());

			descriptor.Field ("setReserved")
				.Type<NonNullType<MutationStatusType>> ()
				.Argument ("input", inputDescriptor => { inputDescriptor.Type<NonNullType<Input.Types.ReserveResourceInputType>> (); });

			descriptor.Field ("setBusy")
				.Type<NonNullType<MutationStatusType>> ()
				.Argument ("input", inputDescriptor => { inputDescriptor.Type<NonNullType<Input.Types.ResourceBusyInputType>> (); });

		    // Takes no input and returns a non-null mutation status.
		    descriptor.Field ("releaseReserved")
		        .Type<NonNullType<MutationStatusType>> ();
        }

        /// <summary>
        /// Configures this object. The descriptor defines what fields the model
        /// object exposes to GraphQL. The types in the field have to be registered
        /// with their .NET class like this *descriptor.Type&lt;MyType&gt;()*. Here
        /// you could configure field bindings or exclude fields from the object
        /// type as well.
        /// </summary>
		public static void Configure <T> (IObjectTypeDescriptor<T> descriptor) where T : IResource
		{
			// Any type configured through this helper gets the schema name "Resource", so only one
			// such type can be registered in a schema.
			descriptor.Implements<ResourceInterfaceType> ();

		    descriptor.Name ("Resource");

            descriptor.Field (t => t.Busy)
				.Type<NonNullType<BooleanType>> ();

			descriptor.Field (t => t.Reserved)
				.Type<NonNullType<BooleanType>> ();

			descriptor.Field (t => t.ReservedForExecutionTreeId)
				.Type<StringType> ();

			descriptor.Field (t => t.ReservedByServiceName)
				.Type<StringType> ();

			descriptor.Field (t => t.ReservedByUserName)
				.Type<StringType> ();

			descriptor.Field (t => t.StatusObjects)
				.Type<ListType<NonNullType<ResourceStatusObjectType>>> ();

			// The default arguments only select the method. The event sender is not declared as a
			// GraphQL argument, so only "input" appears in the schema.
			descriptor.Field (t => t.MutationStatus (default (MutationStatusInput), default (ITopicEventSender)))
				.Type<MutationStatusType> ()
				.Argument ("input", a => a.Type<NonNullType<Input.Types.MutationStatusInputType>> ());

			descriptor.Field (t => t.SetReserved (default (ReserveResourceInput), default (ITopicEventSender)))
				.Type<NonNullType<MutationStatusType>> ()
				.Argument ("input", inputDescriptor => { inputDescriptor.Type<NonNullType<Input.Types.ReserveResourceInputType>> (); });

			descriptor.Field (t => t.SetBusy (default (ResourceBusyInput), default (ITopicEventSender)))
				.Type<NonNullType<MutationStatusType>> ()
				.Argument ("input", inputDescriptor => { inputDescriptor.Type<NonNullType<Input.Types.ResourceBusyInputType>> (); });

			// Only the event sender is passed, so the field exposes no arguments.
			descriptor.Field (t => t.ReleaseReserved (default (ITopicEventSender)))
				.Type<NonNullType<MutationStatusType>> ();

		}
	}
}
