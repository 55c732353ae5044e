using System;
using System.Dynamic;
using System.Runtime.Serialization;

namespace QuaviDex.Basic.Automation
{
	/// <summary>
	/// Represents a picture of the status of the automation system. This object
	/// is sent from the <see cref="AutomationHost"/> to notify instances of
	/// this type of operation progress changes (e.g. the system has finished its
	/// startup operations and is now reading to run prints).
	/// </summary>
	[DataContract]
	public sealed class AutomationStatus
	{
		/// <summary>
		/// Time at which this instance was created. Used to track how long ago a
		/// an operation was performed.
		/// </summary>
		[DataMember]
		public DateTime CreatedDateTime { get; set; }

		/// <summary>
		/// Encapsulates the current status of the <see cref="AutomationHost"/>.
		/// Generally, this value should be interpreted as an indication of other
		/// tasks the programmer may initiate without running into error.
		/// Notably, when <see cref="State"/> is <see cref="AutomationState.Idle"/>,
		/// you can send a message requesting the <see cref="AutomationHost"/> to
		/// open/create a new ZensaZa project file. In this manner, you can derive the
		/// presentation layer from making direct calls into the service layer.
		/// </summary>
		[DataMember]
		public AutomationState State { get; set; }

		/// <summary>
		/// If <see cref="State"/> is not <see cref="AutomationState.Idle"/>, this
		/// field will provide some small description of the service state as some
		/// idle operation.
		/// </summary>
		[DataMember]
		public string Message { get; set; }

		/// <summary>
		/// 0-100 value indicating how far along the current operation is. Applies
		/// to other tasks such as opening a file, performing initial calibration,
		/// etc. There is no requirement to set this on an <see cref="AutomationState.Idle"/>
		/// update, so this field just adds visual embellishment for now.
		/// </summary>
		[DataMember]
		public int Progress { get; set; }
	}
}
