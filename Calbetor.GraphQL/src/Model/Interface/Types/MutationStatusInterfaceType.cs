using Calbetor.GraphQL.Model.Enumerations;
using Calbetor.GraphQL.Model.Interfaces;
using Calbetor.GraphQL.Models;
using HotChocolate.Types;
using System;


namespace Calbetor.GraphQL.Model.Interface.Types
{
	/// <summary>
	/// All member instances of this interface must handle
    /// all mutation that return this type as a result.
	/// </summary>
	///
	/// <seealso cref="InterfaceType"/>
	public class MutationStatusInterfaceType : InterfaceType
	{
		/// <summary>
		/// Configures this object.
		/// 
		/// Interfaces are de-facto abstract GraphQL Object types that
        /// cannot be instantiated. Here we are defining an interface
        /// that defines a mutation status.
		/// </summary>
		protected override void Configure (IInterfaceTypeDescriptor descriptor)
		{
		    // The field names and types here must match the object configuration below, or the
		    // object will not satisfy the interface.
		    descriptor.Name ("IMutationStatus");

		    descriptor.Field ("executionState")
		        .Type<NonNullType<EnumType<MutationExecutionState>>>();

		    descriptor.Field ("message")
		        .Type<StringType> ();

		    descriptor.Field ("mutationId")
		        .Type<StringType> ();
        }

        /// <summary>
        /// Configures this object. The descriptor defines what fields the model
        /// object exposes to GraphQL. The types in the field have to be registered
        /// with their .NET class like this *descriptor.Type&lt;MyType&gt;()*. Here
        /// you could configure field bindings or exclude fields from the object
        /// type as well.
        /// </summary>
		public static void Configure <T> (IObjectTypeDescriptor<T> descriptor) where T : IMutationStatus
		{
		    // Links the object to IMutationStatus. Each field mirrors the interface:
		    // executionState is non-null, while message and mutationId may be null.
		    descriptor.Implements<MutationStatusInterfaceType> ();

		    descriptor.Field (t => t.ExecutionState)
		        .Type<NonNullType<EnumType<MutationExecutionState>>> ();

		    descriptor.Field (t => t.Message)
		        .Type<StringType> ();

		    descriptor.Field (t => t.MutationId)
		        .Type<StringType> ();
        }
	}
}
